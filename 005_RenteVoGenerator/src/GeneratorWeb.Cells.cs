/*
 * Turns the page's JSON cells into point lists and reworks them with PolygonOperations.
 * ParseCellsFromJson yields (outline, holes) pairs in the same order as the JSON array, so index i
 * names the same cell in both. The geometry helpers grow, shrink, union, intersect and cut
 * outlines, and ToLower and ToUpper convert between the (x, y) tuples used here and the (X, Y)
 * tuples PolygonOperations takes. ApplyMergeCells and ReapplyParamsToCells read a request token,
 * rebuild outlines and answer with deep-cloned JSON cells, so fields they do not touch pass
 * through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Common;
using RenteVo.Generator.Geometry;
using Newtonsoft.Json.Linq;

namespace RenteVo.Generator
{
    /// <summary>
    /// Editing of the preview cells the page holds: parsing them, the transfer of area between
    /// cells, merging cells, and re-applying the gap to them; and the column holes they carry.
    /// </summary>
    public partial class GeneratorWeb : WebForm
    {
        #region Parsing

        /// <summary>
        /// Returns null only when the token is not an array. Elements whose x or y is missing or
        /// not finite are left out, so the list can be shorter than the array.
        /// </summary>
        private static List<(double x, double y)> ParsePoints(JToken token)
        {
            if (!(token is JArray arr)) return null;
            var pts = new List<(double x, double y)>();
            foreach (var t in arr)
            {
                // A missing key gives NaN through the ?? fallback, and the finite check below then
                // rejects the point.
                double x = t?["x"]?.Value<double?>() ?? double.NaN, y = t?["y"]?.Value<double?>() ?? double.NaN;
                if (double.IsFinite(x) && double.IsFinite(y)) pts.Add((x, y));
            }
            return pts;
        }

        /// <summary>Cells as (outline, holes): the outline from "outline", the holes from "columns" (or "holes").</summary>
        private static List<(List<(double x, double y)>, List<List<(double x, double y)>>)> ParseCellsFromJson(JArray cells)
        {
            var result = new List<(List<(double x, double y)>, List<List<(double x, double y)>>)>();
            foreach (var c in cells ?? new JArray())
            {
                // A cell without a usable outline gets an empty list instead of being skipped,
                // which keeps the parsed list aligned by index with the JSON cells.
                var outline = ParsePoints(c?["outline"]) ?? new List<(double x, double y)>();
                // "columns" is used when present, otherwise "holes". Hole rings that are not
                // arrays or have fewer than 3 points are dropped.
                var holes = ((c?["columns"] ?? c?["holes"]) as JArray)?.Select(ParsePoints).Where(h => h != null && h.Count >= 3).ToList()
                    ?? new List<List<(double x, double y)>>();
                result.Add((outline, holes));
            }
            return result;
        }

        /// <summary>Outlines given either as point arrays or as objects with an "outline".</summary>
        private static List<List<(double x, double y)>> ParsePreUnionFromJson(JArray polygons) =>
            (polygons ?? new JArray()).Select(t => ParsePoints(t is JObject o ? o["outline"] : t) ?? new List<(double x, double y)>()).ToList();

        /// <summary>
        /// Item1 of the pair is the outline and Item2 is the holes.
        /// </summary>
        private static List<(double x, double y)> GetCellOutline((List<(double x, double y)>, List<List<(double x, double y)>>) cell) => cell.Item1;

        /// <summary>A cell outline from the page: at least 3 finite points.</summary>
        private static bool TryParseCellOutline(JArray points, out List<(double X, double Y)> outline, out string failure)
        {
            outline = null;
            failure = null;
            if (points == null) { failure = "no-points"; return false; }
            var pts = ParsePoints(points);
            // ParsePoints drops bad points without reporting them, so a result shorter than the
            // input means at least one point was missing or not finite.
            if (pts.Count < points.Count) { failure = "non-finite"; return false; }
            var open = pts.Select(p => (X: p.x, Y: p.y)).ToList();
            // A closing point within 1e-6 of the first is removed. For example,
            // [(0,0),(10,0),(0,10),(0,0)] becomes three points and passes the count check below.
            if (open.Count >= 2 && PolygonOperations.DistanceBetweenPoints(open[0], open[open.Count - 1]) < 1e-6) open.RemoveAt(open.Count - 1);
            if (open.Count < 3) { failure = "too-few-points"; return false; }
            // Collinear or coincident points can pass the count check, but their area is near zero
            // and they are refused here.
            if (PolygonOperations.PolygonAreaAbsolute(open) < 1e-6) { failure = "zero-area"; return false; }
            outline = open;
            return true;
        }

        #endregion

        #region Geometry of cells

        /// <summary>
        /// ToLower and ToUpper only rename tuple elements between the (X, Y) form and the (x, y)
        /// form. Both return null for a null list.
        /// </summary>
        private static List<(double x, double y)> ToLower(List<(double X, double Y)> p) => p?.Select(q => (q.X, q.Y)).Select(q => (x: q.Item1, y: q.Item2)).ToList();

        private static List<(double, double)> ToUpper(List<(double x, double y)> p) => p?.Select(q => (q.x, q.y)).ToList();

        /// <summary>Each cell grown outward by scale (holes shrunk by it), so cells gap F apart touch.</summary>
        private static List<(List<(double x, double y)>, List<List<(double x, double y)>>)> ExpandCellsToPreOffset(
            List<(List<(double x, double y)>, List<List<(double x, double y)>>)> cells, double scale) =>
            cells.Select(c => (scale > 0 && c.Item1 != null && c.Item1.Count >= 3 ? ToLower(PolygonOperations.OffsetPolygonOutward(ToUpper(c.Item1), scale)) : c.Item1, c.Item2)).ToList();

        private static List<(double x, double y)> ShrinkOutline(List<(double x, double y)> outline, double scale)
        {
            // A non-positive scale, or a null or degenerate outline, comes back unchanged.
            if (scale <= 0 || outline == null || outline.Count < 3) return outline;
            var shrunk = PolygonOperations.OffsetPolygonInward(ToUpper(outline), scale);
            // If the inward offset collapses the shape to null or fewer than 3 points, the
            // original outline is kept so the cell is not lost.
            return shrunk != null && shrunk.Count >= 3 ? ToLower(shrunk) : outline;
        }

        /// <summary>The union of the outlines, with slivers up to gap closed (grow by half, union, shrink back).</summary>
        private static List<(double x, double y)> UnionPolygonsWithGapBridge(List<List<(double x, double y)>> polygons, double gap)
        {
            var valid = polygons?.Where(p => p != null && p.Count >= 3).Select(ToUpper).ToList();
            if (valid == null || valid.Count == 0) return null;
            // Each outline grows by half the gap, so two outlines exactly gap apart meet in the
            // middle. With gap 10, each grows by 5 and the 10-unit sliver closes; shrinking the
            // union by the same 5 restores the outer edges.
            double h = Math.Max(0, gap) / 2;
            var grown = valid.Select(p => h > 0 ? PolygonOperations.OffsetPolygonOutward(p, h) : p).Where(p => p != null).ToList();
            var union = PolygonOperations.UnionPolygonsAll(grown);
            // Only the largest piece of the union is kept. An outline that still touches no other
            // after growing is therefore left out of the result.
            var largest = PolygonOperations.SelectLargestPolygon(union);
            if (largest == null) return null;
            // If the inward offset fails, the grown largest piece is returned as it is.
            return ToLower(h > 0 ? PolygonOperations.OffsetPolygonInward(largest, h) ?? largest : largest);
        }

        /// <summary>
        /// The parts of the chosen pre-union pieces that go to the target: the pieces (clipped to the
        /// other cells) that touch the target and hold no light of their donor, by donor.
        /// </summary>
        private static TransferSelection SelectTransferParts(List<(double x, double y)> target, List<List<(double x, double y)>> pieces,
            List<List<(double x, double y)>> donors, int targetIdx, List<(double x, double y)> lights, double tolerance)
        {
            var result = new TransferSelection();
            // The target is grown by at least 1 unit. A part that only shares an edge with the
            // target then overlaps it by some area and counts as connected.
            var targetGrown = PolygonOperations.OffsetPolygonOutward(ToUpper(target), Math.Max(tolerance, 1.0));
            foreach (var piece in pieces.Where(p => p != null && p.Count >= 3))
            {
                // Offered counts pieces, while Unconnected and WithLight count donor parts. One
                // piece can yield parts from several donors.
                result.Offered++;
                for (int d = 0; d < donors.Count; d++)
                {
                    if (d == targetIdx) { continue; }
                    var donor = donors[d];
                    if (donor == null || donor.Count < 3) continue;
                    // Clipping the piece to each donor in turn splits it by owner, so every kept
                    // part is listed under the single donor index d it came from.
                    var parts = PolygonOperations.IntersectPolygonWithPolygon(ToUpper(donor), ToUpper(piece));
                    foreach (var part in parts ?? new List<List<(double X, double Y)>>())
                    {
                        // Slivers with an area of 1e-6 or less are ignored and counted nowhere.
                        if (part == null || part.Count < 3 || PolygonOperations.PolygonAreaAbsolute(part) <= 1e-6) continue;
                        if (PolygonOperations.IntersectPolygonWithPolygon(targetGrown, part)?.Any(q => PolygonOperations.PolygonAreaAbsolute(q) > 1e-6) != true)
                        {
                            result.Unconnected++;
                            continue;
                        }
                        // A part that contains any light is not transferred; it is only counted.
                        if (lights.Any(l => PolygonOperations.PointInPolygon(l.x, l.y, part)))
                        {
                            result.WithLight++;
                            continue;
                        }
                        var lower = ToLower(part);
                        result.Parts.Add(lower);
                        if (!result.DonorParts.TryGetValue(d, out var list)) result.DonorParts[d] = list = new List<List<(double x, double y)>>();
                        list.Add(lower);
                    }
                }
                // Self counts pieces that already lie approximately inside the target, whatever
                // the donor loop found.
                if (PolygonOperations.PolygonContainsPolygonApprox(ToUpper(target), ToUpper(piece))) result.Self++;
            }
            return result;
        }

        /// <summary>
        /// Of a donor's remaining pieces the one holding most of its lights survives (the largest
        /// when it has none); the other pieces inside it become its holes.
        /// </summary>
        private static (int Survivor, Dictionary<int, List<List<(double x, double y)>>> Holes) SplitDonorPieces(
            List<List<(double x, double y)>> pieces, List<(double x, double y)> lights)
        {
            var holes = new Dictionary<int, List<List<(double x, double y)>>>();
            if (pieces == null || pieces.Count == 0) return (-1, holes);
            // bestCount starts at -1, so the first piece always wins the first comparison, even
            // when it holds no light.
            int survivor = -1, bestCount = -1;
            double bestArea = -1;
            for (int i = 0; i < pieces.Count; i++)
            {
                // A light within 1.0 of a piece's edge counts as inside that piece.
                int count = lights?.Count(l => PolygonOperations.PointInPolygonOrOnBoundary(ToUpper(pieces[i]), l.x, l.y, 1.0)) ?? 0;
                double area = PolygonOperations.PolygonAreaAbsolute(ToUpper(pieces[i]));
                // More lights wins, and a tie goes to the larger area. For example, piece A with 2
                // lights and area 10 against piece B with 2 lights and area 30 gives B. With no
                // lights at all, every count is 0 and the largest piece wins.
                if (count > bestCount || (count == bestCount && area > bestArea))
                {
                    survivor = i;
                    bestCount = count;
                    bestArea = area;
                }
            }
            // When lights exist but none falls in any piece, there is no survivor: the result is
            // -1 with no holes.
            if (lights != null && lights.Count > 0 && bestCount == 0) return (-1, holes);
            // Only pieces lying inside the survivor become its holes; pieces beside it are not
            // listed.
            var inner = pieces.Where((p, i) => i != survivor && PolygonOperations.PolygonContainsPolygonApprox(ToUpper(pieces[survivor]), ToUpper(p))).ToList();
            if (inner.Count > 0) holes[survivor] = inner;
            return (survivor, holes);
        }

        /// <summary>The columns' parts inside the outline.</summary>
        private static List<List<(double x, double y)>> ComputeHolesFromColumns(List<(double x, double y)> outline, List<List<(double x, double y)>> columns)
        {
            var result = new List<List<(double x, double y)>>();
            // An invalid outline or null columns give an empty list, never null.
            if (outline == null || outline.Count < 3 || columns == null) return result;
            foreach (var column in columns.Where(c => c != null && c.Count >= 3))
                foreach (var part in PolygonOperations.IntersectPolygonWithPolygon(ToUpper(outline), ToUpper(column)) ?? new List<List<(double X, double Y)>>())
                    if (part != null && part.Count >= 3 && PolygonOperations.PolygonAreaAbsolute(part) > 1e-6) result.Add(ToLower(part));
            return result;
        }

        /// <summary>
        /// The outline with holes that reach its edge cut out of it (the largest remaining piece),
        /// and the holes that stay inside, merged where they overlap.
        /// </summary>
        private static (List<(double x, double y)> OuterPolygon, List<List<(double x, double y)>> HolesByComponent) NormalizeCellGeometryForCutouts(
            List<(double x, double y)> outline, List<List<(double x, double y)>> holes)
        {
            // outer is replaced each time an edge-reaching hole is cut. Each later hole is tested
            // against the outline as cut so far, so the order of the holes can change the result.
            var outer = ToUpper(outline);
            var inside = new List<List<(double X, double Y)>>();
            foreach (var hole in (holes ?? new List<List<(double x, double y)>>()).Where(h => h != null && h.Count >= 3).Select(ToUpper))
            {
                // A hole counts as inside only when every vertex lies in the outline and its
                // centroid is more than 1e-3 from the edges. Any other hole is treated as reaching
                // the edge.
                if (PolygonOperations.AllVerticesInside(hole, outer) && PolygonOperations.DistanceToPolygonEdges(PolygonOperations.PolygonCentroid(hole), outer) > 1e-3)
                    inside.Add(hole);
                else
                {
                    var cut = PolygonOperations.DifferencePolygonWithPolygon(outer, hole);
                    // Cutting can split the outline. Only the largest piece is kept, and if no
                    // usable piece remains the outline stays as it was.
                    var largest = PolygonOperations.SelectLargestPolygon(cut ?? new List<List<(double X, double Y)>>());
                    if (largest != null && largest.Count >= 3) outer = largest;
                }
            }
            // Several inner holes are unioned so that overlapping ones become one; a single hole
            // is passed on as it is.
            var merged = inside.Count > 1 ? PolygonOperations.UnionPolygonsAll(inside) : inside;
            return (ToLower(outer), merged.Where(h => h != null && h.Count >= 3).Select(ToLower).ToList());
        }

        /// <summary>Area of the columns inside the outline that its holes leave uncovered.</summary>
        private static double ComputeUnmaskedColumnArea(List<(double x, double y)> outline, List<List<(double x, double y)>> holes, List<List<(double x, double y)>> columns)
        {
            double area = 0;
            // Each column part inside the outline has every hole subtracted in turn, and the
            // remaining area is added. For example, a 4 m² column part of which holes cover 3 m²
            // adds 1 m².
            foreach (var part in ComputeHolesFromColumns(outline, columns))
            {
                var left = new List<List<(double X, double Y)>> { ToUpper(part) };
                foreach (var hole in holes ?? new List<List<(double x, double y)>>())
                    left = left.SelectMany(p => PolygonOperations.DifferencePolygonWithPolygon(p, ToUpper(hole)) ?? new List<List<(double X, double Y)>>()).ToList();
                area += left.Sum(PolygonOperations.PolygonAreaAbsolute);
            }
            return area;
        }

        /// <summary>True when the point lies in one of the outlines and outside that outline's holes.</summary>
        private static bool CoveredByAnyCell(List<List<(double x, double y)>> outlines, List<List<List<(double x, double y)>>> holes, (double x, double y) point)
        {
            // Outlines and holes are matched by index. A missing or shorter holes list means no
            // holes for that cell.
            for (int i = 0; outlines != null && i < outlines.Count; i++)
            {
                var o = outlines[i];
                // A point within 1.0 of an outline's edge counts as inside it.
                if (o == null || o.Count < 3 || !PolygonOperations.PointInPolygonOrOnBoundary(ToUpper(o), point.x, point.y, 1.0)) continue;
                var cellHoles = holes != null && i < holes.Count ? holes[i] : null;
                // A point in one cell's hole can still be covered by a later cell, so the loop
                // goes on instead of returning false.
                if (cellHoles == null || !cellHoles.Any(h => h != null && h.Count >= 3 && PolygonOperations.PointInPolygon(point.x, point.y, ToUpper(h))))
                    return true;
            }
            return false;
        }

        #endregion

        #region Merge and re-apply

        /// <summary>The chosen cells merged into one (gap bridged), the others kept; the merged cell keeps the first one's address and all source ids.</summary>
        private object ApplyMergeCells(JToken data)
        {
            var cellsJson = data?["cells"] as JArray;
            // Null or non-integer entries become -1, and duplicates are removed before the range
            // filter. For example, [2, 2, 5] counts as two cells.
            var indices = (data?["indices"] as JArray)?.Select(t => t?.Value<int?>() ?? -1).Distinct().ToList() ?? new List<int>();
            var gap = Math.Max(0, data?["gap"]?.Value<double?>() ?? 0);
            if (cellsJson == null) return new { cells = (object)null };
            var cells = ParseCellsFromJson(cellsJson);
            indices = indices.Where(i => i >= 0 && i < cells.Count).ToList();
            // Fewer than two valid distinct indices leave nothing to merge and give null cells. A
            // missing cells array or a failed union gives the same answer.
            if (indices.Count < 2) return new { cells = (object)null };
            // The bridge is 5 units wider than the gap. With gap 20, each outline grows by 12.5,
            // so cells up to 25 apart still fuse.
            var merged = UnionPolygonsWithGapBridge(indices.Select(i => cells[i].Item1).ToList(), gap + 5.0);
            if (merged == null || merged.Count < 3) return new { cells = (object)null };
            var result = new List<object>();
            // The merged cell takes the position and cloned JSON of the lowest chosen index. The
            // other chosen cells are left out of the result.
            int first = indices.Min();
            for (int i = 0; i < cells.Count; i++)
            {
                if (indices.Contains(i) && i != first) continue;
                var cell = (JObject)cellsJson[i].DeepClone();
                if (i == first)
                {
                    cell["outline"] = JArray.FromObject(merged.Select(p => new { p.x, p.y }));
                    // The holes of all chosen cells are concatenated under "columns" without being
                    // clipped to the merged outline.
                    cell["columns"] = JArray.FromObject(indices.SelectMany(k => cells[k].Item2).Select(h => h.Select(p => new { p.x, p.y })));
                    // The sourceIds of the chosen cells are joined and deduplicated. A cell
                    // without that array adds nothing.
                    cell["sourceIds"] = JArray.FromObject(indices.SelectMany(k => ((cellsJson[k] as JObject)?["sourceIds"] as JArray)?.Select(t => t.Value<int>()) ?? new int[0]).Distinct());
                }
                result.Add(cell);
            }
            return new { cells = result };
        }

        /// <summary>The cells with the gap applied again: each shrunk by half the new gap (from the outlines grown by the old one).</summary>
        private object ReapplyParamsToCells(JToken data)
        {
            var cellsJson = data?["cells"] as JArray;
            if (cellsJson == null) return new { cells = (object)null };
            // "previousGap" is read first, and "oldGap" only when it is absent. Negative values
            // become 0.
            double oldGap = Math.Max(0, data?["previousGap"]?.Value<double?>() ?? data?["oldGap"]?.Value<double?>() ?? 0);
            double newGap = Math.Max(0, data?["gap"]?.Value<double?>() ?? 0);
            var cells = ParseCellsFromJson(cellsJson);
            var result = new List<object>();
            for (int i = 0; i < cells.Count; i++)
            {
                // Only the outline is rewritten; the holes stay as they are in the clone.
                var cell = (JObject)cellsJson[i].DeepClone();
                var outline = cells[i].Item1;
                if (outline != null && outline.Count >= 3)
                {
                    // The outline is grown by half the old gap, then shrunk by half the new one.
                    // For example, old 20 and new 40 grow by 10 and shrink by 20, a net 10 inward.
                    var grown = oldGap > 0 ? ToLower(PolygonOperations.OffsetPolygonOutward(ToUpper(outline), oldGap / 2)) : outline;
                    var shrunk = ShrinkOutline(grown, newGap / 2);
                    // When the shrink collapses, ShrinkOutline hands back the grown outline, and
                    // that outline is written. Only a failed growth, which yields null, leaves the
                    // JSON outline untouched.
                    if (shrunk != null && shrunk.Count >= 3)
                        cell["outline"] = JArray.FromObject(shrunk.Select(p => new { p.x, p.y }));
                }
                result.Add(cell);
            }
            return new { cells = result };
        }

        #endregion
    }
}
