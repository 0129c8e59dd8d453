/*
 * Pure planning helpers for laying out engineering routes in plan, working only on ids,
 * coordinates and port snapshots. Chain ordering walks nearest-neighbour from an anchor,
 * optionally keeping only points away from a feed. TryPlanDirectChainPorts then greedily gives
 * each hop one free out port and one free in port, tracking used ports per object.
 * ShouldUseSpliceChainForAuto and OptimizeChainOrderForDirectPorts use that result to choose
 * between direct links and splices. Geometry helpers place splice points on routes or beside row
 * edges, and the branch planners return plan objects naming the routes to add or replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velveren.Common
{
    /// <summary>
    /// Plan geometry for engineering routes: route segments in plan, splice points on a route,
    /// the order of a chain of devices and the port picks its links rest on.
    /// </summary>
    public static partial class EngineeringRouteConnectorSelection
    {
        /// <summary>
        /// SegmentIndex is carried into SplicePointCandidate so the chosen point can be traced back
        /// to its segment.
        /// </summary>
        public readonly struct RouteSegment2D
        {
            public RouteSegment2D(double x1, double y1, double x2, double y2, int segmentIndex)
            {
                X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; SegmentIndex = segmentIndex;
            }
            public double X1 { get; }
            public double Y1 { get; }
            public double X2 { get; }
            public double Y2 { get; }
            public int SegmentIndex { get; }
        }

        public readonly struct RouteSegment3D
        {
            public RouteSegment3D(double x1, double y1, double z1, double x2, double y2, double z2, int segmentIndex)
            {
                X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; SegmentIndex = segmentIndex;
            }
            public double X1 { get; }
            public double Y1 { get; }
            public double Z1 { get; }
            public double X2 { get; }
            public double Y2 { get; }
            public double Z2 { get; }
            public int SegmentIndex { get; }
        }

        /// <summary>
        /// Distance is the plan distance from the reference point to this candidate;
        /// ChooseBestSplicePoint keeps the smallest one.
        /// </summary>
        public readonly struct SplicePointCandidate
        {
            public SplicePointCandidate(double x, double y, int segmentIndex, double distance)
            {
                X = x; Y = y; SegmentIndex = segmentIndex; Distance = distance;
            }
            public double X { get; }
            public double Y { get; }
            public int SegmentIndex { get; }
            public double Distance { get; }
        }

        public sealed class ChainPortSnapshot
        {
            public ChainPortSnapshot(int index, string name, string direction, bool occupied, bool universal, int[] systemCategoryIds)
            {
                Index = index; Name = name ?? string.Empty; Direction = direction ?? string.Empty;
                // Null name, direction or category ids are stored as empty values, so the port
                // filters below never meet null strings.
                Occupied = occupied; Universal = universal; SystemCategoryIds = systemCategoryIds ?? new int[0];
            }
            public int Index { get; }
            public string Name { get; }
            public string Direction { get; }
            public bool Occupied { get; }
            public bool Universal { get; }
            public int[] SystemCategoryIds { get; }
        }

        public sealed class RouteBranchFromSelectionPlan
        {
            public int RouteId { get; set; }
            public int RouteSourceObjectId { get; set; }
            public int RouteTargetObjectId { get; set; }
            public int BranchHeadObjectId { get; set; }
            public List<int> BranchObjectIds { get; set; } = new List<int>();
            public double SpliceReferenceX { get; set; }
            public double SpliceReferenceY { get; set; }
        }

        /// <summary>
        /// IsSource tells whether the object is the route's source end, so a link with IsSource
        /// false is a route coming into the object.
        /// </summary>
        public readonly struct ExternalDaliRouteLink
        {
            public ExternalDaliRouteLink(int routeId, int portIndex, int otherObjectId, int otherPortIndex, bool isSource)
            {
                RouteId = routeId; PortIndex = portIndex; OtherObjectId = otherObjectId; OtherPortIndex = otherPortIndex; IsSource = isSource;
            }
            public int RouteId { get; }
            public int PortIndex { get; }
            public int OtherObjectId { get; }
            public int OtherPortIndex { get; }
            public bool IsSource { get; }
        }

        /// <summary>
        /// -1 in the port fields and 0 in DownstreamObjectId mean no outgoing route was found at
        /// the junction.
        /// </summary>
        public sealed class BranchFromOccupiedJunctionPlan
        {
            public int JunctionObjectId { get; set; }
            public int JunctionPortIndex { get; set; }
            public int JunctionInPortIndex { get; set; }
            public int JunctionOutPortIndex { get; set; } = -1;
            public int UpstreamObjectId { get; set; }
            public int UpstreamPortIndex { get; set; } = -1;
            public int DownstreamObjectId { get; set; }
            public int DownstreamPortIndex { get; set; } = -1;
            public List<int> RouteIdsToReplace { get; set; } = new List<int>();
            public List<int> BranchObjectIds { get; set; } = new List<int>();
        }

        // ---- Ports ----

        /// <summary>Control-line (DALI) ports are named so: "DALI", "DA+", "DA-", "D1"...</summary>
        public static bool IsControlLinePortName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var n = name.Trim().ToUpperInvariant();
            // Matching runs on the trimmed upper-case name: any name starting with DA matches, as
            // does any name containing DALI, УПР or CONTROL anywhere.
            return n.Contains("DALI") || n.StartsWith("DA") || n.Contains("УПР") || n.Contains("CONTROL");
        }

        /// <summary>
        /// "Inlet" and "Outlet" match in any case, but the bare "In" and "Out" checks are
        /// case-sensitive. A direction such as "InOut" counts as both in and out.
        /// </summary>
        private static bool IsIn(ChainPortSnapshot p) => p.Direction.IndexOf("Inlet", StringComparison.OrdinalIgnoreCase) >= 0 || p.Direction.IndexOf("In", StringComparison.Ordinal) >= 0;
        private static bool IsOut(ChainPortSnapshot p) => p.Direction.IndexOf("Outlet", StringComparison.OrdinalIgnoreCase) >= 0 || p.Direction.IndexOf("Out", StringComparison.Ordinal) >= 0;

        private static bool Usable(ChainPortSnapshot p, bool incoming, bool requireControlLine, bool relaxDirection, HashSet<int> used)
        {
            // Ports that are occupied, or already taken in the current plan, are rejected first.
            // With requireControlLine a port must also be universal or carry a control-line name.
            // relaxDirection then accepts a port of either direction.
            if (p == null || p.Occupied || (used != null && used.Contains(p.Index))) return false;
            if (requireControlLine && !p.Universal && !IsControlLinePortName(p.Name)) return false;
            return relaxDirection || (incoming ? IsIn(p) : IsOut(p));
        }

        /// <summary>
        /// Returns the index of the first usable port in the snapshot list's order, so list order
        /// decides which port wins. It returns -1 when the object has no snapshot list or no usable
        /// port.
        /// </summary>
        private static int PickPort(IReadOnlyDictionary<int, IReadOnlyList<ChainPortSnapshot>> snapshots, int objectId, bool incoming,
            bool requireControlLine, bool relaxDirection, HashSet<int> used)
        {
            if (snapshots == null || !snapshots.TryGetValue(objectId, out var ports) || ports == null) return -1;
            var p = ports.FirstOrDefault(x => Usable(x, incoming, requireControlLine, relaxDirection, used));
            return p == null ? -1 : p.Index;
        }

        /// <summary>A port plan for each hop of the chain: out port of one object, in port of the next.</summary>
        public static bool TryPlanDirectChainPorts(List<int> chainObjectIds, IReadOnlyDictionary<int, IReadOnlyList<ChainPortSnapshot>> snapshots,
            bool requireControlLine, out List<(int, int)> plan, bool relaxDirection = false, int startHop = 0)
        {
            // plan is never null: on failure it holds the hops planned before the failing one.
            plan = new List<(int, int)>();
            if (chainObjectIds == null || chainObjectIds.Count < 2) return false;
            var used = new Dictionary<int, HashSet<int>>();
            // Used ports are tracked per object, so a middle object gives one port to its incoming
            // hop and a different one to its outgoing hop.
            HashSet<int> Used(int id) => used.TryGetValue(id, out var u) ? u : used[id] = new HashSet<int>();
            // Hops before startHop are skipped and their ports are not marked as used; a negative
            // startHop counts as 0, and the first plan entry belongs to hop startHop.
            for (int i = Math.Max(0, startHop); i + 1 < chainObjectIds.Count; i++)
            {
                int a = chainObjectIds[i], b = chainObjectIds[i + 1];
                int outPort = PickPort(snapshots, a, false, requireControlLine, relaxDirection, Used(a));
                int inPort = PickPort(snapshots, b, true, requireControlLine, relaxDirection, Used(b));
                // Stops at the first hop lacking a port. Example: chain [5, 8, 9] with
                // relaxDirection, where object 8 has one free port. Hop 5→8 takes that port as 8's
                // in port, so hop 8→9 finds no out port on 8 and the method returns false.
                if (outPort < 0 || inPort < 0) return false;
                Used(a).Add(outPort);
                Used(b).Add(inPort);
                plan.Add((outPort, inPort));
            }
            return true;
        }

        /// <summary>The first hop of the chain whose ports cannot be planned, with the reason.</summary>
        public static bool TryGetDirectChainFailHop(List<int> chainObjectIds, IReadOnlyDictionary<int, IReadOnlyList<ChainPortSnapshot>> snapshots,
            bool requireControlLine, out int failHop, out int failSource, out int failTarget, out string failReason, bool relaxDirection = false)
        {
            // The outs are zeroed so they are defined when no failing hop is found.
            failHop = 0; failSource = 0; failTarget = 0; failReason = null;
            if (chainObjectIds == null) return false;
            var used = new Dictionary<int, HashSet<int>>();
            HashSet<int> Used(int id) => used.TryGetValue(id, out var u) ? u : used[id] = new HashSet<int>();
            // Unlike TryPlanDirectChainPorts this always starts at hop 0 and does not reject short
            // chains; a chain with fewer than two ids simply returns false.
            for (int i = 0; i + 1 < chainObjectIds.Count; i++)
            {
                int a = chainObjectIds[i], b = chainObjectIds[i + 1];
                int outPort = PickPort(snapshots, a, false, requireControlLine, relaxDirection, Used(a));
                int inPort = PickPort(snapshots, b, true, requireControlLine, relaxDirection, Used(b));
                if (outPort < 0 || inPort < 0)
                {
                    // failHop is 1-based: 1 is the hop from the first object to the second. The
                    // reason names the out side whenever the source has no free port, even if the
                    // target has none either.
                    failHop = i + 1; failSource = a; failTarget = b;
                    failReason = outPort < 0 ? "no-free-out-port" : "no-free-in-port";
                    return true;
                }
                Used(a).Add(outPort);
                Used(b).Add(inPort);
            }
            return false;
        }

        /// <summary>A splice chain is taken when the direct chain cannot be planned on the devices' own ports.</summary>
        public static bool ShouldUseSpliceChainForAuto(List<int> chainObjectIds, IReadOnlyDictionary<int, IReadOnlyList<ChainPortSnapshot>> snapshots,
            bool requireControlLine, int selectedRouteCount, bool relaxDirection = false)
        {
            if (chainObjectIds == null || chainObjectIds.Count < 2) return false;
            // Any selected route forces the splice chain, whatever the ports allow.
            if (selectedRouteCount > 0) return true;
            return !TryPlanDirectChainPorts(chainObjectIds, snapshots, requireControlLine, out _, relaxDirection, 0);
        }

        /// <summary>
        /// Example: [4, 7, 9] gives (4, 9); [4] gives (4, 0); an empty or null list gives (0, 0).
        /// </summary>
        public static (int, int) DefaultPairFromOrderedPortedIds(List<int> orderedPortedIds)
        {
            if (orderedPortedIds == null || orderedPortedIds.Count == 0) return (0, 0);
            if (orderedPortedIds.Count == 1) return (orderedPortedIds[0], 0);
            return (orderedPortedIds[0], orderedPortedIds[orderedPortedIds.Count - 1]);
        }

        // ---- Chain order ----

        public static List<int> OrderChainByNearestNeighbor((int Id, double X, double Y) start, IEnumerable<(int Id, double X, double Y)> rest)
        {
            var result = new List<int>();
            // The start id is removed from the rest so it cannot appear twice; other duplicate ids
            // in rest are each kept.
            var left = (rest ?? Enumerable.Empty<(int Id, double X, double Y)>()).Where(p => p.Id != start.Id).ToList();
            var current = start;
            // A start id of 0 or below still seeds the walk with its coordinates but is not put in
            // the result.
            if (start.Id > 0) result.Add(start.Id);
            while (left.Count > 0)
            {
                // Greedy step: take the remaining point nearest the current one by squared
                // distance. Ties go to the earliest in the list, since OrderBy is stable. The walk
                // sorts once per step, so it costs O(n² log n).
                var next = left.OrderBy(p => (p.X - current.X) * (p.X - current.X) + (p.Y - current.Y) * (p.Y - current.Y)).First();
                result.Add(next.Id);
                left.Remove(next);
                current = next;
            }
            return result;
        }

        /// <summary>The chain from the anchor along the row, away from the feed (or from the anchor when no feed is known).</summary>
        public static List<int> OrderChainFromAnchorAlongRowAwayFromFeed((int objectId, double x, double y) anchor,
            List<(int objectId, double x, double y)> points, (double x, double y)? feed)
        {
            var start = (anchor.objectId, anchor.x, anchor.y);
            var rest = (points ?? new List<(int, double, double)>()).Where(p => p.objectId != anchor.objectId);
            if (feed.HasValue)
            {
                double dx = anchor.x - feed.Value.x, dy = anchor.y - feed.Value.y;
                // Keeps only points whose offset from the anchor has a non-negative dot product
                // with the feed-to-anchor vector, so they lie on or beyond the perpendicular
                // through the anchor. Example: feed (0,0), anchor (10,0); (5,3) gives -50 and is
                // dropped, while (12,-4) gives 20 and is kept. If the feed equals the anchor,
                // every point is kept.
                rest = rest.Where(p => (p.x - anchor.x) * dx + (p.y - anchor.y) * dy >= -1e-6);
            }
            return OrderChainByNearestNeighbor(start, rest.Select(p => (p.objectId, p.x, p.y)));
        }

        /// <summary>Chain points that lie behind the anchor, on the feed's side, and so are left out of the order.</summary>
        public static List<int> GetSkippedFeedSideChainIds((int objectId, double x, double y) anchor,
            List<(int objectId, double x, double y)> points, (double x, double y)? feed, List<int> ordered)
        {
            var inOrder = new HashSet<int>(ordered ?? new List<int>());
            // The result is every point id absent from ordered, in the input order of points.
            return (points ?? new List<(int, double, double)>()).Select(p => p.objectId).Where(id => !inOrder.Contains(id)).ToList();
        }

        public static List<int> PinAnchorFirst(List<int> chain, int anchorId)
        {
            var list = new List<int>(chain ?? new List<int>());
            // Only the first occurrence is moved. When the anchor is absent or anchorId is 0 or
            // below, an unchanged copy is returned; the input list is never modified.
            if (anchorId > 0 && list.Remove(anchorId)) list.Insert(0, anchorId);
            return list;
        }

        /// <summary>Reverses the chain after the anchor when its tail ends nearer the feed than its head.</summary>
        public static void OrientChainTailAwayFromPoint(List<int> chain, (double x, double y) anchor, (double x, double y) feed,
            Dictionary<int, (double x, double y)> pointByObject)
        {
            // chain[0] stays in place and only entries 1 to the end may be reversed. This needs
            // three or more entries and known positions for both the head and the tail.
            if (chain == null || chain.Count < 3 || pointByObject == null) return;
            if (!pointByObject.TryGetValue(chain[1], out var head) || !pointByObject.TryGetValue(chain[chain.Count - 1], out var tail)) return;
            double D(( double x, double y) a) => (a.x - feed.x) * (a.x - feed.x) + (a.y - feed.y) * (a.y - feed.y);
            // Example: feed (0,0), chain [A, B, C, D], with B at (10,0) and D at (2,0). D's
            // squared distance is 4 and B's is 100, so the list becomes [A, D, C, B].
            if (D(tail) < D(head)) chain.Reverse(1, chain.Count - 1);
        }

        /// <summary>An anchor that can only take an incoming link ends the chain rather than starting it.</summary>
        public static void MaybeReverseChainForRouteTerminalContinuation(List<int> chain, int anchorId, bool anchorIn, bool anchorOut, bool otherSelected)
        {
            if (chain == null || chain.Count < 2 || anchorId <= 0) return;
            // The whole chain is reversed only when the anchor stands first and can take an
            // incoming link but not an outgoing one, so it ends up last.
            if (anchorIn && !anchorOut && chain[0] == anchorId) chain.Reverse();
        }

        /// <summary>Nearest-neighbour order from the anchor (or the point nearest the feed), then the direct port check.</summary>
        public static List<int> OptimizeChainOrderForDirectPorts((int objectId, double x, double y) anchor,
            List<(int objectId, double x, double y)> points, (double x, double y)? feed,
            IReadOnlyDictionary<int, IReadOnlyList<ChainPortSnapshot>> snapshots, bool requireControlLine, bool relaxDirection)
        {
            var pts = points ?? new List<(int objectId, double x, double y)>();
            if (pts.Count == 0) return new List<int>();
            // Start choice: a positive anchor id wins; otherwise the point nearest the feed;
            // otherwise the first point.
            var start = anchor.objectId > 0 ? anchor
                : feed.HasValue ? pts.OrderBy(p => (p.x - feed.Value.x) * (p.x - feed.Value.x) + (p.y - feed.Value.y) * (p.y - feed.Value.y)).First()
                : pts[0];
            // The start is passed along with all points, and OrderChainByNearestNeighbor drops the
            // start's own id from the rest.
            var order = OrderChainByNearestNeighbor((start.objectId, start.x, start.y), pts.Select(p => (p.objectId, p.x, p.y)));
            if (TryPlanDirectChainPorts(order, snapshots, requireControlLine, out _, relaxDirection)) return order;
            var reversed = new List<int>(order);
            reversed.Reverse();
            // The reversed order is tried only when there is no anchor, because reversing would
            // move the anchor off the head. If neither order plans, the forward order is returned
            // anyway.
            return anchor.objectId <= 0 && TryPlanDirectChainPorts(reversed, snapshots, requireControlLine, out _, relaxDirection) ? reversed : order;
        }

        // ---- Plan geometry ----

        public static (double X, double Y) ComputePointsCentroid(IReadOnlyList<(double X, double Y)> points)
        {
            // Empty input yields (NaN, NaN) rather than throwing.
            if (points == null || points.Count == 0) return (double.NaN, double.NaN);
            return (points.Average(p => p.X), points.Average(p => p.Y));
        }

        /// <summary>The point halfway along the route's plan length.</summary>
        public static (double X, double Y) ComputeRouteMidpoint(IReadOnlyList<RouteSegment2D> segments)
        {
            if (segments == null || segments.Count == 0) return (double.NaN, double.NaN);
            // Sums the lengths, then walks until the segment holding the half-length and
            // interpolates inside it. Example: lengths 4 and 6 give half 5; the first segment ends
            // at run 4, so t = (5-4)/6 on the second.
            double total = segments.Sum(Length);
            double half = total / 2, run = 0;
            foreach (var s in segments)
            {
                double len = Length(s);
                // len > 0 skips zero-length segments, so t never divides by zero.
                if (run + len >= half && len > 0)
                {
                    double t = (half - run) / len;
                    return (s.X1 + (s.X2 - s.X1) * t, s.Y1 + (s.Y2 - s.Y1) * t);
                }
                run += len;
            }
            // Reached when the total length is zero: falls back to the start of the first segment.
            return (segments[0].X1, segments[0].Y1);
        }

        private static double Length(RouteSegment2D s) => Math.Sqrt((s.X2 - s.X1) * (s.X2 - s.X1) + (s.Y2 - s.Y1) * (s.Y2 - s.Y1));

        /// <summary>The point of the route nearest the reference, kept at least minEndDistance from the segment ends where it can be.</summary>
        public static SplicePointCandidate? ChooseBestSplicePoint(double x, double y, IReadOnlyList<RouteSegment2D> segments, double minEndDistance)
        {
            if (segments == null || segments.Count == 0 || double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y)) return null;
            SplicePointCandidate? best = null;
            foreach (var s in segments)
            {
                double len = Length(s);
                // Degenerate segments are skipped; if every segment is degenerate, the result is
                // null.
                if (len < 1e-9) continue;
                // t is the projection of the reference point onto the segment line, with 0 at the
                // first end and 1 at the second.
                double t = ((x - s.X1) * (s.X2 - s.X1) + (y - s.Y1) * (s.Y2 - s.Y1)) / (len * len);
                // margin is minEndDistance as a fraction of the segment. A segment no longer than
                // twice minEndDistance pins t to 0.5, its midpoint. Example: with minEndDistance
                // 150, length 1000 clamps t to [0.15, 0.85], while length 250 gives the midpoint.
                double margin = len > 2 * minEndDistance ? minEndDistance / len : 0.5;
                t = Math.Max(Math.Min(t, 1 - margin), margin);
                double px = s.X1 + (s.X2 - s.X1) * t, py = s.Y1 + (s.Y2 - s.Y1) * t;
                double d = Math.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
                // The strict comparison keeps the earlier segment on a tie.
                if (best == null || d < best.Value.Distance) best = new SplicePointCandidate(px, py, s.SegmentIndex, d);
            }
            return best;
        }

        /// <summary>Indices of the points that lie on the main row (within tolerance of the line through the two farthest points), in order along it.</summary>
        public static List<int> GetOrderedRowLightIndices(IReadOnlyList<(double X, double Y)> points, double tolerance)
        {
            var result = new List<int>();
            if (points == null || points.Count == 0) return result;
            if (points.Count == 1) { result.Add(0); return result; }
            var dir = ComputeRowDirectionUnitVector(points);
            var origin = points[0];
            // along is the position on the row axis and across is the signed offset from that
            // axis, both measured from points[0].
            var projected = Enumerable.Range(0, points.Count)
                .Select(i => (i, along: (points[i].X - origin.X) * dir.X + (points[i].Y - origin.Y) * dir.Y,
                    across: -(points[i].X - origin.X) * dir.Y + (points[i].Y - origin.Y) * dir.X))
                .ToList();
            // The median across offset, the upper one for even counts, gives the row's centre
            // line, so a few off-row points cannot drag it.
            double mid = projected.Select(p => p.across).OrderBy(v => v).ElementAt(projected.Count / 2);
            // Points within tolerance of that line come back as indices sorted along the row; the
            // others are left out.
            return projected.Where(p => Math.Abs(p.across - mid) <= tolerance).OrderBy(p => p.along).Select(p => p.i).ToList();
        }

        /// <summary>Chain indices before and after the row (those the row order leaves out).</summary>
        public static (List<int>, List<int>) GetOffRowChainIndices(int count, List<int> rowOrder)
        {
            var row = new HashSet<int>(rowOrder ?? new List<int>());
            // first is the smallest row index. With no row, first equals count, so every index
            // goes to pre.
            int first = rowOrder != null && rowOrder.Count > 0 ? rowOrder.Min() : count;
            // Example: count 6 and row {2, 3, 4} give pre [0, 1] and post [5]. Non-row indices
            // above first go to post even when they fall between row indices.
            var pre = Enumerable.Range(0, count).Where(i => !row.Contains(i) && i < first).ToList();
            var post = Enumerable.Range(0, count).Where(i => !row.Contains(i) && i >= first).ToList();
            return (pre, post);
        }

        /// <summary>The direction of the two farthest points (x axis for fewer than two).</summary>
        public static (double X, double Y) ComputeRowDirectionUnitVector(IReadOnlyList<(double X, double Y)> points)
        {
            if (points == null || points.Count < 2) return (1, 0);
            // O(n²) search for the farthest pair by squared distance. The direction runs from the
            // earlier point of that pair to the later one.
            double best = -1; (double X, double Y) a = points[0], b = points[0];
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                {
                    double d = (points[i].X - points[j].X) * (points[i].X - points[j].X) + (points[i].Y - points[j].Y) * (points[i].Y - points[j].Y);
                    if (d > best) { best = d; a = points[i]; b = points[j]; }
                }
            double len = Math.Sqrt(best);
            // If all points coincide, the result is the x axis.
            return len < 1e-9 ? (1, 0) : ((b.X - a.X) / len, (b.Y - a.Y) / len);
        }

        /// <summary>
        /// With both neighbours the trunk runs from upstream to downstream; with one, it runs
        /// through the junction. With neither, the vector has zero length and the x axis is
        /// returned.
        /// </summary>
        public static (double X, double Y) ComputeTrunkDirectionUnitVector(double jx, double jy, bool hasUp, double ux, double uy, bool hasDown, double dx, double dy)
        {
            double vx = 0, vy = 0;
            if (hasUp && hasDown) { vx = dx - ux; vy = dy - uy; }
            else if (hasUp) { vx = jx - ux; vy = jy - uy; }
            else if (hasDown) { vx = dx - jx; vy = dy - jy; }
            double len = Math.Sqrt(vx * vx + vy * vy);
            return len < 1e-9 ? (1, 0) : (vx / len, vy / len);
        }

        /// <summary>+1 or -1: the side of the trunk (its left normal) on which the branch lies.</summary>
        public static double ResolveBranchJunctionSpliceSideSign(double jx, double jy, double dx, double dy, double bx, double by)
        {
            // z of the cross product of the trunk direction with the junction-to-branch vector;
            // positive means the branch is on the left. A branch exactly on the trunk line gets
            // +1.
            double cross = dx * (by - jy) - dy * (bx - jx);
            return cross < 0 ? -1 : 1;
        }

        /// <summary>
        /// The same test, with the point standing in for the junction and the target for the
        /// branch.
        /// </summary>
        public static double ResolveRowEdgeSideSign(double px, double py, double dx, double dy, double tx, double ty) =>
            ResolveBranchJunctionSpliceSideSign(px, py, dx, dy, tx, ty);

        /// <summary>
        /// Without an end splice the last row device needs no slot. Example: 4 devices give 3
        /// slots, or 4 with createEndSplice; the count is never negative.
        /// </summary>
        public static int ResolveSpliceChainSlotCount(int rowCount, bool createEndSplice) =>
            Math.Max(0, createEndSplice ? rowCount : rowCount - 1);

        /// <summary>Half the extent of a box across the direction (dx, dy).</summary>
        public static double ComputePerpendicularHalfExtent(double minX, double minY, double minZ, double maxX, double maxY, double maxZ, double dx, double dy)
        {
            // Projects the box's X and Y extents onto the normal (-dy, dx); for direction (1,0)
            // this is half the Y extent.
            double nx = -dy, ny = dx;
            return 0.5 * (Math.Abs(nx) * (maxX - minX) + Math.Abs(ny) * (maxY - minY));
        }

        /// <summary>A splice point beside the object: along the direction by spliceAlongMm, across it (on the side) past its half extent plus a margin.</summary>
        public static (double X, double Y) ChooseSplicePlacementAtRowEdge(double px, double py, double dx, double dy, double sideSign,
            double cx, double cy, double halfExtent, double spliceAlongMm = 150d, double spliceMarginMm = 80d)
        {
            // The left normal is flipped by sideSign, so -1 puts the splice on the right. Example:
            // direction (1,0), sideSign 1, centre (0,0) and halfExtent 100 give (150, 180).
            double nx = -dy * sideSign, ny = dx * sideSign;
            // A negative half extent counts as 0, so the offset is never less than the margin.
            double off = Math.Max(0, halfExtent) + spliceMarginMm;
            return (cx + dx * spliceAlongMm + nx * off, cy + dy * spliceAlongMm + ny * off);
        }

        /// <summary>Preview segments of a splice chain: each device to its slot, and the slots one to the next (and the last to the hub point).</summary>
        public static List<(double, double, double, double)> BuildSpliceChainPreviewSegments(IReadOnlyList<(double X, double Y)> slots,
            IReadOnlyList<(double X, double Y)> devices, (double X, double Y)? hub)
        {
            var result = new List<(double, double, double, double)>();
            if (slots == null) return result;
            // Devices beyond the slot count get no segment; when there are fewer devices than
            // slots, the extra slots are still chained.
            for (int i = 0; i < slots.Count; i++)
            {
                if (devices != null && i < devices.Count)
                    result.Add((devices[i].X, devices[i].Y, slots[i].X, slots[i].Y));
                if (i + 1 < slots.Count)
                    result.Add((slots[i].X, slots[i].Y, slots[i + 1].X, slots[i + 1].Y));
            }
            if (hub.HasValue && slots.Count > 0)
                result.Add((slots[slots.Count - 1].X, slots[slots.Count - 1].Y, hub.Value.X, hub.Value.Y));
            return result;
        }

        // ---- Branches, hubs, manual splices ----

        /// <summary>
        /// Hops of a chain that holds splitters: the hubs one to the next from the one nearest the
        /// cabinet (or the start object), then every other device from its nearest hub. Pairs already
        /// joined by a route are left out.
        /// </summary>
        public static bool TryBuildSplitterHubHops(IReadOnlyList<(int Id, double X, double Y, string Category)> points, (double X, double Y)? cabinet,
            int minDevices, bool reverse, ref List<(int Src, int Tgt)> hops, ref int nearestHubId, int startObjectId, List<(int, int)> occupied)
        {
            if (points == null) return false;
            // Category is compared with "splitter" in any case; every other point counts as a
            // device.
            var hubs = points.Where(p => string.Equals(p.Category, "splitter", StringComparison.OrdinalIgnoreCase)).ToList();
            var devices = points.Where(p => !string.Equals(p.Category, "splitter", StringComparison.OrdinalIgnoreCase)).ToList();
            // Returns false without touching hops or nearestHubId when there is no hub or there
            // are too few devices.
            if (hubs.Count == 0 || devices.Count < minDevices) return false;
            // Reference point: the cabinet if given, else the start object's position, else the
            // first hub.
            var refPt = cabinet ?? points.Where(p => p.Id == startObjectId).Select(p => ((double X, double Y)?)(p.X, p.Y)).FirstOrDefault() ?? (hubs[0].X, hubs[0].Y);
            var first = hubs.OrderBy(h => (h.X - refPt.X) * (h.X - refPt.X) + (h.Y - refPt.Y) * (h.Y - refPt.Y)).First();
            nearestHubId = first.Id;
            var order = OrderChainByNearestNeighbor((first.Id, first.X, first.Y), hubs.Select(h => (h.Id, h.X, h.Y)));
            // Existing routes are stored in both directions, so a hop is skipped whichever way the
            // existing route runs.
            var taken = new HashSet<(int, int)>((occupied ?? new List<(int, int)>()).SelectMany(o => new[] { o, (o.Item2, o.Item1) }));
            var result = new List<(int Src, int Tgt)>();
            for (int i = 0; i + 1 < order.Count; i++)
                if (!taken.Contains((order[i], order[i + 1]))) result.Add((order[i], order[i + 1]));
            foreach (var d in devices)
            {
                // Each device links to its nearest hub, with ties going to the earlier hub.
                // reverse makes the device the source of the hop.
                var hub = hubs.OrderBy(h => (h.X - d.X) * (h.X - d.X) + (h.Y - d.Y) * (h.Y - d.Y)).First();
                var hop = reverse ? (d.Id, hub.Id) : (hub.Id, d.Id);
                if (!taken.Contains(hop)) result.Add(hop);
            }
            hops = result;
            return true;
        }

        /// <summary>
        /// Splits each hop whose polyline passes within tolerance of a manual splice point into two hops
        /// through a virtual node (negative ids, one per splice point).
        /// </summary>
        public static List<(int Src, int Tgt)> SplitHopsAtManualSplices(List<(int Src, int Tgt)> hops, (double X, double Y)[][] geoms,
            IReadOnlyList<(double X, double Y)> splices, ref List<(int Id, double X, double Y)> virtualNodes, double tolerance)
        {
            // Virtual nodes persist across hops and calls: a splice already listed at the same
            // coordinates, within 1e-6, reuses its id.
            virtualNodes ??= new List<(int Id, double X, double Y)>();
            var result = new List<(int Src, int Tgt)>();
            if (hops == null) return result;
            for (int h = 0; h < hops.Count; h++)
            {
                // geoms is matched to hops by index; a hop with no geometry, or fewer than two
                // points, is kept whole.
                var geom = geoms != null && h < geoms.Length ? geoms[h] : null;
                int splitIndex = -1;
                // The first splice in splice order that lies within tolerance of any geometry
                // segment splits the hop, so a hop is split at most once.
                for (int k = 0; splices != null && k < splices.Count && geom != null && geom.Length >= 2; k++)
                {
                    for (int i = 0; i + 1 < geom.Length; i++)
                        if (DistanceToSegment(splices[k].X, splices[k].Y, geom[i].X, geom[i].Y, geom[i + 1].X, geom[i + 1].Y) <= tolerance)
                        {
                            splitIndex = k;
                            break;
                        }
                    if (splitIndex >= 0) break;
                }
                if (splitIndex < 0)
                {
                    result.Add(hops[h]);
                    continue;
                }
                var sp = splices[splitIndex];
                var node = virtualNodes.FirstOrDefault(v => Math.Abs(v.X - sp.X) < 1e-6 && Math.Abs(v.Y - sp.Y) < 1e-6);
                // A default tuple has Id 0, meaning no node was found. New ids count down from -1
                // with the list size, so a first and second splice get -1 and -2.
                if (node.Id == 0)
                {
                    node = (-(virtualNodes.Count + 1), sp.X, sp.Y);
                    virtualNodes.Add(node);
                }
                result.Add((hops[h].Src, node.Id));
                result.Add((node.Id, hops[h].Tgt));
            }
            return result;
        }

        private static double DistanceToSegment(double x, double y, double ax, double ay, double bx, double by)
        {
            double vx = bx - ax, vy = by - ay, l2 = vx * vx + vy * vy;
            // The projection is clamped to the segment's ends, and a zero-length segment measures
            // to its start point.
            double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * vx + (y - ay) * vy) / l2));
            double px = ax + vx * t - x, py = ay + vy * t - y;
            return Math.Sqrt(px * px + py * py);
        }

        /// <summary>
        /// A branch from a selected route: the selected devices other than the route's ends, headed by
        /// the one nearest the reference point and ordered from it.
        /// </summary>
        public static bool TryPlanRouteBranchFromSelection(int routeId, int routeSourceId, int routeTargetId,
            List<(int id, double x, double y)> points, IReadOnlyDictionary<int, IReadOnlyList<ChainPortSnapshot>> snapshots,
            bool requireControlLine, double refX, double refY, out RouteBranchFromSelectionPlan plan)
        {
            plan = null;
            // The route's own end objects are removed; only the remaining selected devices form
            // the branch.
            var branch = (points ?? new List<(int id, double x, double y)>()).Where(p => p.id != routeSourceId && p.id != routeTargetId).ToList();
            if (routeId <= 0 || branch.Count == 0) return false;
            var head = branch.OrderBy(p => (p.x - refX) * (p.x - refX) + (p.y - refY) * (p.y - refY)).First();
            var order = OrderChainByNearestNeighbor((head.id, head.x, head.y), branch.Select(p => (p.id, p.x, p.y)));
            // The head needs a free incoming port, first by direction and then in either
            // direction. No used set is passed, because nothing has been planned yet.
            if (PickPort(snapshots, head.id, true, requireControlLine, false, null) < 0
                && PickPort(snapshots, head.id, true, requireControlLine, true, null) < 0)
                return false;
            // The splice reference is the head's own position, not refX and refY.
            plan = new RouteBranchFromSelectionPlan
            {
                RouteId = routeId,
                RouteSourceObjectId = routeSourceId,
                RouteTargetObjectId = routeTargetId,
                BranchHeadObjectId = head.id,
                BranchObjectIds = order,
                SpliceReferenceX = head.x,
                SpliceReferenceY = head.y
            };
            return true;
        }

        /// <summary>
        /// A chain object whose ports are all taken by existing routes becomes the junction of a branch:
        /// its incoming route's other end is upstream, its outgoing route's other end downstream, both
        /// routes are replaced through a splice, and the rest of the chain hangs from it.
        /// </summary>
        public static bool TryResolveBranchFromOccupiedJunction(List<int> chain, IReadOnlyDictionary<int, IReadOnlyList<ChainPortSnapshot>> snapshots,
            IReadOnlyDictionary<int, IReadOnlyList<ExternalDaliRouteLink>> links, bool requireControlLine, out BranchFromOccupiedJunctionPlan plan)
        {
            plan = null;
            // At least three entries are needed so that two remain once the junction is removed.
            if (chain == null || chain.Count < 3 || links == null) return false;
            foreach (var id in chain)
            {
                if (!links.TryGetValue(id, out var objectLinks) || objectLinks == null || objectLinks.Count == 0) continue;
                // The junction is the first object in chain order that has existing links and no
                // free outgoing port.
                if (PickPort(snapshots, id, false, requireControlLine, false, null) >= 0) continue;
                // FirstOrDefault on these structs yields a default link with RouteId 0 when
                // nothing matches, and the RouteId checks treat that as absent.
                var incoming = objectLinks.FirstOrDefault(l => !l.IsSource);
                if (incoming.RouteId <= 0) continue;
                var outgoing = objectLinks.FirstOrDefault(l => l.IsSource);
                var branch = chain.Where(c => c != id).ToList();
                // Returns false at once rather than trying later chain objects; with three or more
                // entries this happens only when the junction id appears more than once.
                if (branch.Count < 2) return false;
                plan = new BranchFromOccupiedJunctionPlan
                {
                    JunctionObjectId = id,
                    JunctionPortIndex = incoming.PortIndex,
                    JunctionInPortIndex = incoming.PortIndex,
                    JunctionOutPortIndex = outgoing.RouteId > 0 ? outgoing.PortIndex : -1,
                    UpstreamObjectId = incoming.OtherObjectId,
                    UpstreamPortIndex = incoming.OtherPortIndex,
                    DownstreamObjectId = outgoing.RouteId > 0 ? outgoing.OtherObjectId : 0,
                    DownstreamPortIndex = outgoing.RouteId > 0 ? outgoing.OtherPortIndex : -1,
                    RouteIdsToReplace = objectLinks.Select(l => l.RouteId).Where(r => r > 0).Distinct().ToList(),
                    BranchObjectIds = branch
                };
                return true;
            }
            return false;
        }
    }
}
