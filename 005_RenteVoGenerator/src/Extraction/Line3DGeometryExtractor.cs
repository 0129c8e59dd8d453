/*
 * Turns selected Renga model objects into flat lists of 3D line segments and then groups and
 * summarizes them. Each selected id is resolved to a curve: the global-CS baseline first, then a
 * direct curve cast, then a reflected getter. The curve is then broken down recursively:
 * polycurves into their segments, straight curves into one chord, and other curves into 24 sampled
 * pieces, with a full-circle fallback for 2D arcs. Every segment goes through AddSegment, which
 * drops near-zero lengths and tags each segment with its object and level id. The resulting list
 * can be clustered by 2D end-to-end connectivity, clusters whose centroid lies inside another
 * cluster's convex hull are folded into it, and a centroid is returned for each cluster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using Renga;

namespace RenteVo.Generator.Extraction
{
    public class Line3DGeometryExtractor
    {
        /// <summary>
        /// Sampling walks the parameter range in this many equal steps, giving 25 points and at
        /// most 24 chords; in the arc fallback each chord therefore spans 15 degrees of a full
        /// circle.
        /// </summary>
        private const int ArcSamplesPerFullCurve = 24;

        /// <summary>
        /// Two points closer than this count as the same point; the value drops zero-length
        /// segments, decides whether a curve is straight, and rejects tiny arc radii.
        /// </summary>
        private const double SegmentEpsilonMm = 1e-6;

        public List<LineSegment3D> ExtractLineSegmentsFromSelection(IApplication app)
        {
            List<int> objectIds = SelectionHelper.GetSelectedObjectIds(app);
            return ExtractLineSegmentsFromIds(app, objectIds);
        }

        public List<LineSegment3D> ExtractLineSegmentsFromIds(IApplication app, IList<int> selectedIds)
        {
            List<LineSegment3D> result = new List<LineSegment3D>();
            // Returns an empty list rather than null when there is no model or no selection, so
            // callers can always read Count.
            if (app?.Project?.Model == null || selectedIds == null || selectedIds.Count == 0)
                return result;

            var objects = app.Project.Model.GetObjects();
            foreach (int id in selectedIds)
            {
                try
                {
                    IModelObject obj = objects.GetById(id);
                    if (obj == null)
                        continue;

                    // Objects that are not level objects keep level 0, which GetLevelIdFromLines
                    // skips as "no level".
                    int levelId = 0;
                    if (obj is ILevelObject levelObj)
                        levelId = levelObj.LevelId;

                    ICurve3D? curve = TryGetGlobalCurve3D(obj);
                    if (curve == null)
                        continue;

                    // Segments from every object accumulate in one shared list in selection order;
                    // ObjectId is what separates them later.
                    AppendCurve3DAsSegments(curve, id, levelId, result);
                }
                catch
                {
                    // Skip objects that cannot be read.
                }
            }

            return result;
        }

        /// <summary>
        /// Prefers the baseline in global CS, then a direct ICurve3D cast, then a reflected curve getter.
        /// </summary>
        private static ICurve3D? TryGetGlobalCurve3D(IModelObject obj)
        {
            if (obj == null)
                return null;

            // The global-CS baseline is tried first. If that conversion returns null, the other
            // two routes below are still tried.
            if (obj is IBaseline3DObject baselineObj)
            {
                ICurve3D? c = RengaPlacementHelper.GetBaseline3DInGlobalCS(baselineObj);
                if (c != null)
                    return c;
            }

            if (obj is ICurve3D direct)
                return direct;

            return TryGetCurveFromBaseline3D(obj);
        }

        /// <summary>
        /// The parameter is typed object because segments reached through the dynamic path are
        /// passed back in. Recursion lets a polycurve nested inside a polycurve flatten fully.
        /// </summary>
        private void AppendCurve3DAsSegments(object curve, int objectId, int levelId, List<LineSegment3D> result)
        {
            if (curve == null)
                return;

            if (curve is IPolyCurve3D poly)
            {
                try
                {
                    // If a segment throws, only that segment is skipped. If GetSegmentCount itself
                    // throws, control drops to the catch below and the same object is retried by
                    // the single-curve checks.
                    int n = poly.GetSegmentCount();
                    for (int s = 0; s < n; s++)
                    {
                        try
                        {
                            AppendCurve3DAsSegments(poly.GetSegment(s), objectId, levelId, result);
                        }
                        catch
                        {
                            // Skip bad segment.
                        }
                    }
                    // Returns even when the polycurve has zero segments, so an empty polycurve
                    // adds nothing.
                    return;
                }
                catch
                {
                    // Fall through to the single-curve handling below.
                }
            }

            if (curve is ICurve3D straight)
            {
                // The order matters here. A straight chord is used first only for a straight
                // curve. Other curves, including closed ones, are sampled; the chord is the next
                // fallback, and the arc fallback applies only when both add nothing.
                if (IsStraightCurve3D(straight) && TryAppendSimpleCurve3DSegment(straight, objectId, levelId, result))
                    return;

                // Reached for any non-straight curve, and also for a straight curve whose chord
                // was shorter than the epsilon.
                if (TryAppendSampledCurve3DSegments(straight, objectId, levelId, result))
                    return;

                // Reached only when sampling added nothing, for example when the parameter range
                // is empty or the first GetPointOn throws.
                if (TryAppendSimpleCurve3DSegment(straight, objectId, levelId, result))
                    return;

                // Last resort. It adds segments only when the curve is also an IArc2D.
                TryAppendArcChordFallback(straight, objectId, levelId, result);
                return;
            }

            // Fallback: some Renga bindings expose GetSegmentCount without IPolyCurve3D.
            try
            {
                // Late binding: a missing member throws a binder exception, which the catch treats
                // as a single curve. A count of zero or less also falls through to single-curve
                // handling.
                dynamic d = curve;
                int n = (int)d.GetSegmentCount();
                if (n > 0)
                {
                    for (int s = 0; s < n; s++)
                    {
                        try
                        {
                            dynamic seg = d.GetSegment(s);
                            AppendCurve3DAsSegments(seg, objectId, levelId, result);
                        }
                        catch
                        {
                            // Next segment.
                        }
                    }
                    return;
                }
            }
            catch
            {
                // Single curve.
            }

            try
            {
                dynamic d = curve;
                // Uses dynamic again, so any object exposing begin and end points with X, Y and Z
                // gets a chord.
                dynamic p0 = d.GetBeginPoint();
                dynamic p1 = d.GetEndPoint();
                if (!IsFinitePoint3D(p0) || !IsFinitePoint3D(p1))
                    return;

                // Coincident endpoints give no chord, so the method returns here instead of
                // producing a zero-length segment.
                if (Math.Abs(p0.X - p1.X) < SegmentEpsilonMm &&
                    Math.Abs(p0.Y - p1.Y) < SegmentEpsilonMm &&
                    Math.Abs(p0.Z - p1.Z) < SegmentEpsilonMm)
                {
                    if (curve is ICurve3D sampled)
                        TryAppendSampledCurve3DSegments(sampled, objectId, levelId, result);
                    return;
                }

                AddSegment(result, p0.X, p0.Y, p0.Z, p1.X, p1.Y, p1.Z, objectId, levelId);
            }
            catch
            {
                // Unsupported curve type.
            }
        }

        /// <summary>
        /// Compares the point at the middle parameter with the midpoint of the endpoints. An arc
        /// from (0,0,0) to (10,0,0) through (5,5,0) deviates by 5, so it is not straight; a line
        /// deviates by 0. Only this one middle sample is checked.
        /// </summary>
        private static bool IsStraightCurve3D(ICurve3D curve)
        {
            try
            {
                Point3D p0 = curve.GetBeginPoint();
                Point3D p1 = curve.GetEndPoint();
                Point3D pm = curve.GetPointOn((curve.MinParameter + curve.MaxParameter) / 2);
                if (!IsFinitePoint3D(p0) || !IsFinitePoint3D(p1) || !IsFinitePoint3D(pm))
                    return true;

                double dx = pm.X - (p0.X + p1.X) / 2;
                double dy = pm.Y - (p0.Y + p1.Y) / 2;
                double dz = pm.Z - (p0.Z + p1.Z) / 2;
                return Math.Sqrt(dx * dx + dy * dy + dz * dz) < SegmentEpsilonMm;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Adds one begin-to-end segment. It returns false and adds nothing for non-finite or
        /// coincident endpoints, so the caller moves on to its next strategy.
        /// </summary>
        private static bool TryAppendSimpleCurve3DSegment(
            ICurve3D curve,
            int objectId,
            int levelId,
            List<LineSegment3D> result)
        {
            try
            {
                Point3D p0 = curve.GetBeginPoint();
                Point3D p1 = curve.GetEndPoint();
                if (!IsFinitePoint3D(p0) || !IsFinitePoint3D(p1))
                    return false;

                double dx = p1.X - p0.X;
                double dy = p1.Y - p0.Y;
                double dz = p1.Z - p0.Z;
                // Checked here as well as in AddSegment, so a false return reliably means nothing
                // was added.
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < SegmentEpsilonMm)
                    return false;

                AddSegment(result, p0.X, p0.Y, p0.Z, p1.X, p1.Y, p1.Z, objectId, levelId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryAppendSampledCurve3DSegments(
            ICurve3D curve,
            int objectId,
            int levelId,
            List<LineSegment3D> result)
        {
            double min;
            double max;
            try
            {
                min = curve.MinParameter;
                max = curve.MaxParameter;
            }
            catch
            {
                return false;
            }

            // A non-finite or near-empty parameter range cannot be sampled, so the caller's next
            // strategy is used.
            if (!double.IsFinite(min) || !double.IsFinite(max) || Math.Abs(max - min) < 1e-12)
                return false;

            // The count taken before sampling lets the return value report whether any segment was
            // actually added.
            int before = result.Count;
            Point3D? prevPt = null;
            int n = ArcSamplesPerFullCurve;
            for (int i = 0; i <= n; i++)
            {
                // With min 0 and max 1, t runs 0, 1/24, 2/24 … 1; both ends are included because
                // the loop uses i <= n.
                double t = min + i / (double)n * (max - min);
                Point3D pt;
                try
                {
                    pt = curve.GetPointOn(t);
                }
                catch
                {
                    // A throw ends sampling, but segments already added are kept and still count
                    // toward the true result.
                    break;
                }

                // A non-finite sample is skipped, so the next valid point joins the last valid one
                // and bridges the gap.
                if (!IsFinitePoint3D(pt))
                    continue;

                if (prevPt.HasValue)
                {
                    AddSegment(result, prevPt.Value.X, prevPt.Value.Y, prevPt.Value.Z, pt.X, pt.Y, pt.Z, objectId, levelId);
                }

                prevPt = pt;
            }

            return result.Count > before;
        }

        /// <summary>
        /// When GetPointOn fails or returns degenerate data, use IArc2D center + radius and Z from the curve's begin point.
        /// </summary>
        private static void TryAppendArcChordFallback(
            ICurve3D curve,
            int objectId,
            int levelId,
            List<LineSegment3D> result)
        {
            // Traces the whole circle of the arc's radius around its center, not just the arc's
            // own span. It uses the curve's begin-point height, or 0 if that point cannot be read.
            if (!(curve is IArc2D arc))
                return;

            try
            {
                Point2D c = arc.GetCenter();
                if (!double.IsFinite(c.X) || !double.IsFinite(c.Y))
                    return;

                double z = 0;
                try
                {
                    Point3D b = curve.GetBeginPoint();
                    if (IsFinitePoint3D(b))
                        z = b.Z;
                }
                catch
                {
                    // keep z = 0
                }

                double r = arc.GetRadius();
                if (!double.IsFinite(r) || r < SegmentEpsilonMm)
                    return;

                Point3D? prev = null;
                int n = ArcSamplesPerFullCurve;
                for (int i = 0; i <= n; i++)
                {
                    // For i = 6, ang is π/2, which gives the point (c.X, c.Y + r). i = 24 returns
                    // to the start and closes the circle.
                    double ang = 2 * Math.PI * i / n;
                    double x = c.X + r * Math.Cos(ang);
                    double y = c.Y + r * Math.Sin(ang);
                    Point3D cur = new Point3D { X = x, Y = y, Z = z };
                    if (prev.HasValue)
                        AddSegment(result, prev.Value.X, prev.Value.Y, prev.Value.Z, cur.X, cur.Y, cur.Z, objectId, levelId);
                    prev = cur;
                }
            }
            catch
            {
                // Arc type not applicable.
            }
        }

        /// <summary>
        /// Every segment the extractor produces passes through here, so no appended segment is
        /// shorter than SegmentEpsilonMm.
        /// </summary>
        private static void AddSegment(
            List<LineSegment3D> result,
            double x1,
            double y1,
            double z1,
            double x2,
            double y2,
            double z2,
            int objectId,
            int levelId)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double dz = z2 - z1;
            // The length is measured in 3D, so a vertical segment with identical X and Y is still
            // kept.
            if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < SegmentEpsilonMm)
                return;

            result.Add(new LineSegment3D
            {
                StartX = x1,
                StartY = y1,
                StartZ = z1,
                EndX = x2,
                EndY = y2,
                EndZ = z2,
                ObjectId = objectId,
                LevelId = levelId
            });
        }

        private static bool IsFinitePoint3D(Point3D pt)
        {
            return double.IsFinite(pt.X) && double.IsFinite(pt.Y) && double.IsFinite(pt.Z);
        }

        /// <summary>
        /// Looks for public parameterless instance methods named GetCurve, then GetBaseline. A
        /// method whose result is not an ICurve3D is passed over for the next name.
        /// </summary>
        private static ICurve3D? TryGetCurveFromBaseline3D(IModelObject obj)
        {
            try
            {
                Type? type = obj?.GetType();
                if (type == null)
                    return null;

                foreach (string name in new[] { "GetCurve", "GetBaseline" })
                {
                    System.Reflection.MethodInfo? method = type.GetMethod(
                        name,
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                        null,
                        Type.EmptyTypes,
                        null);
                    if (method == null)
                        continue;

                    if (method.Invoke(obj, null) is ICurve3D c)
                        return c;
                }
            }
            catch
            {
                // Reflection failed; no curve available.
            }

            return null;
        }

        /// <summary>
        /// Length-weighted centroid of the segment midpoints. For (0,0)-(10,0), length 10 and
        /// midpoint (5,0), plus (10,0)-(10,2), length 2 and midpoint (10,1): x = (50+20)/12 ≈ 5.83
        /// and y = 2/12 ≈ 0.17.
        /// </summary>
        public (double X, double Y, double Z) ComputeCentroid(List<LineSegment3D> segments)
        {
            // An empty or null list yields the origin rather than an error.
            if (segments == null || segments.Count == 0)
                return (0, 0, 0);

            double totalX = 0, totalY = 0, totalZ = 0;
            double totalLength = 0;

            foreach (var seg in segments)
            {
                double len = seg.Length;
                // Segments with no length carry no weight and would only add noise, so they are
                // skipped.
                if (len < 1e-9) continue;

                totalLength += len;
                var (mx, my, mz) = seg.Midpoint;
                totalX += mx * len;
                totalY += my * len;
                totalZ += mz * len;
            }

            // When every segment is effectively zero-length, the centroid falls back to the mean
            // of the distinct endpoints, and then to the first segment's midpoint.
            if (totalLength < 1e-9)
            {
                if (TryComputeCentroidFromUniqueVertices(segments, out var ctr))
                    return ctr;
                var (mx, my, mz) = segments[0].Midpoint;
                return (mx, my, mz);
            }

            return (totalX / totalLength, totalY / totalLength, totalZ / totalLength);
        }

        private static bool TryComputeCentroidFromUniqueVertices(
            List<LineSegment3D> segments,
            out (double X, double Y, double Z) center)
        {
            center = (0, 0, 0);
            if (segments == null || segments.Count == 0)
                return false;

            var unique = new List<(double x, double y, double z)>();

            // Two points count as duplicates when their XY distance is under 1.0. Z is ignored,
            // and the first-seen Z is kept.
            void TryAdd(double x, double y, double z)
            {
                foreach (var u in unique)
                {
                    double dx = u.x - x;
                    double dy = u.y - y;
                    if (Math.Sqrt(dx * dx + dy * dy) < 1.0)
                        return;
                }

                unique.Add((x, y, z));
            }

            foreach (var s in segments)
            {
                TryAdd(s.StartX, s.StartY, s.StartZ);
                TryAdd(s.EndX, s.EndY, s.EndZ);
            }

            // Fewer than three distinct points make no useful average here, so the caller uses the
            // first midpoint instead.
            if (unique.Count < 3)
                return false;

            double sx = 0, sy = 0, sz = 0;
            foreach (var p in unique)
            {
                sx += p.x;
                sy += p.y;
                sz += p.z;
            }

            double n = unique.Count;
            center = (sx / n, sy / n, sz / n);
            return true;
        }

        /// <summary>
        /// Closed here means the start and end of one segment meet in XY within the tolerance; Z
        /// differences are ignored.
        /// </summary>
        public static bool IsClosedCurve(LineSegment3D seg, double toleranceMm = 1.0)
        {
            double dist = Math.Sqrt(
                Math.Pow(seg.EndX - seg.StartX, 2) +
                Math.Pow(seg.EndY - seg.StartY, 2));
            return dist < toleranceMm;
        }

        public int GetLevelIdFromLines(List<LineSegment3D> segments)
        {
            if (segments == null || segments.Count == 0)
                return 0;
            // FirstOrDefault on this struct returns a default value whose LevelId is 0, so a list
            // without any positive level yields 0.
            var first = segments.FirstOrDefault(s => s.LevelId > 0);
            return first.LevelId;
        }

        /// <summary>
        /// Groups segments into clusters by 2D connectivity (union-find).
        /// Segments that connect end-to-end (within toleranceMm) are in the same cluster.
        /// Then merges clusters that are contained by another's convex hull.
        /// </summary>
        public List<List<LineSegment3D>> ClusterConnectedSegments(List<LineSegment3D> segments, double toleranceMm = 50.0)
        {
            var clusters = new List<List<LineSegment3D>>();
            if (segments == null || segments.Count == 0)
                return clusters;

            // Every pair of segments is tested, so the cost grows with the square of the count.
            // The parent array starts with each segment as its own root.
            int n = segments.Count;
            var parent = new int[n];
            for (int i = 0; i < n; i++)
                parent[i] = i;

            // Recursive find with path compression: each visited node is pointed straight at the
            // root, which keeps later lookups short.
            int Find(int x)
            {
                if (parent[x] != x)
                    parent[x] = Find(parent[x]);
                return parent[x];
            }

            void Union(int a, int b)
            {
                int ra = Find(a);
                int rb = Find(b);
                // Union attaches a's root under b's root without ranking, so which index becomes
                // the group key is arbitrary.
                if (ra != rb)
                    parent[ra] = rb;
            }

            for (int i = 0; i < n; i++)
            {
                var si = segments[i];
                var si0 = (si.StartX, si.StartY);
                var si1 = (si.EndX, si.EndY);
                for (int j = i + 1; j < n; j++)
                {
                    var sj = segments[j];
                    var sj0 = (sj.StartX, sj.StartY);
                    var sj1 = (sj.EndX, sj.EndY);
                    if (PolygonOperations.AreSegmentsConnected(si0, si1, sj0, sj1, toleranceMm))
                        Union(i, j);
                }
            }

            // Segments that share a root form one cluster. A segment connected to nothing still
            // forms its own one-segment cluster.
            var groups = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(i);
                if (!groups.TryGetValue(root, out var list))
                {
                    list = new List<int>();
                    groups[root] = list;
                }
                list.Add(i);
            }

            foreach (var kv in groups)
            {
                var cluster = kv.Value.Select(i => segments[i]).ToList();
                clusters.Add(cluster);
            }

            return MergeContainedClusters(clusters);
        }

        /// <summary>
        /// Merges clusters that are contained by another cluster's convex hull.
        /// E.g. the largest cluster is the walk area; other clusters inside it are stairs.
        /// </summary>
        public List<List<LineSegment3D>> MergeContainedClusters(List<List<LineSegment3D>> clusters)
        {
            // With fewer than two clusters the same list instance is returned unchanged.
            if (clusters == null || clusters.Count < 2)
                return clusters;

            // Only the outer list is copied. The inner cluster lists are shared, so AddRange below
            // changes lists the caller also holds.
            var result = new List<List<LineSegment3D>>(clusters);
            bool merged;
            // After each merge the scan restarts from the beginning, because removing an entry
            // shifts indices. The loop ends when a full pass merges nothing.
            do
            {
                merged = false;
                for (int i = 0; i < result.Count && !merged; i++)
                {
                    var cluster = result[i];
                    // Containment is judged only by this cluster's XY centroid, not by all of its
                    // points.
                    var (cx, cy, _) = ComputeCentroid(cluster);

                    for (int j = 0; j < result.Count && !merged; j++)
                    {
                        if (i == j)
                            continue;

                        var container = result[j];
                        var allPoints = new List<(double x, double y)>();
                        foreach (var seg in container)
                        {
                            allPoints.Add((seg.StartX, seg.StartY));
                            allPoints.Add((seg.EndX, seg.EndY));
                        }

                        // The hull uses a 0.1 tolerance; hulls with fewer than four points are
                        // skipped and cannot absorb other clusters.
                        var hull = PolygonOperations.ConvexHull2D(allPoints, 0.1);
                        if (hull == null || hull.Count < 4)
                            continue;

                        if (PolygonOperations.PointInPolygon(cx, cy, hull))
                        {
                            // The contained cluster's segments join the container, which then has
                            // a different centroid on the next pass.
                            container.AddRange(cluster);
                            result.RemoveAt(i);
                            merged = true;
                        }
                    }
                }
            } while (merged);

            return result;
        }

        /// <summary>
        /// Extracts the selected objects into 3D segments, clusters into polylines, and returns centroids.
        /// Used when multiple objects are selected and we need multiple element plot points.
        /// Filters out lone open segments to avoid selecting tiny projection fragments.
        /// </summary>
        public List<(double X, double Y)> ExtractClusterCentroidsFromIds(IApplication app, IList<int> objectIds, double clusterToleranceMm = 50.0)
        {
            // Returns only the centroid half of the combined result.
            return ExtractClustersAndCentroidsFromIds(app, objectIds, clusterToleranceMm).centroids;
        }

        /// <summary>
        /// Like ExtractClusterCentroidsFromIds but also returns the clustered segments per cluster.
        /// Used when strict geometry mode needs the actual outline for import.
        /// </summary>
        public (List<(double X, double Y)> centroids, List<List<LineSegment3D>> clusters) ExtractClustersAndCentroidsFromIds(
            IApplication app,
            IList<int> objectIds,
            double clusterToleranceMm = 50.0)
        {
            List<LineSegment3D> segments = ExtractLineSegmentsFromIds(app, objectIds);
            if (segments == null || segments.Count == 0)
                return (new List<(double, double)>(), new List<List<LineSegment3D>>());

            List<List<LineSegment3D>> clusters = ClusterConnectedSegments(segments, clusterToleranceMm);
            // Keeps clusters with several segments, or a single segment whose ends meet; lone open
            // segments are dropped.
            clusters = clusters.Where(c => c != null && (c.Count > 1 || IsClosedCurve(c[0]))).ToList();
            var centroids = clusters
                .Select(c => ComputeCentroid(c))
                .Select(t => (t.Item1, t.Item2))
                .ToList();
            return (centroids, clusters);
        }

        /// <summary>
        /// A value type, so copies taken from a list are independent of the stored element.
        /// </summary>
        public struct LineSegment3D
        {
            public double StartX;
            public double StartY;
            public double StartZ;
            public double EndX;
            public double EndY;
            public double EndZ;
            public int ObjectId;
            public int LevelId;

            /// <summary>
            /// Length is measured in 3D, while clustering and closure tests use only X and Y.
            /// </summary>
            public double Length => Math.Sqrt(
                Math.Pow(EndX - StartX, 2) +
                Math.Pow(EndY - StartY, 2) +
                Math.Pow(EndZ - StartZ, 2));

            public (double X, double Y, double Z) Midpoint =>
                ((StartX + EndX) / 2, (StartY + EndY) / 2, (StartZ + EndZ) / 2);
        }
    }
}
