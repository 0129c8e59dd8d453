/*
 * Traces the outer contour of a set of 2D curves, and also splits line segments at T-junctions and
 * reports endpoint gaps. Tracing builds a graph in which curve endpoints closer than a tolerance
 * share one node. It starts at the leftmost node that touches the rest of the network and steps
 * from node to node by picking an unused edge through a fixed angular rule until it returns to the
 * start or runs out of edges. If an axis tolerance and an IMath are supplied, the traced contour
 * is turned into a closed vertex ring, passed through PolygonOperations and rebuilt as line
 * segments. SplitCurvesAtAttachmentPoints and DetectProblematicGaps work directly on the curve
 * list and do not use the graph.
 */
using Renga;
using NLog;

namespace RenteVo.Generator.Geometry
{
    public static class BoundaryTracer
    {
        /// <summary>
        /// Distance within which two endpoints become one graph node, in the same units as the
        /// curve coordinates.
        /// </summary>
        private const double DefaultTolerance = 1.0;

        /// <summary>
        /// Returns null for null or empty input, when no walk of at least two curves is found, or
        /// when any step throws. A single curve is returned as is, without building a graph.
        /// </summary>
        public static List<ICurve2D>? TraceBoundary(
            List<ICurve2D>? curves,
            double tolerance = DefaultTolerance,
            IMath? math = null,
            double axisTolerance = 0,
            double mergeTolerance = 0,
            double notchTolerance = 0)
        {
            if (curves == null || curves.Count == 0)
                return null;
            // One curve has no neighbours to chain with, so it is treated as its own boundary.
            if (curves.Count == 1)
                return new List<ICurve2D> { curves[0] };

            try
            {
                var graph = BuildGraph(curves, tolerance);
                if (graph == null)
                    return null;

                // Pass the start node to WalkBoundary only after BuildGraph, because the walk
                // relies on node degrees taken from the full edge lists.
                int startNode = FindLeftmostNodeWithExteriorNeighbor(graph);
                var boundary = WalkBoundary(graph, startNode);
                if (boundary == null || boundary.Count == 0)
                    return null;

                // Post-processing runs only when both axisTolerance and math are given; otherwise
                // the walked curves are returned unchanged.
                if (axisTolerance > 0 && math != null && boundary.Count >= 2)
                {
                    // A contour of n curves becomes n+1 points with the first point repeated, so
                    // at least three curves are needed to reach the four points checked here.
                    var polygon = CurvesToPolygon(boundary);
                    if (polygon != null && polygon.Count >= 4)
                    {
                        // The order is merge collinear edges, then snap to axes, then (only when
                        // mergeTolerance is positive) merge parallel edges; each step takes the
                        // previous step's polygon.
                        polygon = PolygonOperations.MergeCollinearEdges(polygon, axisTolerance);
                        polygon = PolygonOperations.SnapPolygonToAxes(polygon, axisTolerance);
                        if (mergeTolerance > 0)
                            polygon = PolygonOperations.MergeParallelEdges(polygon, mergeTolerance, axisTolerance, useRAG: false);
                        
                        // The rebuilt contour consists only of straight segments between begin
                        // points, so any arc in the walked boundary becomes a chord. If fewer than
                        // two segments come back, the unprocessed walk is kept.
                        var resultCurves = PolygonToCurves(polygon, math);
                        if (resultCurves != null && resultCurves.Count >= 2)
                            boundary = resultCurves;
                    }
                }
                return boundary;
            }
            catch (Exception ex)
            {
                // Every exception from graph building, walking or polygon processing is logged
                // here and reported to the caller as null.
                LogManager.GetCurrentClassLogger().Warn(ex, "TraceBoundary failed");
                return null;
            }
        }

