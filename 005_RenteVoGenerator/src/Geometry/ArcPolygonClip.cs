/*
 * Computes the overlap of two closed outlines made of line and arc segments, stored as JSON
 * geometry, and returns closed loops of trimmed source pieces. IntersectClosed first returns the
 * inner outline whole when one contains the other. Otherwise it records per-segment hit points
 * from pairwise intersections, splits each segment at its hits, keeps pieces whose interior lies
 * in the clipper's overlap, and links the kept pieces into rings with WalkRings. When crossings
 * are missing or the found area falls well short of the overlap area, it adds hits taken from
 * overlap vertices and runs a walk along the overlap boundary. These results are merged per
 * overlap part and kept only when they add area. The hit arrays are shared and grow between
 * passes, so each later walk sees every earlier hit.
 */
using RenteVo.Generator.Features;
using RenteVo.Generator.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RenteVo.Generator.Geometry
{
    /// <summary>
    /// Two closed polygons whose boundaries cross, made of straight lines AND arcs.
    ///
    /// For line-only shapes the existing <see cref="PolygonOperations"/> clipper is exact.
    /// Once arcs are in play the boundary is curved, so we work on the *linked* baseline
    /// chain directly: split every segment at every intersection point (line/line,
    /// line/arc, arc/arc), then keep the pieces that lie inside the other polygon.
    ///
    /// Result: closed loops made of the original chain pieces, so arcs survive as arcs.
    /// </summary>
    public static class ArcPolygonClip
    {
        /// <summary>
        /// Tolerance for point-on-segment checks, the nesting test, the polygon boundary test in
        /// PointInsideOther, and the sagitta below which an arc is intersected as its chord.
        /// </summary>
        private const double HitTolMm = 2.0;
        /// <summary>
        /// Endpoints within 0.2 mm become one node in WalkRings. This is far tighter than
        /// WalkSnapMm, so exact joins are found first and the 8 mm snap only acts as a fallback.
        /// </summary>
        private const double NodeTolMm = 0.2;
        /// <summary>
        /// Junction tolerance for linking split pieces into a ring. Must be WIDE enough
        /// to bridge the gap between an accepted intersection point and the nearest
        /// snapped vertex of a curve in the other wall.
        /// </summary>
        private const double WalkSnapMm = 8.0;
        /// <summary>
        /// Pieces, runs and repeated outline points shorter than 0.05 mm are dropped, and ray hits
        /// must lie within this distance of the crossed segment.
        /// </summary>
        private const double MinLenMm = 0.05;
        /// <summary>
        /// Snap tolerance for points taken from the clipper's overlap boundary and for
        /// matching pieces against source segments.
        /// </summary>
        private const double OverlapSnapMm = 8.0;

        /// <summary>
        /// Returns an empty list when any argument is null or either chain is empty after dropping
        /// nulls. The point rings come from the caller and compete with rings sampled from the
        /// segments.
        /// </summary>
        public static List<List<BaselineSegment>> IntersectClosed(
            IReadOnlyList<BaselineSegment> subject, IReadOnlyList<BaselineSegment> clip,
            List<(double X, double Y)> subjectPoly, List<(double X, double Y)> clipPoly)
        {
            var result = new List<List<BaselineSegment>>();
            if (subject == null || clip == null || subjectPoly == null || clipPoly == null) return result;

            // From here on only these filtered lists are used, because hitsA and hitsB are indexed
            // by their positions.
            var a = subject.Where(s => s != null).ToList();
            var b = clip.Where(s => s != null).ToList();
            // One empty chain means there is nothing to overlap, so the result stays empty.
            if (a.Count == 0 || b.Count == 0) return result;

            // Ring footprint for polygon tests: PolygonOperations area uses |…| so CW is fine.
            var oulA = OutlineFromSegments(a, ClipperSamples(a));
            var oulB = OutlineFromSegments(b, ClipperSamples(b));
            // Whichever closed ring has more points is used for every polygon test. If neither
            // side yields a ring the method gives up.
            var aClosed = PreferDenseClosed(subjectPoly, oulA);
            var bClosed = PreferDenseClosed(clipPoly, oulB);
            if (aClosed == null || bClosed == null) return result;

            // One whole polygon inside the other → the smaller wall inside the bigger one.
            bool aInB = NestedInside(bClosed, aClosed);
            bool bInA = NestedInside(aClosed, bClosed);
            // When both tests pass, as with identical outlines, the subject is returned because it
            // is checked first. The returned list is a filtered copy that holds the caller's
            // segment objects.
            if (aInB) { result.Add(a); return result; }
            if (bInA) { result.Add(b); return result; }

            // One hit list per source segment.
            var hitsA = new List<(double, double)>[a.Count];
            // Each list collects the points at which its segment will later be split.
            var hitsB = new List<(double, double)>[b.Count];
            for (int i = 0; i < a.Count; i++) hitsA[i] = new List<(double, double)>();
            for (int j = 0; j < b.Count; j++) hitsB[j] = new List<(double, double)>();
            int intersections = 0;
            // Every A segment is tested against every B segment. Intersect reports points on
            // infinite lines and full circles, so requiring a snap onto both segments discards
            // points beyond either one's extent. Both lists store the point snapped onto A, so the
            // split ends of the A piece and the B piece share one coordinate and fall into one
            // node in WalkRings.
            for (int i = 0; i < a.Count; i++)
                for (int j = 0; j < b.Count; j++)
                    foreach (var p in Intersect(a[i], b[j]))
                    {
                        (double, double) onA, onB;
                        if (TrySnapOntoSegment(p, a[i], out onA) &&
                            TrySnapOntoSegment(p, b[j], out onB))
                        {
                            hitsA[i].Add(onA);
                            hitsB[j].Add(onA);
                            intersections++;
                        }
                    }

            // The clipper's overlap of the two point rings is both the inside test for split
            // pieces and the guide for the fallbacks below.
            var overlapParts = PolygonOperations.IntersectPolygonWithPolygon(aClosed, bClosed);
            // One split + keep + walk pass over the current hit lists.
            List<List<BaselineSegment>> WalkOnce()
            {
                // WalkOnce reads hitsA and hitsB when it is called, so a call made after hits were
                // added splits differently. The kept list collects pieces from both chains.
                var kept = new List<BaselineSegment>();
                var allSplitPasses = new List<BaselineSegment>();
                for (int i = 0; i < a.Count; i++)
                    foreach (var piece in Split(a[i], hitsA[i]))
                    {
                        // Every split piece is a boundary candidate, even if
                        // KeepInsideParts rejects it.
                        if (piece != null) allSplitPasses.Add(piece);
                        // A pieces are tested against B's ring and segments, and B pieces against
                        // A's, though PointInOverlap uses those only when the clipper returned no
                        // parts.
                        KeepInsideParts(piece, overlapParts, bClosed, b, kept);
                    }
                for (int j = 0; j < b.Count; j++)
                    foreach (var piece in Split(b[j], hitsB[j]))
                    {
                        if (piece != null) allSplitPasses.Add(piece);
                        KeepInsideParts(piece, overlapParts, aClosed, a, kept);
                    }

                if (kept.Count == 0) return new List<List<BaselineSegment>>();
                // WalkRings may reverse or snap entries of kept in place. Only the ring list and
                // the two counters read below are used here.
                var rings = WalkRings(kept, out int leftover, out int broken, out _, out _,
                    out _, out _, out int deadEnd, out int branch);
                // When the walk leaves edges over or breaks, add the split pieces whose
                // both ends touch a kept node and whose body stays in the overlap, then
                // walk again and keep the better result.
                if (leftover > 0 || broken > 0 || rings.Count == 0)
                {
                    // Candidates start as a copy of kept plus any split pieces whose ends meet
                    // kept ends. Passing null for the other polygon leaves the overlap parts to
                    // decide.
                    var candidates = AddBoundaryCandidates(kept, allSplitPasses,
                        overlapParts, null, null);
                    // A second walk only runs when at least one candidate was added.
                    if (candidates.Count > kept.Count)
                    {
                        var better = WalkRings(candidates, out int leftover2, out _, out _, out _,
                            out _, out _, out _, out _);
                        // The new walk wins with more rings, or with the same ring count and fewer
                        // edges left over.
                        if (better.Count > rings.Count ||
                            (better.Count == rings.Count && leftover2 < leftover))
                            rings = better;
                    }
                }
                return rings;
            }

            // Counts hits added from overlap vertices. A nonzero value also keeps the area check
            // below from adding the same hits a second time.
            int sourceHitsBeforeFallback = 0;
            // Clipper-guided hits only when NO intersections were found –
            // disjoint / degenerate polygons.
            if (intersections == 0)
            {
                // With no crossings at all, overlap vertices that snap to both chains become split
                // points. If none snap, no loop can be built and the empty result is returned.
                sourceHitsBeforeFallback = AddHitsFromOverlap(overlapParts, a, b, hitsA, hitsB);
                if (sourceHitsBeforeFallback == 0) return result;
            }
            var rings2 = WalkOnce();

            // Area check: if the clipper's overlap footprint is much larger than what
            // we found, add overlap-guided hits, walk again and keep the per-part merge
            // when it grows the total area.
            double overlapArea = PartsArea(overlapParts);
            // Both areas are absolute, so winding direction does not matter. Ring area is measured
            // on an outline sampled 8 times per segment.
            double originalArea = RingsArea(rings2);
            // Example: overlap 10,000 mm² and found rings 4,000 mm². 4,000 is below 5,000, so
            // overlap hits are added on top of the existing crossing hits and everything is walked
            // again.
            if (sourceHitsBeforeFallback == 0 && overlapArea > 1.0 && originalArea < overlapArea * 0.5)
            {
                sourceHitsBeforeFallback = AddHitsFromOverlap(overlapParts, a, b, hitsA, hitsB);
                if (sourceHitsBeforeFallback > 0)
                {
                    var walked = WalkOnce();
                    // The fresh walk is merged per overlap part and replaces the first result only
                    // when the total area grows.
                    var merged = MergeByOverlapPart(rings2, walked, overlapParts);
                    if (RingsArea(merged) > originalArea)
                    {
                        rings2 = merged;
                        originalArea = RingsArea(rings2);
                    }
                }
            }

            // Lane-walk catches overlap sub-regions our intersection-walk didn't.
            // Merge by overlap part so each part keeps the LARGER of (ours, lane-walk's)
            // rings, and accept the merge only if it grows total area.
            if (overlapArea > 1.0 && originalArea < overlapArea * 0.85)
            {
                // Example: overlap 10,000 mm² and rings 8,000 mm². 8,000 is below the 8,500
                // threshold, so the lane walk runs. It also reads the hit lists to line up its run
                // ends with split points.
                var laneRings = WalkAlongOverlap(a, b, overlapParts, hitsA, hitsB);
                var merged = MergeByOverlapPart(rings2, laneRings, overlapParts);
                if (RingsArea(merged) > originalArea)
                    rings2 = merged;
            }
            result.AddRange(rings2);
            return result;
        }

        /// <summary>
        /// Samples per segment for the outline: one per 200 mm of the longest segment,
        /// clamped to 24..96.
        /// </summary>
        private static int ClipperSamples(IReadOnlyList<BaselineSegment> segs)
        {
            // Example: a longest segment of 6,000 mm gives 30 samples. 1,000 mm gives 5, which is
            // raised to 24, and 30,000 mm gives 150, which is capped at 96. The Max with 1 keeps
            // an all-null or empty list at the 24 floor.
            double longest = 0.0;
            if (segs != null)
                for (int i = 0; i < segs.Count; i++)
                    if (segs[i] != null && segs[i].Length > longest) longest = segs[i].Length;
            int n = (int)Math.Ceiling(Math.Max(longest, 1.0) / 200.0);
            if (n < 24) n = 24;
            if (n > 96) n = 96;
            return n;
        }

        /// <summary>
        /// Closes both rings and prefers the denser (more points) one.
        /// </summary>
        private static List<(double X, double Y)> PreferDenseClosed(
            List<(double X, double Y)> given, List<(double X, double Y)> tess)
        {
            // Both rings are closed on copies. A null from one side falls back to the other, and
            // with both null the caller gets null and returns an empty result. Equal point counts
            // keep the caller's ring.
            var g = PolygonOperations.EnsureClosedCopy(given, 1e-6, 3);
            var t = PolygonOperations.EnsureClosedCopy(tess, 1e-6, 3);
            if (g == null) return t;
            if (t == null) return g;
            return g.Count >= t.Count ? g : t;
        }

        /// <summary>
        /// Samples the segments into a closed point ring, so arcs keep their bulge
        /// instead of collapsing to the straight line between their endpoints.
        /// </summary>
        public static List<(double X, double Y)> OutlineFromSegments(
            IReadOnlyList<BaselineSegment> segs, int samplesPerSeg = 24)
        {
            // Each segment yields samplesPerSeg + 1 points, and a start point within 0.05 mm of
            // the previous end is dropped. Example: four joined segments at 24 samples give 25 +
            // 24 + 24 + 24 = 97 points, with no closing point added when the last already meets
            // the first. Segments that don't join are bridged by a straight step.
            var outPts = new List<(double X, double Y)>();
            if (segs == null) return outPts;
            foreach (var s in segs)
            {
                var pts = Sample(s, samplesPerSeg);
                if (pts.Count == 0) continue;
                if (outPts.Count > 0 && Dist(outPts[outPts.Count - 1], pts[0]) < MinLenMm)
                    pts.RemoveAt(0);
                outPts.AddRange(pts);
            }
            if (outPts.Count >= 2 && Dist(outPts[0], outPts[outPts.Count - 1]) > MinLenMm)
                outPts.Add(outPts[0]);
            return outPts;
        }

        /// <summary>
        /// When exactly one of the two segments is an arc, projects the intersection
        /// point radially onto that arc's circle. Otherwise the point is returned as is.
        /// </summary>
        private static (double X, double Y) NormalizeHit(
            (double X, double Y) point,
            BaselineSegment a,
            BaselineSegment b)
        {
            // This is used only for overlap-guided hits. Points found against a full circle can
            // sit slightly off the radius, and projecting them onto it keeps Param and the on-arc
            // checks consistent. With two arcs there is no single circle to project onto, so the
            // point stays as it is. Any failure also returns it unchanged.
            try
            {
                if (IsArc(a) && IsArc(b))
                    return point;

                var arcSegment = IsArc(a)
                    ? a
                    : (IsArc(b) ? b : null);
                if (arcSegment == null)
                    return point;

                var arc = JsonSerializer.Deserialize<ArcSegment>(arcSegment.Geometry);
                if (arc == null || arc.Radius < 1e-6)
                    return point;

                var vx = point.X - arc.Center.X;
                var vy = point.Y - arc.Center.Y;
                var distance = Math.Sqrt(vx * vx + vy * vy);
                if (distance < 1e-9)
                    return point;

                // Example: centre (0,0), radius 100 and point (60,81). The point lies about 100.6
                // from the centre, so it is scaled by 100/100.6 to about (59.64, 80.52).
                return (
                    arc.Center.X + vx * arc.Radius / distance,
                    arc.Center.Y + vy * arc.Radius / distance
                );
            }
            catch
            {
                return point;
            }
        }

        /// <summary>
        /// Returns no pieces when the source ends can't be read. Otherwise each hit gets a
        /// parameter along the source, clamped to 0..1, and the hits are sorted together with the
        /// two ends. Example: a line with hits at t = 0.3 and 0.7 yields three pieces. The hit
        /// coordinates, not re-evaluated points, become the piece ends, so pieces from both chains
        /// meet exactly.
        /// </summary>
        private static List<BaselineSegment> Split(BaselineSegment src, List<(double X, double Y)> hits)
        {
            var result = new List<BaselineSegment>();
            if (!TryEnds(src, out var sx, out var sy, out var ex, out var ey)) return result;

            var at = new List<(double T, double X, double Y)> { (0.0, sx, sy), (1.0, ex, ey) };
            if (hits != null)
                foreach (var h in hits)
                {
                    var t = Param(src, h.X, h.Y);
                    // A hit whose parameter is NaN or infinite cannot be ordered along the source,
                    // so it is skipped.
                    if (double.IsNaN(t) || double.IsInfinity(t)) continue;
                    t = Math.Clamp(t, 0.0, 1.0);
                    at.Add((t, h.X, h.Y));
                }

            at.Sort((u, v) => u.T.CompareTo(v.T));
            var ordered = new List<(double T, double X, double Y)>();
            foreach (var t in at)
            {
                // Parameters within 1e-5 of the previous one are treated as the same split, and
                // the first of each cluster is kept. On a 10 m segment that is about 0.1 mm.
                if (ordered.Count > 0 && Math.Abs(t.T - ordered[ordered.Count - 1].T) < 1e-5) continue;
                ordered.Add(t);
            }

            for (int k = 0; k < ordered.Count - 1; k++)
            {
                var a = ordered[k];
                var b = ordered[k + 1];
                if (Dist((a.X, a.Y), (b.X, b.Y)) < MinLenMm) continue;
                // The midpoint in parameter is passed with the ends, and k is passed as the
                // piece's index.
                var mt = (a.T + b.T) / 2.0;
                var mid = AtParam(src, mt);
                var piece = PolygonContourProcessor.TrimSegment(src, (a.X, a.Y), (b.X, b.Y), k, mid);
                if (piece != null) result.Add(piece);
            }
            return result;
        }

        /// <summary>
        /// Only pieces with readable ends whose interior lies in the overlap reach TryAddKept,
        /// which drops duplicates.
        /// </summary>
        private static void KeepInsideParts(
            BaselineSegment piece,
            List<List<(double X, double Y)>> overlapParts,
            List<(double X, double Y)> otherPoly,
            IReadOnlyList<BaselineSegment> otherSegs,
            List<BaselineSegment> kept)
        {
            if (piece == null || !TryEnds(piece, out var sx, out var sy, out var ex, out var ey))
                return;
            if (!BodyStaysInOverlap(piece, overlapParts, otherPoly, otherSegs)) return;
            TryAddKept(kept, piece);
        }

        /// <summary>
        /// Keeps a split part only when every interior sample stays inside the shared overlap.
        /// </summary>
        private static bool BodyStaysInOverlap(
            BaselineSegment piece,
            List<List<(double X, double Y)>> overlapParts,
            List<(double X, double Y)> otherPoly,
            IReadOnlyList<BaselineSegment> otherSegs)
        {
            // Only the 11 interior points at t = 1/12 through 11/12 are tested. The ends are left
            // out because split ends lie on both boundaries.
            const int Samples = 12;
            if (piece == null) return false;
            for (int i = 1; i < Samples; i++)
            {
                var p = AtParam(piece, (double)i / Samples);
                if (!PointInOverlap(p, overlapParts, otherPoly, otherSegs))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// When the clipper returned parts, they alone decide, with an 8 mm boundary tolerance. A
        /// list holding only null parts therefore rejects every point. The other polygon and its
        /// segments are consulted only when there are no parts at all.
        /// </summary>
        private static bool PointInOverlap(
            (double X, double Y) p,
            List<List<(double X, double Y)>> overlapParts,
            List<(double X, double Y)> otherPoly,
            IReadOnlyList<BaselineSegment> otherSegs)
        {
            if (overlapParts != null && overlapParts.Count > 0)
            {
                foreach (var part in overlapParts)
                {
                    if (part == null) continue;
                    if (PolygonOperations.PointInPolygonOrOnBoundary(part, p.X, p.Y, OverlapSnapMm))
                        return true;
                }
                return false;
            }
            return PointInsideOther(p, otherPoly, otherSegs);
        }

        /// <summary>
        /// Null parts add nothing, and the absolute value makes part winding irrelevant.
        /// </summary>
        private static double PartsArea(List<List<(double X, double Y)>> parts)
        {
            double area = 0.0;
            if (parts == null) return 0.0;
            for (int i = 0; i < parts.Count; i++)
                if (parts[i] != null) area += Math.Abs(PolygonOperations.PolygonArea(parts[i]));
            return area;
        }

        /// <summary>
        /// Merge two ring sets by overlap part – keep, per part, whichever ring set has
        /// the larger area for that part. Rings that don't sit in any part share one
        /// bucket under the same rule.
        /// </summary>
        private static List<List<BaselineSegment>> MergeByOverlapPart(
            List<List<BaselineSegment>> current, List<List<BaselineSegment>> candidate,
            List<List<(double X, double Y)>> overlapParts)
        {
            // Each ring is bucketed by the overlap part that holds most of its samples, or by -1
            // when it fits none. Per bucket the larger total area wins, and a tie keeps the
            // current rings. Example: in part 0, current 3,000 and candidate 5,000 gives the
            // candidate; in part 1, current 2,000 and no candidate keeps the current.
            var byPart = new Dictionary<int, (List<List<BaselineSegment>> a, List<List<BaselineSegment>> c)>();
            void Accept(List<List<BaselineSegment>> rings, bool isCandidate)
            {
                if (rings == null) return;
                foreach (var ring in rings)
                {
                    int partIdx = OverlapPartOf(ring, overlapParts);
                    if (!byPart.TryGetValue(partIdx, out var b))
                        byPart[partIdx] = b = (new List<List<BaselineSegment>>(), new List<List<BaselineSegment>>());
                    if (isCandidate) b.c.Add(ring); else b.a.Add(ring);
                }
            }
            Accept(current, false);
            Accept(candidate, true);
            var out_ = new List<List<BaselineSegment>>();
            foreach (var v in byPart.Values)
            {
                // ca holds the candidate bucket's area and cc_ the current bucket's area.
                double ca = RingsArea(v.c);
                double cc_ = RingsArea(v.a);
                out_.AddRange(ca > cc_ ? v.c : v.a);
            }
            return out_;
        }

        /// <summary>
        /// Returns -1 without parts or when no sample lands in any part. Because a higher count is
        /// strictly required, a tie goes to the lower part index.
        /// </summary>
        private static int OverlapPartOf(List<BaselineSegment> ring, List<List<(double X, double Y)>> overlapParts)
        {
            if (overlapParts == null) return -1;
            // A coarse 8-samples-per-segment outline is enough for counting which part the ring
            // lies in.
            var ringPts = OutlineFromSegments(ring, 8);
            int best = -1, bestHits = 0;
            for (int i = 0; i < overlapParts.Count; i++)
            {
                if (overlapParts[i] == null) continue;
                // Count how many ring boundary samples lie inside this part – highest count wins.
                int hits = ringPts.Count(q => PolygonOperations.PointInPolygonOrOnBoundary(overlapParts[i], q.X, q.Y, 8.0));
                if (hits > bestHits) { bestHits = hits; best = i; }
            }
            return best;
        }

        private static double RingsArea(List<List<BaselineSegment>> rings)
        {
            double area = 0.0;
            if (rings == null) return 0.0;
            for (int i = 0; i < rings.Count; i++)
                area += Math.Abs(PolygonOperations.PolygonArea(OutlineFromSegments(rings[i], 8)));
            return area;
        }

        private static bool TrySnapOntoSegment(
            (double X, double Y) p, BaselineSegment s, out (double X, double Y) on)
        {
            // on starts as p, so a false return still leaves the input point. The fast path
            // returns p unmoved when it already lies within 2 mm of the segment.
            on = p;
            if (s == null) return false;
            // Fast path: the point already lies on the segment.
            if (PointOnSourceSegment(p, s, HitTolMm)) return true;
            try
            {
                if (IsArc(s))
                {
                    // An arc point is projected radially onto the circle. The projection is
                    // rejected when it moves the point too far, or when the projected point falls
                    // outside the sweep.
                    var a = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                    if (a == null || a.Radius < 1e-6) return false;
                    var vx = p.X - a.Center.X;
                    var vy = p.Y - a.Center.Y;
                    double dist = Math.Sqrt(vx * vx + vy * vy);
                    if (dist < 1e-9) return false;
                    on = (a.Center.X + vx * a.Radius / dist, a.Center.Y + vy * a.Radius / dist);
                    // The allowed move is the larger of 8 mm and radius × 1e-4. For a 100 m radius
                    // that gives 10 mm.
                    if (Dist(p, on) > Math.Max(OverlapSnapMm, a.Radius * 1e-4)) return false;
                    return PointOnSourceSegment(on, s, HitTolMm);
                }
                var seg = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
                if (seg == null) return false;
                double ax = seg.Start.X, ay = seg.Start.Y, bx = seg.End.X, by = seg.End.Y;
                double abx = bx - ax, aby = by - ay;
                double len2 = abx * abx + aby * aby;
                if (len2 < 1e-12) return false;
                // Clamping snaps points beyond the line onto its nearest end. Example: for the
                // line (0,0)-(1000,0) and p = (1005,3), the fast path fails at t = 1.005, then the
                // clamp gives (1000,0) at about 5.8 mm, which is accepted.
                double t = ((p.X - ax) * abx + (p.Y - ay) * aby) / len2;
                t = Math.Clamp(t, 0.0, 1.0);
                on = (ax + t * abx, ay + t * aby);
                return Dist(p, on) <= OverlapSnapMm;
            }
            catch { return false; }
        }

        private static bool TryNearestSnap(
            (double X, double Y) p, List<BaselineSegment> segs,
            out int idx, out (double X, double Y) on)
        {
            idx = -1; on = p;
            // Search starts at the 8 mm limit. With <=, a later segment at an equal distance
            // replaces an earlier one.
            double best = OverlapSnapMm; bool found = false;
            if (segs == null) return false;
            for (int i = 0; i < segs.Count; i++)
            {
                if (!TrySnapOntoSegment(p, segs[i], out var sp)) continue;
                double d = Dist(p, sp);
                if (d <= best) { best = d; idx = i; on = sp; found = true; }
            }
            return found;
        }

        private static int AddHitsFromOverlap(
            List<List<(double X, double Y)>> parts,
            List<BaselineSegment> a, List<BaselineSegment> b,
            List<(double X, double Y)>[] hitsA, List<(double X, double Y)>[] hitsB)
        {
            // Each vertex of each overlap part that snaps onto some A segment and some B segment
            // becomes one hit on both. Repeated vertices add repeated hits, which Split merges by
            // parameter. The return value is the number of hits added.
            int added = 0;
            if (parts == null) return 0;
            for (int pi = 0; pi < parts.Count; pi++)
            {
                var points = parts[pi];
                if (points == null) continue;
                for (int i = 0; i < points.Count; i++)
                {
                    var p = points[i];
                    if (!TryNearestSnap(p, a, out int ai, out var onA)
                        || !TryNearestSnap(p, b, out int bi, out _)) continue;

                    // Prefer a real intersection of the two nearest segments when it is
                    // closer to the overlap vertex than the snapped point on A.
                    var hit = onA;
                    // The candidates from Intersect lie on infinite lines or full circles, so one
                    // is used only if it lies nearer the vertex than the snapped point, which is
                    // itself within 8 mm.
                    double bestDist = Dist(p, onA);
                    foreach (var q in Intersect(a[ai], b[bi]))
                    {
                        double d = Dist(p, q);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            hit = NormalizeHit(q, a[ai], b[bi]);
                        }
                    }

                    hitsA[ai].Add(hit);
                    hitsB[bi].Add(hit);
                    added++;
                }
            }
            return added;
        }

        private static void TryAddKept(List<BaselineSegment> kept, BaselineSegment piece)
        {
            // Pieces with unreadable ends are ignored. A piece counts as a duplicate when its ends
            // match an existing piece's ends in either direction within 8 mm and the midpoints
            // also agree. Example: an arc and its chord share both ends, but their midpoints lie a
            // sagitta apart, so with a 50 mm sagitta both are kept.
            if (piece == null || !TryEnds(piece, out var sx, out var sy, out var ex, out var ey)) return;
            for (int k = 0; k < kept.Count; k++)
            {
                if (!TryEnds(kept[k], out var ox, out var oy, out var oex, out var oey)) continue;
                bool sameDir = Dist((sx, sy), (ox, oy)) <= OverlapSnapMm
                    && Dist((ex, ey), (oex, oey)) <= OverlapSnapMm;
                bool rev = Dist((sx, sy), (oex, oey)) <= OverlapSnapMm
                    && Dist((ex, ey), (ox, oy)) <= OverlapSnapMm;
                // Same piece can be reached via slightly different split endpoints
                // when two segments butt at a corner – keep one copy.
                if ((sameDir || rev) && SameBody(piece, kept[k])) return;
            }
            kept.Add(piece);
        }

        /// <summary>
        /// Only the midpoints in parameter are compared, so two pieces with matching ends and a
        /// matching middle count as one body.
        /// </summary>
        private static bool SameBody(BaselineSegment a, BaselineSegment b)
            => Dist(AtParam(a, 0.5), AtParam(b, 0.5)) <= OverlapSnapMm;

        /// <summary>
        /// True when the point lies inside or on the other polygon, on one of the other
        /// polygon's segments, or inside the closed chain of those segments (ray parity).
        /// </summary>
        private static bool PointInsideOther(
            (double X, double Y) p, List<(double X, double Y)> otherPoly,
            IReadOnlyList<BaselineSegment> otherSegs)
        {
            // Three tests run in order and the first true one wins: the point ring with 2 mm
            // boundary tolerance, lying on any other segment within 2 mm, and ray parity over the
            // segments.
            if (PolygonOperations.PointInPolygonOrOnBoundary(otherPoly, p.X, p.Y, HitTolMm)) return true;
            if (otherSegs == null || otherSegs.Count == 0) return false;
            for (int i = 0; i < otherSegs.Count; i++)
                if (otherSegs[i] != null && PointOnSourceSegment(p, otherSegs[i], 2.0)) return true;
            return PointInClosedSegments(p, otherSegs);
        }

        /// <summary>
        /// Even-odd rule: an odd crossing count means inside. Only counts matter, so the segments
        /// need not be ordered or oriented.
        /// </summary>
        private static bool PointInClosedSegments(
            (double X, double Y) p, IReadOnlyList<BaselineSegment> segs)
        {
            int hits = 0;
            for (int i = 0; i < segs.Count; i++)
                if (segs[i] != null) hits += CountPositiveXRayHits(p, segs[i]);
            return (hits & 1) == 1;
        }

        /// <summary>
        /// Counts the crossings of a +X ray from <paramref name="p"/> with one segment,
        /// using exact ray∩line and ray∩arc hits.
        /// </summary>
        private static int CountPositiveXRayHits((double X, double Y) p, BaselineSegment s)
        {
            // Small y-offset so the ray doesn't glance segment endpoints.
            double y = p.Y + 0.371;
            // The ray is 1e7 mm long, but LineLine and LineArc treat it as an infinite line, which
            // is why the hits are filtered by X below. A horizontal line segment is parallel to
            // the ray, so it never counts.
            var ray = new LineSegment
            {
                Start = new BaselinePoint2D { X = p.X, Y = y },
                End = new BaselinePoint2D { X = p.X + 1e7, Y = y }
            };
            List<(double X, double Y)> raw;
            try
            {
                if (IsArc(s))
                {
                    var a = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                    if (a == null) return 0;
                    raw = LineArc(ray, a);
                }
                else
                {
                    var l = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
                    if (l == null) return 0;
                    raw = LineLine(ray, l);
                }
            }
            catch { return 0; }
            int hits = 0;
            foreach (var h in raw)
            {
                // Only crossings strictly right of p count.
                if (h.X <= p.X + 1e-6) continue;
                // The raw hits lie on the segment's infinite line or full circle, so each must
                // also lie on the segment itself within 0.05 mm.
                if (PointOnSourceSegment(h, s, MinLenMm)) hits++;
            }
            return hits;
        }

        /// <summary>
        /// True only when <paramref name="p"/> lies on this segment: the point must sit
        /// on the circle within the arc's sweep (arc) or within tolerance of the chord
        /// (line). Used for ray hits and hit validation.
        /// </summary>
        private static bool PointOnSourceSegment(
            (double X, double Y) p, BaselineSegment segment, double toleranceMm)
        {
            // Deserialisation failures return false. For arcs, the radial tolerance grows with the
            // radius as max(tolerance, r × 1e-7). The angular test measures the angle from the
            // start in the arc's direction, normalised to 0..2π, and allows the tolerance
            // converted to radians past the sweep's end.
            if (segment == null) return false;
            try
            {
                if (IsArc(segment))
                {
                    var arc = JsonSerializer.Deserialize<ArcSegment>(segment.Geometry);
                    if (arc == null) return false;
                    if (arc.Radius < 1e-6) return false;
                    var vx = p.X - arc.Center.X;
                    var vy = p.Y - arc.Center.Y;
                    double dist = Math.Sqrt(vx * vx + vy * vy);
                    double radialTol = Math.Max(toleranceMm, arc.Radius * 1e-7);
                    if (Math.Abs(dist - arc.Radius) > radialTol) return false;
                    double a0 = Math.Atan2(arc.Start.Y - arc.Center.Y, arc.Start.X - arc.Center.X);
                    double ap = Math.Atan2(p.Y - arc.Center.Y, p.X - arc.Center.X);
                    // Direction compares case-insensitively against "clockwise"; any other value
                    // is handled as counterclockwise.
                    bool cw = string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                    double sweep = PolygonContourProcessor.ArcSweepRadians(arc);
                    double delta = cw ? Norm(a0 - ap) : Norm(ap - a0);
                    double ang = Math.Max(1e-8, toleranceMm / arc.Radius);
                    // Example: a counterclockwise arc of radius 1000 starting at angle 0 with a
                    // π/2 sweep, at 2 mm tolerance. A point at 1.5718 rad has delta 1.5718, which
                    // is within 1.5708 + 0.002, so it is accepted.
                    return delta <= sweep + ang;
                }
                var seg = JsonSerializer.Deserialize<LineSegment>(segment.Geometry);
                if (seg == null) return false;
                double dx = seg.End.X - seg.Start.X;
                double dy = seg.End.Y - seg.Start.Y;
                double len2 = dx * dx + dy * dy;
                // A zero-length line reduces to a distance test against its start point.
                if (len2 < 1e-12)
                    return Dist(p, (seg.Start.X, seg.Start.Y)) <= toleranceMm;
                double t = ((p.X - seg.Start.X) * dx + (p.Y - seg.Start.Y) * dy) / len2;
                // The parameter window is widened by the tolerance divided by the length, so
                // points just past either end still pass.
                double tEps = toleranceMm / Math.Sqrt(len2);
                if (t < -tEps || t > 1.0 + tEps) return false;
                t = Math.Clamp(t, 0.0, 1.0);
                var on = (seg.Start.X + t * dx, seg.Start.Y + t * dy);
                return Dist(p, on) <= toleranceMm;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Links an unordered bag of split pieces back into ordered closed chains.
        /// Each piece becomes an edge between two quantised node ids; we then walk the
        /// node->[edges] graph until every edge is consumed (or no continuation exists).
        /// Anything left over – dangling ends after upstream noise – is dropped.
        /// Returns the closed rings AND counters describing the walk.
        /// </summary>
        private static List<List<BaselineSegment>> WalkRings(
            List<BaselineSegment> segs, out int leftover, out int broken, out int shortClose,
            out int snapped, out int ambiguousPick, out int maxPickCandidates,
            out int deadEndNodes, out int branchNodes)
        {
            // The counters for shortClose, snapped, ambiguous picks and node degrees only describe
            // the walk. Their values do not change the rings returned.
            snapped = shortClose = broken = leftover = 0;
            int snapN = 0;
            int ambiguousPickCount = 0;
            int maxPickCandidatesCount = 0;
            deadEndNodes = 0;
            branchNodes = 0;
            var rings = new List<List<BaselineSegment>>();
            // unused marks pieces not yet placed on a ring. startedAt marks seeds whose attempt
            // failed, so they are not tried again as seeds.
            var unused = new bool[segs.Count];
            var startedAt = new bool[segs.Count];
            for (int i = 0; i < segs.Count; i++) unused[i] = true;

            var from = new int[segs.Count];
            var to = new int[segs.Count];
            // Tiny node map with linear search – endpoints within NodeTolMm share a node.
            var nodes = new List<(double X, double Y)>();
            // Linear search gives the first node within 0.2 mm. This is quadratic in the number of
            // ends, and ends farther apart than 0.2 mm stay separate nodes until the 8 mm
            // fallbacks join them.
            int Node(double x, double y)
            {
                for (int k = 0; k < nodes.Count; k++)
                    if (Dist(nodes[k], (x, y)) <= NodeTolMm) return k;
                nodes.Add((x, y));
                return nodes.Count - 1;
            }

            for (int i = 0; i < segs.Count; i++)
            {
                // Pieces with unreadable ends are removed from the walk and get node -1.
                if (!TryEnds(segs[i], out var sx, out var sy, out var ex, out var ey))
                {
                    unused[i] = false;
                    from[i] = to[i] = -1;
                    continue;
                }
                from[i] = Node(sx, sy);
                to[i] = Node(ex, ey);
            }

            // Node degree after split: degree-1 nodes are open chain ends, degree > 2 are branches.
            var deg = new int[nodes.Count];
            // A degree of 1 marks an open end and a degree above 2 marks a branch. Both counts are
            // reported and not acted on.
            for (int k = 0; k < segs.Count; k++)
            {
                if (from[k] >= 0) deg[from[k]]++;
                if (to[k] >= 0) deg[to[k]]++;
            }
            deadEndNodes = deg.Count(d => d == 1);
            branchNodes = deg.Count(d => d > 2);

            // Preference order: an unused edge that closes straight back to the start node once
            // the ring has two pieces, forward before reversed; then any unused edge leaving by;
            // then one arriving at by, reversed; and last the nearest unused endpoint within 8 mm.
            int Pick(int by, int startNode, int ringLen)
            {
                // Prefer an edge that closes the ring back to the start node.
                if (ringLen >= 2 && startNode >= 0)
                {
                    for (int k = 0; k < segs.Count; k++)
                        if (unused[k] && from[k] == by && to[k] == startNode && ringLen + 1 >= 3)
                            return k;
                    for (int k = 0; k < segs.Count; k++)
                        if (unused[k] && to[k] == by && from[k] == startNode && ringLen + 1 >= 3)
                        {
                            // Reverse returns a new piece, and it is stored back into segs along
                            // with swapped node ids. Later steps, and the caller's list, see the
                            // new direction.
                            segs[k] = Reverse(segs[k]);
                            int t = from[k]; from[k] = to[k]; to[k] = t;
                            return k;
                        }
                }

                // Count unused candidates at this node for the ambiguity counters.
                int candCount = 0;
                // The ambiguity counters count nodes where more than one unused edge could
                // continue.
                for (int k = 0; k < segs.Count; k++)
                    if (unused[k] && (from[k] == by || to[k] == by)) candCount++;
                if (candCount > 1)
                {
                    ambiguousPickCount++;
                    if (candCount > maxPickCandidatesCount) maxPickCandidatesCount = candCount;
                }
                for (int k = 0; k < segs.Count; k++)
                    if (unused[k] && from[k] == by) return k;
                for (int k = 0; k < segs.Count; k++)
                    if (unused[k] && to[k] == by)
                    {
                        segs[k] = Reverse(segs[k]);
                        int t = from[k]; from[k] = to[k]; to[k] = t;
                        return k;
                    }

                // No edge touches this node exactly. Fall back to the nearest start/end
                // node of any unused edge within WalkSnapMm; its endpoint is snapped onto
                // the node so the ring stays closed.
                if (by < 0 || by >= nodes.Count) return -1;
                // With <=, ties go to later candidates, and an end node checked after a start node
                // at equal distance wins. The chosen piece is reversed if needed so that it leaves
                // by.
                double best = WalkSnapMm;
                int bestIdx = -1;
                bool bestReverse = false;
                for (int k = 0; k < segs.Count; k++)
                {
                    if (!unused[k]) continue;
                    if (from[k] >= 0 && from[k] < nodes.Count)
                    {
                        var d = Dist(nodes[from[k]], nodes[by]);
                        if (d <= best) { best = d; bestIdx = k; bestReverse = false; }
                    }
                    if (to[k] >= 0 && to[k] < nodes.Count)
                    {
                        var d = Dist(nodes[to[k]], nodes[by]);
                        if (d <= best) { best = d; bestIdx = k; bestReverse = true; }
                    }
                }
                if (bestIdx < 0) return -1;
                if (bestReverse)
                {
                    segs[bestIdx] = Reverse(segs[bestIdx]);
                    int t = from[bestIdx]; from[bestIdx] = to[bestIdx]; to[bestIdx] = t;
                }
                // The piece is rebuilt to start exactly at the node. If rebuilding fails SnapStart
                // keeps the old piece, but from is still set to by.
                segs[bestIdx] = SnapStart(segs[bestIdx], nodes[by]);
                from[bestIdx] = by;
                snapN++;
                return bestIdx;
            }

            // The guard bounds each ring attempt at four steps per piece, so the walk cannot loop
            // endlessly.
            int cap = segs.Count * 4;
            // Each unused piece that is not a failed seed starts an attempt at its own start node,
            // in list order.
            for (int seed = 0; seed < segs.Count; seed++)
            {
                if (!unused[seed] || startedAt[seed]) continue;
                var ring = new List<BaselineSegment>();
                var consumedOnRing = new List<int>();
                int first = seed;
                int firstNode = from[seed];
                int guard = 0;
                bool closed = false;
                for (int cur = first; cur >= 0 && guard++ < cap;)
                {
                    unused[cur] = false;
                    ring.Add(segs[cur]);
                    consumedOnRing.Add(cur);
                    int by = to[cur];
                    bool closeOnFirstNode = by == firstNode;
                    // A ring needs three pieces, or two when they are distinct bodies.
                    int minRing = ring.Count == 2 && !SameBody(ring[0], ring[1]) ? 2 : 3;
                    // Two pieces close a ring only if their bodies differ, like two arcs forming a
                    // lens; a piece paired with its own reverse does not. A last end within 8 mm
                    // of the start node is snapped onto it to close the ring.
                    if (!closeOnFirstNode && ring.Count >= minRing && firstNode >= 0 && by >= 0
                        && by < nodes.Count && firstNode < nodes.Count
                        && Dist(nodes[by], nodes[firstNode]) <= WalkSnapMm)
                    {
                        segs[cur] = SnapEnd(segs[cur], nodes[firstNode]);
                        to[cur] = firstNode;
                        ring[ring.Count - 1] = segs[cur];
                        by = firstNode;
                        snapN++;
                        closeOnFirstNode = true;
                    }
                    if (closeOnFirstNode && ring.Count >= minRing)
                    {
                        rings.Add(ring);
                        closed = true;
                        break;
                    }
                    else if (closeOnFirstNode && ring.Count < minRing)
                        shortClose++;
                    // Returning to the start too early only increments shortClose, and the walk
                    // continues from that node.
                    int next = Pick(by, firstNode, ring.Count);
                    // At a dead end every piece of this attempt is released for other seeds.
                    // Reversals and snaps made during the attempt stay in segs.
                    if (next < 0)
                    {
                        broken++;
                        for (int k = 0; k < consumedOnRing.Count; k++)
                            unused[consumedOnRing[k]] = true;
                        startedAt[seed] = true;
                        break;
                    }
                    cur = next;
                }
                if (!closed && !startedAt[seed])
                    startedAt[seed] = true;
            }

            // Leftover counts pieces never placed on a closed ring, including those freed by
            // broken attempts.
            for (int k = 0; k < segs.Count; k++)
                if (unused[k]) leftover++;
            snapped = snapN;
            ambiguousPick = ambiguousPickCount;
            maxPickCandidates = maxPickCandidatesCount;
            return rings;
        }

        /// <summary>
        /// Searches A as side 0 and then B as side 1. A later candidate at an equal distance wins,
        /// so B is chosen over A on a tie. The distance limit comes from TrySnapOntoSegment.
        /// </summary>
        private static bool TryNearestSource(
            (double X, double Y) p,
            List<BaselineSegment> a, List<BaselineSegment> b,
            out int side, out int idx, out (double X, double Y) on)
        {
            side = -1; idx = -1; on = p;
            double best = double.MaxValue; bool found = false;
            for (int s = 0; s < 2; s++)
            {
                var list = s == 0 ? a : b;
                if (list == null) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    if (!TrySnapOntoSegment(p, list[i], out var sp)) continue;
                    double d = Dist(p, sp);
                    if (d > best) continue;
                    best = d;
                    side = s;
                    idx = i;
                    on = sp;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Each overlap part's boundary is resampled and walked in order. Consecutive samples that
        /// snap onto the same source segment form a run, and each run becomes a trimmed piece of
        /// that segment. The pieces are appended in boundary order instead of being linked through
        /// WalkRings, and a part yields a ring only with at least two pieces.
        /// </summary>
        private static List<List<BaselineSegment>> WalkAlongOverlap(
            List<BaselineSegment> a, List<BaselineSegment> b,
            List<List<(double X, double Y)>> overlapParts,
            List<(double X, double Y)>[] hitsA, List<(double X, double Y)>[] hitsB)
        {
            var result = new List<List<BaselineSegment>>();
            if (overlapParts == null) return result;
            for (int partIdx = 0; partIdx < overlapParts.Count; partIdx++)
            {
                var boundary = overlapParts[partIdx];
                if (boundary == null || boundary.Count < 3) continue;

                var ring = new List<BaselineSegment>();
                int runSide = -1, runIdx = -1;
                var runPts = new List<(double X, double Y)>();

                // A run needs two points. Its ends are moved to the nearest recorded hit within
                // 208 mm (8 × 26) so that pieces end at split points. Example: a run end at
                // (500,0) with hits at (480,0) and (700,0) moves to (480,0).
                void FlushRun()
                {
                    if (runSide < 0 || runIdx < 0 || runPts.Count < 2)
                    {
                        runSide = -1;
                        runPts.Clear();
                        return;
                    }
                    var src = runSide == 0 ? a[runIdx] : b[runIdx];
                    var p0 = runPts[0];
                    var p1 = runPts[runPts.Count - 1];
                    var onHits = runSide == 0 ? hitsA[runIdx] : hitsB[runIdx];
                    p0 = SnapGuidedEndToHit(p0, onHits, OverlapSnapMm * 26);
                    p1 = SnapGuidedEndToHit(p1, onHits, OverlapSnapMm * 26);
                    if (Dist(p0, p1) < MinLenMm)
                    {
                        runSide = -1;
                        runPts.Clear();
                        return;
                    }
                    var mid = runPts[runPts.Count / 2];
                    var piece = PolygonContourProcessor.TrimSegment(src, p0, p1, runIdx, mid);
                    var otherSegs = runSide == 0 ? b : a;
                    // Passing null for the other polygon leaves the overlap parts to decide the
                    // interior test.
                    if (piece != null
                        && BodyStaysInOverlap(piece, overlapParts, null, otherSegs))
                        ring.Add(piece);
                    runSide = -1;
                    runPts.Clear();
                }

                // A point first tries to extend the current run on the same source within 8 mm.
                // Otherwise the nearest source overall decides whether the run continues or a new
                // one starts. Points that snap to nothing are skipped without ending the run.
                void AddPoint((double X, double Y) p)
                {
                    if (runSide >= 0)
                    {
                        var src = runSide == 0 ? a[runIdx] : b[runIdx];
                        if (TrySnapOntoSegment(p, src, out var extended)
                            && Dist(p, extended) <= OverlapSnapMm)
                        {
                            // A point within 0.05 mm of the last run point replaces it instead of
                            // being added.
                            if (runPts.Count == 0 || Dist(runPts[runPts.Count - 1], extended) >= MinLenMm)
                                runPts.Add(extended);
                            else
                                runPts[runPts.Count - 1] = extended;
                            return;
                        }
                    }
                    if (!TryNearestSource(p, a, b, out int side, out int idx, out var snap))
                        return;
                    if (side == runSide && idx == runIdx)
                    {
                        if (runPts.Count == 0 || Dist(runPts[runPts.Count - 1], snap) >= MinLenMm)
                            runPts.Add(snap);
                        else
                            runPts[runPts.Count - 1] = snap;
                    }
                    else
                    {
                        FlushRun();
                        runSide = side;
                        runIdx = idx;
                        runPts.Add(snap);
                    }
                }

                // Resample every boundary edge at most every 200 mm.
                int count = boundary.Count;
                // Example: a 450 mm edge gives ceil(2.25) = 3 steps, which are points at 0, 150,
                // 300 and 450. Shared vertices are fed twice and merge by the 0.05 mm rule. The
                // modulo walks the closing edge back to the first vertex.
                for (int i = 0; i < count; i++)
                {
                    var q0 = boundary[i];
                    var q1 = boundary[(i + 1) % count];
                    double len = Dist(q0, q1);
                    if (len < MinLenMm) continue;
                    int steps = Math.Max(1, (int)Math.Ceiling(len / 200.0));
                    for (int s = 0; s <= steps; s++)
                    {
                        double t = (double)s / steps;
                        AddPoint((q0.X + t * (q1.X - q0.X), q0.Y + t * (q1.Y - q0.Y)));
                    }
                }
                FlushRun();
                if (ring.Count >= 2) result.Add(ring);
            }
            return result;
        }

        /// <summary>
        /// Moves a run end to the nearest recorded hit within <paramref name="maxDistanceMm"/>.
        /// </summary>
        private static (double X, double Y) SnapGuidedEndToHit(
            (double X, double Y) point,
            IReadOnlyList<(double X, double Y)> hits,
            double maxDistanceMm)
        {
            // The point is returned unchanged when no hit lies within the limit. With <=, a later
            // hit at an equal distance wins.
            if (hits == null || hits.Count == 0) return point;
            var best = point;
            double bestDistance = maxDistanceMm;
            for (int i = 0; i < hits.Count; i++)
            {
                double d = Dist(point, hits[i]);
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = hits[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Candidates are checked only against the ends of kept pieces. Pieces added here do not
        /// add nodes, so two new pieces meeting at a fresh point are not taken.
        /// </summary>
        private static List<BaselineSegment> AddBoundaryCandidates(
            IReadOnlyList<BaselineSegment> kept,
            IReadOnlyList<BaselineSegment> allSplit,
            List<List<(double X, double Y)>> overlapParts,
            List<(double X, double Y)> otherPoly,
            IReadOnlyList<BaselineSegment> otherSegs)
        {
            var result = kept?.Where(s => s != null).ToList() ?? new List<BaselineSegment>();
            if (allSplit == null || allSplit.Count == 0 || result.Count == 0) return result;
            var nodes = new List<(double X, double Y)>();
            foreach (var s in result)
            {
                if (!TryEnds(s, out var sx, out var sy, out var ex, out var ey)) continue;
                nodes.Add((sx, sy));
                nodes.Add((ex, ey));
            }
            foreach (var piece in allSplit)
            {
                if (piece == null || ContainsPiece(result, piece) ||
                    !TryEnds(piece, out var sx, out var sy, out var ex, out var ey) ||
                    Dist((sx, sy), (ex, ey)) < MinLenMm) continue;
                // Both ends must lie within 8 mm of some kept end. The ends may match different
                // kept pieces.
                bool nodeMatch = nodes.Any(p => Dist(p, (sx, sy)) <= OverlapSnapMm) &&
                                 nodes.Any(p => Dist(p, (ex, ey)) <= OverlapSnapMm);
                if (!nodeMatch) continue;
                if (!BodyStaysInOverlap(piece, overlapParts, otherPoly, otherSegs)) continue;
                result.Add(piece);
            }
            return result;
        }

        /// <summary>
        /// True when an equivalent piece (same ends in either direction, same body) is
        /// already in the list, or when the candidate has no readable ends.
        /// </summary>
        private static bool ContainsPiece(List<BaselineSegment> result, BaselineSegment candidate)
        {
            // A candidate with unreadable ends is reported as already present, so callers skip it.
            if (!TryEnds(candidate, out var csx, out var csy, out var cex, out var cey)) return true;
            return result.Any(existing =>
            {
                if (!TryEnds(existing, out var ox, out var oy, out var oex, out var oey)) return false;
                bool sameDir = Dist((csx, csy), (ox, oy)) <= OverlapSnapMm
                    && Dist((cex, cey), (oex, oey)) <= OverlapSnapMm;
                bool rev = Dist((csx, csy), (oex, oey)) <= OverlapSnapMm
                    && Dist((cex, cey), (ox, oy)) <= OverlapSnapMm;
                return (sameDir || rev) && SameBody(candidate, existing);
            });
        }

        private static BaselineSegment SnapStart(BaselineSegment src, (double X, double Y) p)
        {
            // The piece is rebuilt from the new start to its old end, with its index and the
            // midpoint of the unmodified piece. The old piece is returned when its ends can't be
            // read or TrimSegment returns null.
            if (src == null || !TryEnds(src, out var sx, out var sy, out var ex, out var ey)) return src;
            return PolygonContourProcessor.TrimSegment(src, p, (ex, ey), src.Index, Mid(src)) ?? src;
        }

        private static BaselineSegment SnapEnd(BaselineSegment src, (double X, double Y) p)
        {
            if (src == null || !TryEnds(src, out var sx, out var sy, out var ex, out var ey)) return src;
            // Mirrors SnapStart: the old start is kept and the end moves to p.
            return PolygonContourProcessor.TrimSegment(src, (sx, sy), p, src.Index, Mid(src)) ?? src;
        }

        private static BaselineSegment Reverse(BaselineSegment s)
        {
            // Start and end are swapped, and for arcs the direction is flipped so the same curve
            // is traced backwards. Any value other than "clockwise" becomes "clockwise". The type
            // is written in lower case, Length and Index are copied, and failures return the
            // input.
            if (s == null) return s;
            try
            {
                if (IsArc(s))
                {
                    var arc = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                    if (arc == null) return s;
                    var start = arc.Start;
                    arc.Start = arc.End;
                    arc.End = start;
                    bool cw = string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                    arc.Direction = cw ? "counterclockwise" : "clockwise";
                    return new BaselineSegment
                    {
                        Type = "arc",
                        Geometry = JsonSerializer.SerializeToElement(arc),
                        Length = s.Length,
                        Index = s.Index
                    };
                }
                var line = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
                if (line == null) return s;
                var lineStart = line.Start;
                line.Start = line.End;
                line.End = lineStart;
                return new BaselineSegment
                {
                    Type = "line",
                    Geometry = JsonSerializer.SerializeToElement(line),
                    Length = s.Length,
                    Index = s.Index
                };
            }
            catch
            {
                return s;
            }
        }

        /// <summary>
        /// True for degenerate or very flat arcs whose sagitta is within HitTolMm.
        /// </summary>
        private static bool IsNearlyLine(ArcSegment arc)
        {
            // Arcs with a radius of 100 m or more always count as lines. Example: a radius of 5000
            // with a sweep of 0.05 rad gives a sagitta of 5000 × (1 − cos 0.025) ≈ 1.56 mm, which
            // is within 2 mm, so it counts as a line. The sweep is capped at π, so larger arcs get
            // a sagitta equal to their radius.
            if (arc == null || arc.Radius < 1e-6) return true;
            if (arc.Radius >= 100000.0) return true;
            double sweep = PolygonContourProcessor.ArcSweepRadians(arc);
            double sagitta = arc.Radius * (1.0 - Math.Cos(Math.Min(Math.Abs(sweep), Math.PI) * 0.5));
            return sagitta <= HitTolMm;
        }

        /// <summary>
        /// The straight line between the arc's end points stands in for near-flat arcs when
        /// intersecting.
        /// </summary>
        private static LineSegment ChordOf(ArcSegment arc)
            => new LineSegment { Start = arc.Start, End = arc.End, Type = "line" };

        /// <summary>
        /// Returns candidate points on the infinite lines or full circles, not limited to the
        /// segments, and callers filter them. Near-flat arcs are intersected as chords.
        /// Deserialisation failures and null geometry give an empty list.
        /// </summary>
        internal static List<(double X, double Y)> Intersect(BaselineSegment a, BaselineSegment b)
        {
            bool arcA = IsArc(a);
            bool arcB = IsArc(b);
            try
            {
                LineSegment lineA = null;
                LineSegment lineB = null;
                ArcSegment curveA = null;
                ArcSegment curveB = null;
                if (arcA)
                {
                    curveA = JsonSerializer.Deserialize<ArcSegment>(a.Geometry);
                    if (IsNearlyLine(curveA))
                    {
                        arcA = false;
                        lineA = ChordOf(curveA);
                    }
                }
                else
                {
                    lineA = JsonSerializer.Deserialize<LineSegment>(a.Geometry);
                }
                if (arcB)
                {
                    curveB = JsonSerializer.Deserialize<ArcSegment>(b.Geometry);
                    if (IsNearlyLine(curveB))
                    {
                        arcB = false;
                        lineB = ChordOf(curveB);
                    }
                }
                else
                {
                    lineB = JsonSerializer.Deserialize<LineSegment>(b.Geometry);
                }

                if (!arcA && !arcB)
                    return lineA == null || lineB == null ? new List<(double X, double Y)>() : LineLine(lineA, lineB);
                if (arcA && arcB)
                    return curveA == null || curveB == null ? new List<(double X, double Y)>() : ArcArc(curveA, curveB);
                var line = arcA ? lineB : lineA;
                var arc = arcA ? curveA : curveB;
                return line == null || arc == null ? new List<(double X, double Y)>() : LineArc(line, arc);
            }
            catch
            {
                return new List<(double X, double Y)>();
            }
        }

        /// <summary>Intersection of the two infinite lines through the segments.</summary>
        private static List<(double X, double Y)> LineLine(LineSegment a, LineSegment b)
        {
            var result = new List<(double X, double Y)>();
            double dax = a.End.X - a.Start.X;
            double day = a.End.Y - a.Start.Y;
            double dbx = b.End.X - b.Start.X;
            double dby = b.End.Y - b.Start.Y;
            // A cross product near zero means parallel or collinear lines, which give no point, so
            // collinear overlapping walls produce no hits here. Example: a = (0,0)-(10,0) and b =
            // (5,-5)-(5,5) give cross = 100 and t = 0.5, which is the point (5,0).
            double cross = dax * dby - day * dbx;
            if (Math.Abs(cross) < 1e-9) return result;
            double t = ((b.Start.X - a.Start.X) * dby - (b.Start.Y - a.Start.Y) * dbx) / cross;
            result.Add((a.Start.X + t * dax, a.Start.Y + t * day));
            return result;
        }

        /// <summary>Intersection of the infinite line with the arc's full circle.</summary>
        private static List<(double X, double Y)> LineArc(LineSegment line, ArcSegment arc)
        {
            // Solves |start + t·d − centre|² = r² for t. Example: radius 5 at the origin and the
            // line (-10,0)-(10,0) give t = 0.25 and 0.75, which are (-5,0) and (5,0).
            var result = new List<(double X, double Y)>();
            double cx = arc.Center.X;
            double cy = arc.Center.Y;
            double r = arc.Radius;
            if (r < 1e-6) return result;
            double dx = line.End.X - line.Start.X;
            double dy = line.End.Y - line.Start.Y;
            double fx = line.Start.X - cx;
            double fy = line.Start.Y - cy;
            double qa = dx * dx + dy * dy;
            if (qa < 1e-18) return result;
            double qb = 2.0 * (fx * dx + fy * dy);
            double qc = fx * fx + fy * fy - r * r;
            double disc = qb * qb - 4.0 * qa * qc;
            // A slightly negative discriminant is treated as a tangent, and a tangent adds only
            // one point.
            if (disc < -1e-9) return result;
            if (disc < 0.0) disc = 0.0;
            double sq = Math.Sqrt(disc);
            double t1 = (-qb - sq) / (2.0 * qa);
            result.Add((line.Start.X + t1 * dx, line.Start.Y + t1 * dy));
            if (sq > 1e-6)
            {
                double t2 = (-qb + sq) / (2.0 * qa);
                result.Add((line.Start.X + t2 * dx, line.Start.Y + t2 * dy));
            }
            return result;
        }

        /// <summary>Intersection of the two arcs' full circles.</summary>
        private static List<(double X, double Y)> ArcArc(ArcSegment a, ArcSegment b)
        {
            // Concentric circles and circles too far apart or nested give no points. Example:
            // centres (0,0) and (8,0), both of radius 5, give along = 4 and h = 3, so the points
            // are (4,-3) and (4,3).
            var result = new List<(double X, double Y)>();
            double ax = a.Center.X;
            double ay = a.Center.Y;
            double ar = a.Radius;
            double bx = b.Center.X;
            double by = b.Center.Y;
            double br = b.Radius;
            if (ar < 1e-6 || br < 1e-6) return result;
            double dx = bx - ax;
            double dy = by - ay;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-9) return result;
            if (d > ar + br + 1e-6 || d < Math.Abs(ar - br) - 1e-6) return result;
            double along = (ar * ar - br * br + d * d) / (2.0 * d);
            double h2 = ar * ar - along * along;
            if (h2 < -1e-9) return result;
            if (h2 < 0.0) h2 = 0.0;
            double h = Math.Sqrt(h2);
            double mx = ax + along * dx / d;
            double my = ay + along * dy / d;
            // When h is nearly zero the circles touch, and only the single touching point is
            // added.
            if (h < 1e-6)
            {
                result.Add((mx, my));
            }
            else
            {
                result.Add((mx + h * dy / d, my - h * dx / d));
                result.Add((mx - h * dy / d, my + h * dx / d));
            }
            return result;
        }

        /// <summary>
        /// The ends are read from the JSON geometry. On failure the method returns false and leaves
        /// all four values at zero.
        /// </summary>
        internal static bool TryEnds(BaselineSegment s, out double sx, out double sy, out double ex, out double ey)
        {
            sx = sy = ex = ey = 0.0;
            if (s == null) return false;
            try
            {
                if (IsArc(s))
                {
                    var arc = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                    if (arc == null) return false;
                    sx = arc.Start.X;
                    sy = arc.Start.Y;
                    ex = arc.End.X;
                    ey = arc.End.Y;
                    return true;
                }
                var line = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
                if (line == null) return false;
                sx = line.Start.X;
                sy = line.Start.Y;
                ex = line.End.X;
                ey = line.End.Y;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only vertices are tested, each inside or within 2 mm of the container. Fewer than two
        /// inner points never count as nested.
        /// </summary>
        private static bool NestedInside(List<(double X, double Y)> container, List<(double X, double Y)> inner)
        {
            if (container == null || inner == null || inner.Count < 2) return false;
            foreach (var p in inner)
                if (!PolygonOperations.PointInPolygonOrOnBoundary(container, p.X, p.Y, HitTolMm))
                    return false;
            return true;
        }

        /// <summary>Parameter of the point along the segment (0 at start, 1 at end).</summary>
        internal static double Param(BaselineSegment s, double x, double y)
        {
            // For an arc, the angle from the start in the arc's direction, normalised to 0..2π, is
            // divided by the sweep, which has a floor of 1e-6. Example: a counterclockwise quarter
            // arc starting at angle 0 gives π/4 → 0.5. Points outside the sweep get values above
            // 1, which callers clamp.
            if (IsArc(s))
            {
                var arc = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                if (arc == null || arc.Radius < 1e-6) return 0.0;
                double a0 = Math.Atan2(arc.Start.Y - arc.Center.Y, arc.Start.X - arc.Center.X);
                double ap = Math.Atan2(y - arc.Center.Y, x - arc.Center.X);
                bool cw = string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                double sweep = Math.Max(PolygonContourProcessor.ArcSweepRadians(arc), 1e-6);
                return (cw ? Norm(a0 - ap) : Norm(ap - a0)) / sweep;
            }
            var line = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
            if (line == null) return 0.0;
            // For a line this is the unclamped projection parameter. Zero-length lines and
            // unreadable geometry give 0.
            double dx = line.End.X - line.Start.X;
            double dy = line.End.Y - line.Start.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-12) return 0.0;
            return ((x - line.Start.X) * dx + (y - line.Start.Y) * dy) / len2;
        }

        /// <summary>
        /// t is clamped to 0..1 first. Unreadable geometry gives (0,0).
        /// </summary>
        internal static (double X, double Y) AtParam(BaselineSegment s, double t)
        {
            t = Math.Clamp(t, 0.0, 1.0);
            if (IsArc(s))
            {
                var arc = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                if (arc == null) return (0.0, 0.0);
                double a0 = Math.Atan2(arc.Start.Y - arc.Center.Y, arc.Start.X - arc.Center.X);
                bool cw = string.Equals(arc.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
                double sweep = PolygonContourProcessor.ArcSweepRadians(arc);
                double ang = cw ? a0 - t * sweep : a0 + t * sweep;
                return (arc.Center.X + arc.Radius * Math.Cos(ang), arc.Center.Y + arc.Radius * Math.Sin(ang));
            }
            var line = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
            if (line == null) return (0.0, 0.0);
            return (line.Start.X + t * (line.End.X - line.Start.X), line.Start.Y + t * (line.End.Y - line.Start.Y));
        }

        /// <summary>
        /// Sample counts below 2 are raised to 2. The result has n + 1 points and includes both
        /// ends.
        /// </summary>
        private static List<(double X, double Y)> Sample(BaselineSegment s, int n)
        {
            var pts = new List<(double X, double Y)>();
            if (n < 2) n = 2;
            for (int i = 0; i <= n; i++)
                pts.Add(AtParam(s, (double)i / n));
            return pts;
        }

        /// <summary>
        /// Returns null when the ends can't be read, otherwise the midpoint in parameter.
        /// </summary>
        private static (double X, double Y)? Mid(BaselineSegment s)
        {
            if (!TryEnds(s, out var sx, out var sy, out var ex, out var ey)) return null;
            return AtParam(s, 0.5);
        }

        /// <summary>
        /// Null-safe, and the match is case-insensitive, so "Arc" and "ARC" both count as arcs.
        /// </summary>
        internal static bool IsArc(BaselineSegment s)
            => string.Equals(s?.Type, "arc", StringComparison.OrdinalIgnoreCase);

        private static double Dist((double X, double Y) a, (double X, double Y) b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so negative results are shifted up into [0, 2π).
        /// Example: −π/2 becomes 3π/2.
        /// </summary>
        private static double Norm(double a)
        {
            a %= 2.0 * Math.PI;
            if (a < 0.0) a += 2.0 * Math.PI;
            return a;
        }
    }
}