        /// <summary>Same as TraceBoundary but returns input curves and result curves separately for preview.</summary>
        public static (List<ICurve2D>? input, List<ICurve2D>? result) TraceBoundaryWithStages(
            List<ICurve2D>? curves,
            double tolerance = DefaultTolerance,
            IMath? math = null,
            double axisTolerance = 0,
            double mergeTolerance = 0,
            double notchTolerance = 0)
        {
            // Same null and empty rules as TraceBoundary, with both tuple items null.
            if (curves == null || curves.Count == 0)
                return (null, null);
            if (curves.Count == 1)
            {
                var single = new List<ICurve2D> { curves[0] };
                // Both tuple items refer to the same list instance here.
                return (single, single);
            }

            try
            {
                var graph = BuildGraph(curves, tolerance);
                if (graph == null)
                    return (null, null);

                int startNode = FindLeftmostNodeWithExteriorNeighbor(graph);
                var boundary = WalkBoundary(graph, startNode);
                if (boundary == null || boundary.Count == 0)
                    return (null, null);

                // Copied before post-processing so the caller can compare the raw walk with the
                // processed contour; later reassignment of boundary leaves this copy untouched.
                var inputStage = new List<ICurve2D>(boundary);

                if (axisTolerance > 0 && math != null && boundary.Count >= 2)
                {
                    var polygon = CurvesToPolygon(boundary);
                    if (polygon != null && polygon.Count >= 4)
                    {
                        polygon = PolygonOperations.MergeCollinearEdges(polygon, axisTolerance);
                        polygon = PolygonOperations.SnapPolygonToAxes(polygon, axisTolerance);
                        if (mergeTolerance > 0)
                            polygon = PolygonOperations.MergeParallelEdges(polygon, mergeTolerance, axisTolerance, useRAG: false);
                        
                        var resultCurves = PolygonToCurves(polygon, math);
                        if (resultCurves != null && resultCurves.Count >= 2)
                            boundary = resultCurves;
                    }
                }
                return (inputStage, boundary);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Warn(ex, "TraceBoundaryWithStages failed");
                return (null, null);
            }
        }

        /// <summary>
        /// Uses a 50-unit extension and a 200-unit endpoint snap distance, and takes endpoints from
        /// every curve in the list.
        /// </summary>
        public static List<ICurve2D>? SplitCurvesAtAttachmentPoints(
            List<ICurve2D>? curves,
            double tolerance,
            IMath? math)
        {
            return SplitCurvesAtAttachmentPoints(curves, tolerance, math, null, 50.0, 200.0);
        }

        /// <summary>
        /// Splits curves at T-junction attachment points.
        /// extendForT-junctions: find closest point on segment (so endpoint touching segment=star shape).
        /// When endpointsFromCurves is set: extend those curves at both ends by segmentExtendMm to find T-junctions,
        /// and snap split to the other curve's endpoint when distance <= useEndpointMaxMm.
        /// </summary>
        public static List<ICurve2D>? SplitCurvesAtAttachmentPoints(
            List<ICurve2D>? curves,
            double tolerance,
            IMath? math,
            IReadOnlyCollection<ICurve2D>? endpointsFromCurves,
            double segmentExtendMm = 50.0,
            double useEndpointMaxMm = 200.0)
        {
            // When there is nothing to split or no IMath to build new segments, the input list
            // itself is returned.
            if (curves == null || curves.Count == 0)
                return curves;
            if (math is null)
                return curves;

            return SplitCurvesAtTJunctions(curves, tolerance, math, endpointsFromCurves, segmentExtendMm, useEndpointMaxMm);
        }

        private static List<ICurve2D>? SplitCurvesAtTJunctions(
            List<ICurve2D>? curves,
            double tolerance,
            IMath math,
            IReadOnlyCollection<ICurve2D>? endpointsFromCurves = null,
            double segmentExtendMm = 50.0,
            double useEndpointMaxMm = 200.0)
        {
            // With a non-empty endpointsFromCurves, only endpoints of curves contained in that set
            // can split other curves. Every line segment in the list can still be split.
            bool useExtended = endpointsFromCurves != null && endpointsFromCurves.Count > 0;
            var lineEndpointSet = useExtended ? new HashSet<ICurve2D>(endpointsFromCurves!) : null;

            // Collect all curve endpoints (for T-junction detection)
            var curveEndpoints = new List<(double X, double Y, int CurveIndex)>();
            // Each curve adds two entries, its begin and end point, tagged with its index so that
            // a curve never splits itself.
            for (int i = 0; i < curves!.Count; i++)
            {
                if (useExtended && !lineEndpointSet!.Contains(curves[i]))
                    continue;
                var begin = curves[i].GetBeginPoint();
                var end = curves[i].GetEndPoint();
                curveEndpoints.Add((begin.X, begin.Y, i));
                curveEndpoints.Add((end.X, end.Y, i));
            }

            // For each curve, find attachment points on its segments
            var attachmentsBySegment = new Dictionary<int, List<(double X, double Y, double AttParam)>>();
            double minDistI_overall = double.MaxValue;
            int tJunctionsFoundCount = 0;
            int segmentsSkippedNotLine = 0;

            // Only line segments collect attachment points; other curve types pass through to the
            // output unchanged.
            for (int segIdx = 0; segIdx < curves.Count; segIdx++)
            {
                var segCurve = curves[segIdx];

                if (segCurve.Curve2DType != Curve2DType.Curve2DType_LineSegment)
                {
                    segmentsSkippedNotLine++;
                    continue;
                }

                var segBegin = segCurve.GetBeginPoint();
                var segEnd = segCurve.GetEndPoint();
                double dx = segEnd.X - segBegin.X;
                double dy = segEnd.Y - segBegin.Y;
                double segLenSq = dx * dx + dy * dy;
                // Zero-length segments would divide by zero in the projection and are never split.
                if (segLenSq < 1e-10)
                    continue;

                foreach (var (cx, cy, cIdx) in curveEndpoints)
                {
                    if (cIdx == segIdx) continue;

                    // Project point onto line segment — allow param outside [0,1] by segmentExtendMm
                    double t = ((cx - segBegin.X) * dx + (cy - segBegin.Y) * dy) / segLenSq;
                    double segLen = Math.Sqrt(segLenSq);
                    double extTol = segLen > 1e-6 ? (segmentExtendMm / segLen) : 0;
                    if (t < -extTol || t > 1.0 + extTol) continue;

                    double projX = segBegin.X + t * dx;
                    double projY = segBegin.Y + t * dy;
                    double distSq = (cx - projX) * (cx - projX) + (cy - projY) * (cy - projY);
                    double dist = Math.Sqrt(distSq);
                    if (dist < minDistI_overall)
                        minDistI_overall = dist;

                    // Distance is measured to the unclamped projection on the extended line and
                    // compared against tolerance squared.
                    if (distSq > tolerance * tolerance)
                        continue;

                    // Skip if too close to actual segment endpoints (auto-connected)
                    double distToBegin = (cx - segBegin.X) * (cx - segBegin.X) + (cy - segBegin.Y) * (cy - segBegin.Y);
                    double distToEnd = (cx - segEnd.X) * (cx - segEnd.X) + (cy - segEnd.Y) * (cy - segEnd.Y);
                    if (distToBegin <= 4.0 || distToEnd <= 4.0)
                        continue;

                    tJunctionsFoundCount++;

                    // Clamp t to [0,1] for storage; attachment point = closest point on segment
                    double tClamped = Math.Max(0, Math.Min(1, t));
                    double attachX = segBegin.X + tClamped * dx;
                    double attachY = segBegin.Y + tClamped * dy;
                    // By this point the distance is already at most tolerance, so the endpoint
                    // itself is stored whenever tolerance does not exceed useEndpointMaxMm. In the
                    // example the split point is (400,3), and the pieces become (0,0)-(400,3) and
                    // (400,3)-(1000,0).
                    double attachXToUse = dist <= useEndpointMaxMm ? cx : attachX;
                    double attachYToUse = dist <= useEndpointMaxMm ? cy : attachY;

                    if (!attachmentsBySegment.ContainsKey(segIdx))
                        attachmentsBySegment[segIdx] = new List<(double, double, double)>();
                    attachmentsBySegment[segIdx].Add((attachXToUse, attachYToUse, tClamped));
                }
            }

            // When no junctions are found, the original list is returned rather than a copy.
            if (attachmentsBySegment.Count == 0)
            {
                return curves;
            }

            // Split each curve at its attachment points
            var splitCurves = new List<ICurve2D>();
            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (!attachmentsBySegment.ContainsKey(i))
                {
                    splitCurves.Add(curve);
                    continue;
                }

                // Sorting by the clamped parameter puts split points in order from the segment's
                // begin point to its end point.
                var attachments = attachmentsBySegment[i].OrderBy(a => a.AttParam).ToList();
                var begin = curve.GetBeginPoint();
                var end = curve.GetEndPoint();

                // Remove near-duplicate attachments
                var filteredAttachments = new List<(double, double, double)>();
                foreach (var att in attachments)
                {
                    // Attachments within 0.05 of one already kept are dropped, so the first one in
                    // sorted order wins.
                    bool isDup = filteredAttachments.Any(a => 
                        (a.Item1 - att.X) * (a.Item1 - att.X) + (a.Item2 - att.Y) * (a.Item2 - att.Y) <= 0.05 * 0.05);
                    if (!isDup)
                        filteredAttachments.Add((att.X, att.Y, att.AttParam));
                }

                if (filteredAttachments.Count == 0)
                {
                    splitCurves.Add(curve);
                    continue;
                }

                // Create split points
                double curX = begin.X, curY = begin.Y;

                foreach (var att in filteredAttachments)
                {
                    double dx = att.Item1 - curX, dy = att.Item2 - curY;
                    // Pieces shorter than 0.01 (1e-4 squared) are not created.
                    if (dx * dx + dy * dy < 1e-4) // Skip if too close
                    {
                        curX = att.Item1; curY = att.Item2;
                        continue;
                    }

                    // Create segment from current to attachment point
                    var newCurve = math.CreateLineSegment2D(new Point2D { X = curX, Y = curY }, new Point2D { X = att.Item1, Y = att.Item2 });
                    splitCurves.Add(newCurve);
                    curX = att.Item1; curY = att.Item2;
                }

                // Add final segment
                double finalDx = end.X - curX, finalDy = end.Y - curY;
                if (finalDx * finalDx + finalDy * finalDy >= 1e-4)
                {
                    var finalCurve = math.CreateLineSegment2D(new Point2D { X = curX, Y = curY }, new Point2D { X = end.X, Y = end.Y });
                    splitCurves.Add(finalCurve);
                }
            }

            return splitCurves;
        }

        /// <summary>
        /// Finds gaps (point groups) where curve endpoints lie far from segments: gap in [minGapMm, maxGapMm].
        /// </summary>
        public static List<(double X, double Y)> DetectProblematicGaps(
            List<ICurve2D> curves,
            double minGapMm = 50.0,
            double maxGapMm = 600.0)
        {
            // Returns an empty list, not null, for null input or fewer than two curves.
            if (curves == null || curves.Count < 2)
                return new List<(double, double)>();

            var gapPoints = new List<(double X, double Y)>();
            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (curve.Curve2DType != Curve2DType.Curve2DType_LineSegment)
                    continue;
                var begin = curve.GetBeginPoint();
                var end = curve.GetEndPoint();
                var endpoints = new[] { (begin.X, begin.Y), (end.X, end.Y) };
                foreach (var (px, py) in endpoints)
                {
                    // The result is the nearest distance from this endpoint to any other line
                    // segment. Non-line curves are neither checked nor measured against. If no
                    // other line segment exists, the value stays at MaxValue and no gap is
                    // recorded.
                    double minDistToOtherSegment = double.MaxValue;
                    for (int j = 0; j < curves.Count; j++)
                    {
                        if (j == i) continue;
                        var other = curves[j];
                        if (other.Curve2DType != Curve2DType.Curve2DType_LineSegment)
                            continue;
                        var otherBegin = other.GetBeginPoint();
                        var otherEnd = other.GetEndPoint();
                        double dx = otherEnd.X - otherBegin.X, dy = otherEnd.Y - otherBegin.Y;
                        double segLenSq = dx * dx + dy * dy;
                        // A zero-length segment is measured as a single point.
                        if (segLenSq < 1e-10)
                        {
                            double d = Math.Sqrt((px - otherBegin.X) * (px - otherBegin.X) + (py - otherBegin.Y) * (py - otherBegin.Y));
                            if (d < minDistToOtherSegment) minDistToOtherSegment = d;
                            continue;
                        }
                        // Unlike the T-junction search, the parameter is clamped to [0,1] here, so
                        // distance is measured to the segment itself and not to its extension.
                        double t = ((px - otherBegin.X) * dx + (py - otherBegin.Y) * dy) / segLenSq;
                        double clamped = Math.Max(0, Math.Min(1, t));
                        double projX = otherBegin.X + clamped * dx, projY = otherBegin.Y + clamped * dy;
                        double dist = Math.Sqrt((px - projX) * (px - projX) + (py - projY) * (py - projY));
                        if (dist < minDistToOtherSegment) minDistToOtherSegment = dist;
                        double dB = Math.Sqrt((px - otherBegin.X) * (px - otherBegin.X) + (py - otherBegin.Y) * (py - otherBegin.Y));
                        double dE = Math.Sqrt((px - otherEnd.X) * (px - otherEnd.X) + (py - otherEnd.Y) * (py - otherEnd.Y));
                        if (dB < minDistToOtherSegment) minDistToOtherSegment = dB;
                        if (dE < minDistToOtherSegment) minDistToOtherSegment = dE;
                    }
                    // Both bounds are inclusive. With the defaults, an endpoint 100 from its
                    // nearest segment is reported, while one at 30 or 700 is not.
                    if (minDistToOtherSegment >= minGapMm && minDistToOtherSegment <= maxGapMm)
                    {
                        // A gap within 5 units (25 squared) of one already listed is not added
                        // again, so both ends of a shared gap yield a single point.
                        if (!gapPoints.Any(g => (g.X - px) * (g.X - px) + (g.Y - py) * (g.Y - py) <= 25.0))
                            gapPoints.Add((px, py));
                    }
                }
            }
            return gapPoints;
        }

        #region Graph-based boundary tracing

        /// <summary>
        /// Graph node representing a point in space where curves meet.
        /// </summary>
        private class GraphNode
        {
            /// <summary>
            /// The node keeps the coordinates of the first endpoint that created it; later
            /// endpoints merged into it do not move it.
            /// </summary>
            public double X { get; set; }
            public double Y { get; set; }
            /// <summary>
            /// The number of entries is the node's degree, which the start search and the walk use
            /// to tell connected nodes from dead ends.
            /// </summary>
            public List<int> EdgeIndices { get; set; } = new List<int>();
        }

        /// <summary>
        /// Graph edge representing a curve segment connecting two nodes.
        /// </summary>
        private class GraphEdge
        {
            /// <summary>
            /// NodeA and NodeB are always different nodes, because BuildGraph drops curves whose
            /// ends merge into one node.
            /// </summary>
            public int NodeA { get; set; }
            public int NodeB { get; set; }
            public ICurve2D? Curve { get; set; }
            public bool Forward { get; set; } // True if NodeA = Curve.Begin
        }

        private class Graph
        {
            public List<GraphNode> Nodes { get; set; } = new List<GraphNode>();
            public List<GraphEdge> Edges { get; set; } = new List<GraphEdge>();
        }

        /// <summary>
        /// Never returns null. Curves are merged greedily in input order, so the node an endpoint
        /// joins depends on which nearby endpoint was seen first.
        /// </summary>
        private static Graph? BuildGraph(List<ICurve2D> curves, double tolerance)
        {
            var graph = new Graph();
            double tolSq = tolerance * tolerance;

            foreach (var curve in curves)
            {
                var begin = curve.GetBeginPoint();
                var end = curve.GetEndPoint();
                // Nodes are created even for curves that are later dropped, so the node list is
                // non-empty whenever curves is non-empty.
                int beginNode = FindOrCreateNode(graph, begin.X, begin.Y, tolSq);
                int endNode = FindOrCreateNode(graph, end.X, end.Y, tolSq);
                // A curve shorter than tolerance, or a closed curve, would form a self-loop and is
                // left out of the graph.
                if (beginNode == endNode)
                    continue;
                int edgeIdx = graph.Edges.Count;
                graph.Edges.Add(new GraphEdge { NodeA = beginNode, NodeB = endNode, Curve = curve, Forward = true });
                graph.Nodes[beginNode].EdgeIndices.Add(edgeIdx);
                graph.Nodes[endNode].EdgeIndices.Add(edgeIdx);
            }

            return graph;
        }

        /// <summary>
        /// Linear scan returning the lowest-index node within the squared tolerance; building the
        /// whole graph is quadratic in the number of endpoints.
        /// </summary>
        private static int FindOrCreateNode(Graph graph, double x, double y, double tolSq)
        {
            for (int i = 0; i < graph.Nodes.Count; i++)
            {
                double dx = graph.Nodes[i].X - x;
                double dy = graph.Nodes[i].Y - y;
                if (dx * dx + dy * dy <= tolSq)
                    return i;
            }
            graph.Nodes.Add(new GraphNode { X = x, Y = y });
            return graph.Nodes.Count - 1;
        }

        private static int FindLeftmostNode(Graph graph)
        {
            int leftmost = 0;
            double minX = graph.Nodes[0].X;
            double minY = graph.Nodes[0].Y;
            for (int i = 1; i < graph.Nodes.Count; i++)
            {
                var n = graph.Nodes[i];
                // Smallest X wins; X values within 1e-6 of the current best are treated as equal,
                // and the smaller Y then decides.
                if (n.X < minX || (Math.Abs(n.X - minX) < 1e-6 && n.Y < minY))
                {
                    leftmost = i;
                    minX = n.X;
                    minY = n.Y;
                }
            }
            return leftmost;
        }

        /// <summary>
        /// Prefer leftmost node that has at least one adjacent node with degree >= 2 (exterior boundary).
        /// Isolated segments (degree-1 nodes only) are skipped so we don't start on a floating wall.
        /// </summary>
        private static int FindLeftmostNodeWithExteriorNeighbor(Graph graph)
        {
            // A node qualifies when at least one neighbour has degree two or more. The plain
            // leftmost node is the fallback when none qualifies, for example when the input is
            // only separate segments.
            int fallback = FindLeftmostNode(graph);
            int bestNode = -1;
            double bestX = double.MaxValue;
            double bestY = double.MaxValue;

            for (int i = 0; i < graph.Nodes.Count; i++)
            {
                var n = graph.Nodes[i];
                bool hasExteriorNeighbor = false;
                foreach (int ei in n.EdgeIndices)
                {
                    var edge = graph.Edges[ei];
                    int other = edge.NodeA == i ? edge.NodeB : edge.NodeA;
                    if (graph.Nodes[other].EdgeIndices.Count >= 2)
                    {
                        hasExteriorNeighbor = true;
                        break;
                    }
                }
                if (!hasExteriorNeighbor)
                    continue;
                if (n.X < bestX || (Math.Abs(n.X - bestX) < 1e-6 && n.Y < bestY))
                {
                    bestNode = i;
                    bestX = n.X;
                    bestY = n.Y;
                }
            }

            return bestNode >= 0 ? bestNode : fallback;
        }

        /// <summary>
        /// Returns null when the start node has no edges or the walk collects fewer than two
        /// curves. Each edge is used at most once.
        /// </summary>
        private static List<ICurve2D>? WalkBoundary(Graph graph, int startNode)
        {
            // Check if starting node has any edges
            if (graph.Nodes[startNode].EdgeIndices.Count == 0)
                return null;

            var result = new List<ICurve2D>();
            var usedEdges = new HashSet<int>();
            // The incoming direction starts as (0,-1), so the first choice is measured as if the
            // walk had arrived moving toward negative Y.
            double prevDirX = 0, prevDirY = -1;
            int current = startNode;
            // Each step consumes one unused edge, so the loop cannot run more steps than there are
            // edges.
            int maxSteps = graph.Edges.Count + 1;

            for (int step = 0; step < maxSteps; step++)
            {
                var edgeIndices = graph.Nodes[current].EdgeIndices;
                if (edgeIndices.Count == 0)
                    break;

                bool isFirstStep = false;
                int bestEdge = -1;
                double bestAngle = isFirstStep ? double.MinValue : double.MaxValue;

                int skippedAlreadyUsed = 0;
                int skippedDegree1 = 0;
                int skippedFloating = 0;
                int considered = 0;

                foreach (int ei in edgeIndices)
                {
                    // A candidate is rejected if its far node has degree one, or if none of the
                    // far node's other edges reaches a node of degree two or more. This keeps the
                    // walk off dead-end stubs.
                    if (usedEdges.Contains(ei)) { skippedAlreadyUsed++; continue; }
                    var edge = graph.Edges[ei];
                    int nextNode = edge.NodeA == current ? edge.NodeB : edge.NodeA;
                    // Прерывание: из вершины со степенью 1 (одно ребро, тупик) дальше только возврат по тому же ребру —
                    // пропускаем такие рёбра, чтобы не пошли вглубь по ложным стенам (AddVrtpVilki и т.п.)
                    if (graph.Nodes[nextNode].EdgeIndices.Count < 2) { skippedDegree1++; continue; }
                    // Additional check: next node must lead to actual boundary
                    // Prevent going into isolated wall segments (AddVrtpVilki case)
                    bool leadsToBoundary = false;
                    // Example: current C to N, where N's only other edge goes to D, and D has no
                    // edge but that one. D has degree one, so the edge C-N is rejected.
                    foreach (int nextEi in graph.Nodes[nextNode].EdgeIndices)
                    {
                        if (nextEi == ei) continue;
                        var nextEdge = graph.Edges[nextEi];
                        int nextNextNode = nextEdge.NodeA == nextNode ? nextEdge.NodeB : nextEdge.NodeA;
                        if (graph.Nodes[nextNextNode].EdgeIndices.Count >= 2)
                        {
                            leadsToBoundary = true;
                            break;
                        }
                    }
                    if (!leadsToBoundary) { skippedFloating++; continue; }
                    
                    considered++;
                    double dx = graph.Nodes[nextNode].X - graph.Nodes[current].X;
                    double dy = graph.Nodes[nextNode].Y - graph.Nodes[current].Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-9) continue;
                    double ndx = dx / len, ndy = dy / len;

                    // prevAngle is the direction pointing back toward the previous node. Each
                    // candidate's angle is measured from it and moved into (0, 2π], so going
                    // straight back ranks last at 2π.
                    double prevAngle = Math.Atan2(-prevDirY, -prevDirX);
                    double candAngle = Math.Atan2(ndy, ndx) - prevAngle;
                    if (candAngle <= 1e-9) candAngle += 2 * Math.PI;
                    if (candAngle > 2 * Math.PI + 1e-9) candAngle -= 2 * Math.PI;

                    // The smallest angle wins. Example: arriving eastward, the back direction is
                    // π. Then south scores π/2, east scores π and north scores 3π/2, so south is
                    // taken, which is the sharpest right turn in an x-right, y-up frame.
                    if (isFirstStep ? candAngle > bestAngle : candAngle < bestAngle)
                    {
                        bestAngle = candAngle;
                        bestEdge = ei;
                    }
                }

                // When every edge is used or filtered out, the walk stops with the curves gathered
                // so far, which may not form a closed loop.
                if (bestEdge < 0)
                {
                    // Dead end or all candidates filtered - return what we have
                    break;
                }

                usedEdges.Add(bestEdge);
                var chosen = graph.Edges[bestEdge];
                int nextIdx = chosen.NodeA == current ? chosen.NodeB : chosen.NodeA;

                // NodeA is always the curve's begin node, so leaving from NodeA keeps the curve in
                // its own direction.
                if (chosen.NodeA == current)
                    result.Add(chosen.Curve!);
                else
                {
                    try
                    {
                        // Otherwise the curve is trimmed from MaxParameter to MinParameter so the
                        // list follows the walk. If that call throws, the curve is added with its
                        // original, opposite direction.
                        var rev = chosen.Curve!.GetTrimmed(chosen.Curve.MaxParameter, chosen.Curve.MinParameter, -1);
                        result.Add(rev);
                    }
                    catch
                    {
                        result.Add(chosen.Curve!);
                    }
                }
                
                // The direction is taken from node positions, not from the curve, so an arc steers
                // by its chord.
                prevDirX = graph.Nodes[nextIdx].X - graph.Nodes[current].X;
                prevDirY = graph.Nodes[nextIdx].Y - graph.Nodes[current].Y;
                double pLen = Math.Sqrt(prevDirX * prevDirX + prevDirY * prevDirY);
                if (pLen > 1e-9) { prevDirX /= pLen; prevDirY /= pLen; }
                current = nextIdx;
                // The walk ends on returning to the start node. Arriving at any other node that
                // was visited before does not stop it.
                if (current == startNode)
                    break;
            }

            return result.Count >= 2 ? result : null;
        }

        #endregion
        
        #region Polygon conversion helpers
        
        /// <summary>Converts curves to polygon vertices.</summary>
        private static List<(double X, double Y)>? CurvesToPolygon(List<ICurve2D> curves)
        {
            // Only begin points are taken, which assumes each curve ends where the next one
            // begins, as the walk produces them.
            if (curves == null || curves.Count < 2) return null;
            var polygon = new List<(double X, double Y)>();
            for (int i = 0; i < curves.Count; i++)
            {
                var pt = curves[i].GetBeginPoint();
                polygon.Add((pt.X, pt.Y));
            }
            // Repeating the first point closes the ring. Two curves yield only three points, and
            // the method then returns null.
            if (polygon.Count >= 3)
                polygon.Add(polygon[0]);
            return polygon.Count >= 4 ? polygon : null;
        }
        
        /// <summary>Converts polygon to curves.</summary>
        private static List<ICurve2D>? PolygonToCurves(List<(double X, double Y)> poly, IMath math)
        {
            // poly is expected to be closed, with the last point equal to the first, so n+1 points
            // give n segments.
            if (poly == null || poly.Count < 4 || math is null) return null;
            var curves = new List<ICurve2D>();
            // A throwing segment creation discards all segments built so far, while a null result
            // only skips that one segment.
            for (int i = 0; i < poly.Count - 1; i++)
            {
                try
                {
                    var curve = math.CreateLineSegment2D(new Point2D { X = poly[i].X, Y = poly[i].Y },
                        new Point2D { X = poly[i + 1].X, Y = poly[i + 1].Y });
                    if (curve != null) curves.Add(curve);
                }
                catch { return null; }
            }
            // Fewer than two segments counts as failure, and the callers then keep the traced
            // curves instead.
            return curves.Count >= 2 ? curves : null;
        }
        
        #endregion
    }
}
