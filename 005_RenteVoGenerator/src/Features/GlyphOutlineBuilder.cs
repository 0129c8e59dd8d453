/*
 * Turns a text string into closed glyph contours, each described both as point rings and as line
 * and arc segments. GDI+ lays the text out as a path at em size 1000. The path is split into
 * figures that keep their line and cubic commands next to sampled points, and y is flipped so that
 * up is positive. Each figure goes to the character whose measured box holds its centre. Each
 * character's figures are then unioned if they cross, and split into outer contours and holes by
 * containment. The cubics or polylines are fitted with lines and arcs, and the whole set is scaled
 * uniformly to the letter height and centred on the origin. Segment geometry is stored as
 * serialized LineSegment or ArcSegment JSON, so every transform deserializes, edits and
 * reserializes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Text.Json;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Features;

/// <summary>
/// Advanced glyph rendering: contours from actual Bezier paths, arc segments for curves, holes classified by containment.
/// </summary>
public static class GlyphOutlineBuilder
{
    /// <summary>
    /// Largest distance a sample or control point may stray from a fitted line or circle. It is
    /// compared directly against the coordinates handed to the fitting helpers.
    /// </summary>
    private const double ArcFitTolMm = 0.35;
    /// <summary>
    /// Shortest segment or smallest radius kept. EmitLine drops shorter lines, EmitArc turns
    /// smaller arcs into lines, and TryCircle rejects spans whose ends are this close.
    /// </summary>
    private const double MinSegMm = 0.05;
    /// <summary>
    /// A fitted arc may sweep at most 0.99π, so a half circle or more never becomes one arc.
    /// FitCubic subdivides instead, and the arc merge stops growing its group.
    /// </summary>
    private const double MaxArcSweep = Math.PI * 0.99;

    /// <summary>
    /// Serialises the lazy fill below, so that concurrent first calls enumerate the installed fonts
    /// only once.
    /// </summary>
    private static readonly object FontListLock = new();
    /// <summary>
    /// Null until the first call. After that the same array is handed out every time, including an
    /// empty array cached after a failed enumeration, which is not retried.
    /// </summary>
    private static string[]? _cachedFontNames;

    public static IReadOnlyList<string> ListInstalledFontNames()
    {
        lock (FontListLock)
        {
            if (_cachedFontNames != null) return _cachedFontNames;
            try
            {
                using var col = new InstalledFontCollection();
                // Blank names are removed and duplicates that differ only in case are collapsed,
                // with Distinct keeping the first spelling seen. The rest is sorted by current
                // culture, ignoring case.
                _cachedFontNames = col.Families.Select(f => f.Name).Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToArray();
            }
            catch
            {
                // An enumeration failure becomes an empty list, so callers receive no names
                // instead of an exception.
                _cachedFontNames = Array.Empty<string>();
            }
            return _cachedFontNames;
        }
    }

    /// <summary>
    /// A null or empty list yields a fixed fallback name. Otherwise the first of four preferred
    /// names that appears in the list is returned, matched ignoring case but in the list's own
    /// spelling. Failing that, the list's first entry is returned.
    /// </summary>
    public static string PickDefaultFont(IReadOnlyList<string> names)
    {
        if (names == null || names.Count == 0) return "Arial";
        foreach (var candidate in new[] { "Arial", "Segoe UI", "Calibri", "Tahoma" })
        {
            var hit = names.FirstOrDefault(n => string.Equals(n, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(hit)) return hit;
        }
        return names[0];
    }

    /// <summary>One glyph cell with outer contour, hole contours and segment metadata.</summary>
    public sealed class GlyphCell
    {
        /// <summary>
        /// Closed outer ring of points. Bounding boxes, centring and scaling are computed from it,
        /// next to the segment lists.
        /// </summary>
        public List<(double X, double Y)> Outline { get; init; } = null!;
        /// <summary>
        /// Closed hole rings. Entry k here belongs with entry k of HoleSegments, because both lists
        /// are filled together.
        /// </summary>
        public List<List<(double X, double Y)>> Holes { get; init; } = null!;
        /// <summary>
        /// Lines and arcs tracing the outer contour, with a final closing line added by CloseLoop
        /// when the ends are apart.
        /// </summary>
        public List<BaselineSegment> OutlineSegments { get; init; } = null!;
        public List<List<BaselineSegment>> HoleSegments { get; init; } = null!;
    }

    /// <summary>One outline contour with its Bezier commands. <see cref="Cmds"/> carry the real cubic curves from the GDI path.</summary>
    private sealed class RawFigure
    {
        /// <summary>
        /// Flattened points: path points plus 12 samples per cubic, deduplicated and closed in
        /// Flush. Area, containment, crossing tests and character assignment all use these.
        /// </summary>
        public List<(double X, double Y)> Samples { get; } = [];
        /// <summary>
        /// Commands in path order. When no union is needed, CmdsToSegments fits these rather than
        /// the samples, so curves are fitted from real control points.
        /// </summary>
        public List<Cmd> Cmds { get; } = [];
    }

    /// <summary>One path command: a straight line or a cubic Bezier segment, for the glyph text.</summary>
    private readonly struct Cmd
    {
        public readonly bool IsCubic;
        public readonly (double X, double Y) P0, P1, P2, P3;
        /// <summary>
        /// A line stores its start in P0 and P1 and its end in P2 and P3, so P0 and P3 are the
        /// endpoints for both kinds of command.
        /// </summary>
        public static Cmd Line((double X, double Y) a, (double X, double Y) b) => new(false, a, a, b, b);
        public static Cmd Cubic((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3)
            => new(true, p0, p1, p2, p3);
        private Cmd(bool isCubic, (double, double) p0, (double, double) p1, (double, double) p2, (double, double) p3)
        {
            IsCubic = isCubic; P0 = p0; P1 = p1; P2 = p2; P3 = p3;
        }

        /// <summary>
        /// For a cubic, all four points are mapped. For a line, only the endpoints are mapped and
        /// the line is rebuilt, which keeps the P0/P1 and P2/P3 duplication.
        /// </summary>
        public Cmd Map(Func<(double, double), (double, double)> f)
            => IsCubic ? Cubic(f(P0), f(P1), f(P2), f(P3)) : Line(f(P0), f(P3));
    }

    /// <summary>Build glyph cells (figures sharing an outer contour).</summary>
    public static List<GlyphCell> Build(string text, string fontName, double letterHeightMm)
    {
        // Parsing, flipping, assigning figures to characters, joining per character, scaling and
        // centring all happen here, in that order. Scaling and centring act on the finished cells,
        // after segments have been fitted.
        var cells = new List<GlyphCell>();
        // Blank text or a letter height of 0.5 or less gives no cells. Trimming ensures index 0 of
        // work is never whitespace.
        if (string.IsNullOrWhiteSpace(text) || letterHeightMm <= 0.5) return cells;
        var work = text.Trim();

        // Figures arrive in path coordinates with y pointing down. Negating y below matches the
        // character boxes, which MeasureCharBounds flips the same way.
        var figures = ParseGlyphFigures(work, fontName);
        if (figures.Count == 0) return cells;
        TransformFigures(figures, p => (p.X, -p.Y));

        // Assign each outline contour to the character whose box contains its centre.
        var bounds = MeasureCharBounds(work, fontName, 1000f);
        // Any box wider than 0.5 units shows that measuring worked. If every box is still the zero
        // placeholder, all figures are joined as one group with no per-character split.
        bool fitted = bounds.Any(b => b.Right > b.Left + 0.5);
        if (!fitted)
        {
            var all = JoinGlyphFigures(figures);
            ScaleCellsToLetterHeight(all, letterHeightMm);
            CenterCells(all);
            return all;
        }

        // One bucket per character index. Whitespace buckets stay empty because the search below
        // skips whitespace.
        var perChar = new List<RawFigure>[work.Length];
        for (int i = 0; i < perChar.Length; i++) perChar[i] = new List<RawFigure>();
        foreach (var fig in figures)
        {
            if (fig.Samples.Count == 0)
                continue;
            // The centre is the plain mean of the samples, not an area centroid. The closing
            // duplicate point makes the first point count twice.
            double cx = fig.Samples.Average(p => p.X), cy = fig.Samples.Average(p => p.Y);
            // Starting owner at 0 is sound because the trimmed text never begins with whitespace.
            int owner = 0; double bestDist = double.PositiveInfinity;
            for (int i = 0; i < bounds.Count; i++)
            {
                if (char.IsWhiteSpace(work[i]))
                    continue;
                var (bl, bb, br, bt) = bounds[i];
                bool inside = cx >= bl && cx <= br && cy >= bb && cy <= bt;
                double dx = cx < bl ? bl - cx : (cx > br ? cx - br : 0);
                double dy = cy < bb ? bb - cy : (cy > bt ? cy - bt : 0);
                // A centre inside a box scores -1, which beats every outside distance. With
                // overlapping boxes the earlier character wins, since only a strictly smaller
                // score replaces the best. Example: centre (250, 300) against left 100, right 200,
                // bottom 0, top 700 gives dx 50, dy 0, distance 50.
                double dist = inside ? -1 : Math.Sqrt(dx * dx + dy * dy);
                if (dist < bestDist) { bestDist = dist; owner = i; }
            }
            perChar[owner].Add(fig);
        }

        // Joining per character means a contour of one letter can never become a hole of a
        // neighbouring letter.
        for (int i = 0; i < work.Length; i++)
        {
            if (char.IsWhiteSpace(work[i]))
                continue;
            var cellsForChar = JoinGlyphFigures(perChar[i]);
            cells.AddRange(cellsForChar);
        }

        if (cells.Count == 0) return cells;

        // One scale factor from the combined box keeps letters in proportion. Centring comes after
        // scaling so the offsets are in the final units.
        ScaleCellsToLetterHeight(cells, letterHeightMm);
        CenterCells(cells);
        return cells;
    }

    /// <summary>
    /// Returns new cells shifted by (dx, dy) and leaves the input untouched. Null cells or outlines
    /// are dropped, and null hole lists become empty. Segment lengths are kept, since a shift does
    /// not change them.
    /// </summary>
    public static List<GlyphCell> Translate(IReadOnlyList<GlyphCell>? cells, double dx, double dy)
    {
        var outList = new List<GlyphCell>();
        if (cells == null)
            return outList;
        foreach (var c in cells)
        {
            if (c?.Outline == null) continue;
            outList.Add(new GlyphCell
            {
                Outline = c.Outline.Select(p => (p.X + dx, p.Y + dy)).ToList(),
                Holes = (c.Holes ?? new List<List<(double, double)>>())
                    .Select(h => h.Select(p => (p.X + dx, p.Y + dy)).ToList()).ToList(),
                OutlineSegments = TranslateSegs(c.OutlineSegments, dx, dy),
                HoleSegments = (c.HoleSegments ?? new List<List<BaselineSegment>>()).Select(h => TranslateSegs(h, dx, dy)).ToList(),
            });
        }
        return outList;
    }

    public static bool TryAabb(IReadOnlyList<GlyphCell>? cells, out double minX, out double minY, out double maxX, out double maxY)
    {
        // The box covers outline points only, not holes. The method returns false when no outline
        // point was seen, and the out values then stay at the infinities.
        minX = minY = double.PositiveInfinity;
        maxX = maxY = double.NegativeInfinity;
        if (cells == null) return false;
        foreach (var cell in cells)
        {
            if (cell?.Outline == null) continue;
            foreach (var (x, y) in cell.Outline)
            {
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }
        }
        return minX <= maxX && minY <= maxY;
    }

    /// <summary>Map segments for the WebView preview (exact arcs/lines).</summary>
    public static List<object> MapPreviewSegments(IReadOnlyList<BaselineSegment>? segs)
    {
        // Each segment becomes an anonymous object with lower-case property names. Arcs with a
        // radius below 1e-9 are skipped, and any type other than "arc" is read as a line.
        var list = new List<object>();
        if (segs == null) return list;
        foreach (var s in segs)
        {
            if (s == null) continue;
            if (string.Equals(s.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                var a = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                if (a.Radius < 1e-9) continue;
                list.Add(new
                {
                    type = "arc",
                    start = new { x = a.Start.X, y = a.Start.Y },
                    end = new { x = a.End.X, y = a.End.Y },
                    center = new { x = a.Center.X, y = a.Center.Y },
                    radius = a.Radius,
                    sweep = PolygonContourProcessor.ArcSweepRadians(a),
                    cw = string.Equals(a.Direction, "clockwise", StringComparison.OrdinalIgnoreCase),
                });
            }
            else
            {
                var l = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
                list.Add(new
                {
                    type = "line",
                    start = new { x = l.Start.X, y = l.Start.Y },
                    end = new { x = l.End.X, y = l.End.Y },
                });
            }
        }
        return list;
    }

    // ── Glyph figure extraction ──────────────────────────────────────────

    /// <summary>Extract glyph outline figures using GDI+ path with native Bezier commands preserved.</summary>
    private static List<RawFigure> ParseGlyphFigures(string text, string fontName)
    {
        // Reads the GDI+ path point by point, so a figure ends at a start point, at a close flag
        // or at the end of the path.
        var results = new List<RawFigure>();
        FontFamily? family = null;
        // Only a family created here is disposed in finally; the shared generic family is left
        // alone.
        bool familyOwned = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(fontName))
            {
                family = new FontFamily(fontName);
                familyOwned = true;
            }
            else
            {
                family = FontFamily.GenericSansSerif;
            }
        }
        catch
        {
            // A font name that cannot be resolved falls back to the generic sans-serif family.
            family = FontFamily.GenericSansSerif;
            familyOwned = false;
        }

        try
        {
            using var path = new GraphicsPath(FillMode.Winding);
            // The typographic format is cloned so that the flag changes below do not alter the
            // shared static instance.
            using var proto = (StringFormat)StringFormat.GenericTypographic.Clone();
            proto.Alignment = StringAlignment.Near;
            proto.LineAlignment = StringAlignment.Near;
            proto.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.MeasureTrailingSpaces;
            try
            {
                // Em size 1000 at the origin matches MeasureCharBounds, so figures and character
                // boxes share one coordinate space.
                path.AddString(text, family!, (int)FontStyle.Regular, 1000f, new PointF(0f, 0f), proto);
            }
            catch
            {
                return results;
            }

            // Fewer than three points cannot enclose any area.
            if (path.PointCount < 3)
                return results;
            var points = path.PathPoints;
            var types = path.PathTypes;
            if (points == null || types == null || points.Length == 0)
                return results;

            RawFigure? fig = null;
            // Removes near-duplicate points and closes the ring by appending the first point if
            // needed. The figure is kept only with at least three samples and an absolute area of
            // at least 0.001. Either way fig is reset, so the next point starts fresh.
            void Flush()
            {
                if (fig == null) return;
                Deduplicate(fig.Samples);
                if (fig.Samples.Count >= 3)
                {
                    var a = fig.Samples[0]; var b = fig.Samples[^1];
                    if (a.X != b.X || a.Y != b.Y) fig.Samples.Add(fig.Samples[0]);
                    if (Math.Abs(PolygonOperations.PolygonArea(fig.Samples)) >= 0.001) results.Add(fig);
                }
                fig = null;
            }

            (double X, double Y) current = (0, 0);
            for (int i = 0; i < points.Length;)
            {
                // The low three bits give the point kind: 0 starts a figure, 1 is a line point and
                // 3 a Bezier point. Bit 0x80 marks the point that closes its subpath.
                byte t = types[i]; byte ptType = (byte)(t & 0x07);
                var p = ((double)points[i].X, (double)points[i].Y);
                if (ptType == 0) // MoveTo or start new figure
                {
                    Flush();
                    fig = new RawFigure();
                    fig.Samples.Add(p);
                    current = p;
                    i++;
                }
                else
                {
                    // Covers a path whose first point is not a start point, so commands still have
                    // a figure and a current point.
                    if (fig == null) fig = new RawFigure();
                    if (fig.Samples.Count == 0) { fig.Samples.Add(p); current = p; }
                    // A Bezier run takes three points: two control points and the end point. When
                    // fewer than two points follow, the point is treated as a line instead.
                    if (ptType == 3 && i + 2 < points.Length) // Bezier
                    {
                        var p1 = ((double)points[i].X, (double)points[i].Y);
                        var p2 = ((double)points[i + 1].X, (double)points[i + 1].Y);
                        var p3 = ((double)points[i + 2].X, (double)points[i + 2].Y);
                        fig.Cmds.Add(Cmd.Cubic(current, p1, p2, p3));
                        SampleCubic(fig.Samples, current, p1, p2, p3);
                        current = p3;
                        // The close flag sits on the third point of the cubic, so it is read there
                        // and not on the first point.
                        bool cf = (types[i + 2] & 0x80) != 0;
                        i += 3;
                        if (cf) Flush();
                    }
                    else // Line
                    {
                        fig.Cmds.Add(Cmd.Line(current, p));
                        fig.Samples.Add(p);
                        current = p;
                        bool close = (t & 0x80) != 0;
                        i++;
                        if (close) Flush();
                    }
                }
            }
            // Flushes the final figure when the path ends without a close flag.
            Flush();
        }
        catch
        {
            return results;
        }
        finally
        {
            // The family is disposed only after AddString has used it.
            if (familyOwned)
                family?.Dispose();
        }
        return results;
    }

    /// <summary>
    /// Appends 12 evenly spaced curve points at t = 1/12 … 1. t = 0 is skipped because the start
    /// point is already the last sample. Example: t = 0.0833, 0.1667, …, 1.0.
    /// </summary>
    private static void SampleCubic(List<(double X, double Y)> samples,
        (double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3)
    {
        const int Steps = 12;
        for (int i = 1; i <= Steps; i++)
            samples.Add(EvalCubic(p0, p1, p2, p3, i / (double)Steps));
    }

    /// <summary>Apply a coordinate transform to every figure's samples AND commands (the commands carry the real curves).</summary>
    private static void TransformFigures(List<RawFigure> figures, Func<(double X, double Y), (double X, double Y)> f)
    {
        // Mutates in place and maps samples and commands together, so the two views of a figure
        // stay in step.
        foreach (var fig in figures)
        {
            for (int i = 0; i < fig.Samples.Count; i++)
                fig.Samples[i] = f(fig.Samples[i]);
            for (int i = 0; i < fig.Cmds.Count; i++)
                fig.Cmds[i] = fig.Cmds[i].Map(f);
        }
    }

    private static void ScaleToLetterHeight(List<RawFigure> figures, double letterHeightMm)
    {
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        foreach (var fig in figures)
        foreach (var p in fig.Samples)
        {
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        double hPath = maxY - minY;
        if (hPath < 1e-6) return;
        double s = letterHeightMm / hPath;
        TransformFigures(figures, p => (p.X * s, p.Y * s));
    }

    private static void CenterAtOrigin(List<RawFigure> figures)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var fig in figures)
        foreach (var p in fig.Samples)
        {
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }
        if (minX > maxX) return;
        double cx = (minX + maxX) * 0.5, cy = (minY + maxY) * 0.5;
        TransformFigures(figures, p => (p.X - cx, p.Y - cy));
    }

    /// <summary>
    /// Removes every point within 1e-4 of its predecessor (squared distance below 1e-8). Walking
    /// backwards keeps RemoveAt from shifting unvisited indices. Example: (0,0), (0.00005,0), (1,0)
    /// becomes (0,0), (1,0).
    /// </summary>
    private static void Deduplicate(List<(double X, double Y)> pts)
    {
        if (pts == null || pts.Count < 2) return;
        for (int i = pts.Count - 1; i >= 1; i--)
        {
            double dx = pts[i].X - pts[i - 1].X, dy = pts[i].Y - pts[i - 1].Y;
            if (dx * dx + dy * dy < 1e-8) pts.RemoveAt(i);
        }
    }

    /// <summary>
    /// Figures that do not cross keep their Bezier commands and go straight to containment
    /// classification. Only crossing sets, such as overlapping strokes, are unioned.
    /// </summary>
    private static List<GlyphCell> JoinGlyphFigures(List<RawFigure> figs)
    {
        if (figs == null || figs.Count == 0)
            return new List<GlyphCell>();
        if (figs.Count == 1 || !FiguresCross(figs))
            return ClassifyOutlineHoles(figs);

        var polys = new List<List<(double X, double Y)>>();
        foreach (var figure in figs)
        {
            // The union works on sampled rings, so on this route the commands are lost and
            // segments are rebuilt from polylines.
            var ring = PolygonOperations.EnsureClosedCopy(figure.Samples, 1e-6, 3);
            if (ring != null && ring.Count >= 4)
                polys.Add(ring);
        }

        List<List<(double X, double Y)>> merged;
        try
        {
            // An exception from the union falls back to plain containment classification of the
            // original figures.
            merged = PolygonOperations.UnionPolygonsAll(polys);
        }
        catch
        {
            return ClassifyOutlineHoles(figs);
        }
        if (merged.Count == 0)
            return ClassifyOutlineHoles(figs);

        return ClassifyRings(merged);
    }

    /// <summary>True when two rings properly intersect each other rather than merely
    /// touching - for two separate capital "O" letters, which only touch tangentially
    /// at one point, this must be false, since letters that only touch stay separate
    /// letters and are not routed through the boolean union.</summary>
    private static bool FiguresCross(List<RawFigure> figs)
    {
        var rings = new List<List<(double X, double Y)>>();
        foreach (var f in figs)
        {
            var r = PolygonOperations.EnsureClosedCopy(f.Samples, 1e-6, 3);
            if (r != null && r.Count >= 4)
                rings.Add(r);
        }

        // Every pair of rings is compared, so the cost grows with the square of both the figure
        // count and the edge count. Rings that close to fewer than four points are left out.
        for (int i = 0; i < rings.Count; i++)
        for (int j = i + 1; j < rings.Count; j++)
            if (RingsProperlyCross(rings[i], rings[j]))
                return true;
        return false;
    }

    /// <summary>
    /// Returns true at the first proper crossing between any edge of a and any edge of b. Indices
    /// wrap with modulo, so an unclosed ring still gets its closing edge.
    /// </summary>
    private static bool RingsProperlyCross(List<(double X, double Y)> a, List<(double X, double Y)> b)
    {
        int na = EdgeCount(a), nb = EdgeCount(b);
        for (int i = 0; i < na; i++)
        {
            var p1 = a[i]; var p2 = a[(i + 1) % a.Count];
            // Skip the final edge-pair that just repeats the shared close/start vertex.
            if (a.Count > 1 && i == a.Count - 1)
            {
                var first = a[0]; var last = a[^1];
                if (first.X == last.X && first.Y == last.Y) continue;
            }
            for (int k = 0; k < nb; k++)
            {
                var p3 = b[k]; var p4 = b[(k + 1) % b.Count];
                if (ProperCross(p1, p2, p3, p4)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A ring whose last point repeats the first has Count - 1 edges. Otherwise each point starts
    /// one edge, with the last one wrapping to the first. Fewer than two points give none.
    /// </summary>
    private static int EdgeCount(List<(double X, double Y)> ring)
    {
        if (ring == null || ring.Count < 2) return 0;
        var a = ring[0]; var b = ring[^1];
        return (a.X == b.X && a.Y == b.Y) ? ring.Count - 1 : ring.Count;
    }

    /// <summary>Strict intersection test: the two segments genuinely cross in their
    /// interiors, not merely touch at an endpoint or run collinearly.</summary>
    private static bool ProperCross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        // Each pair of cross products shows on which side of one segment the ends of the other
        // lie, and both products must be strictly negative. Example: a (0,0), b (2,0), c (1,-1), d
        // (1,1) gives -2, 2, 2, -2, both products are -4, so the result is true. With c at (1,0),
        // cab is 0 and the test fails.
        double cab = Cross(b.X - a.X, b.Y - a.Y, c.X - a.X, c.Y - a.Y);
        double dab = Cross(b.X - a.X, b.Y - a.Y, d.X - a.X, d.Y - a.Y);
        double cdc = Cross(d.X - c.X, d.Y - c.Y, a.X - c.X, a.Y - c.Y);
        double cdd = Cross(d.X - c.X, d.Y - c.Y, b.X - c.X, b.Y - c.Y);
        return cab * dab < 0 && cdc * cdd < 0;
    }

    /// <summary>
    /// The z component of the 2D cross product. It is positive when the second vector lies
    /// counterclockwise from the first.
    /// </summary>
    private static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;

    /// <summary>Split a set of disconnected closed rings into separate glyph cells.
    /// Holes within each cell are the rings contained by that cell's own outer
    /// contour, the same containment rule as for raw figures.</summary>
    private static List<GlyphCell> ClassifyRings(List<List<(double X, double Y)>> rings)
    {
        // The wrapped figures carry no commands, so the segment lists produced by
        // ClassifyOutlineHoles come out empty and are replaced below by segments fitted to the
        // polylines.
        var classified = ClassifyOutlineHoles(
            rings.Select(r =>
            {
                var fig = new RawFigure();
                foreach (var p in r) fig.Samples.Add(p);
                return fig;
            }).ToList());

        var result = new List<GlyphCell>();
        foreach (var cell in classified)
        {
            result.Add(new GlyphCell
            {
                Outline = cell.Outline,
                Holes = cell.Holes,
                OutlineSegments = PolylineToSegments(cell.Outline),
                HoleSegments = (cell.Holes ?? new List<List<(double, double)>>())
                    .Select(PolylineToSegments).ToList(),
            });
        }

        return result;
    }

    /// <summary>Convert a closed polyline into line/arc segments, merging consecutive
    /// collinear/near-arc spans into single Line/Arc segments rather than one
    /// segment per vertex.</summary>
    private static List<BaselineSegment> PolylineToSegments(List<(double X, double Y)> ring)
    {
        var segs = new List<BaselineSegment>();
        // Under four points after closing cannot describe more than a degenerate loop, so no
        // segments are produced.
        var pts = PolygonOperations.EnsureClosedCopy(ring, 1e-6, 3);
        if (pts == null || pts.Count < 4)
            return segs;

        // The walk below assumes an open list; strip the duplicate closing point first.
        if (pts[0].X == pts[^1].X && pts[0].Y == pts[^1].Y)
            pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 3)
            return segs;

        int idx = 0;
        // The walk stops at the last point. The edge from the last point back to the first is
        // added by CloseLoop after merging.
        for (int i = 0; i < pts.Count - 1;)
        {
            // Greedily extend the span while it stays a straight line or still fits one arc.
            int best = i + 1;
            bool bestArc = false;
            double bestCx = 0, bestCy = 0, bestR = 0, bestAng = 0;
            bool bestCw = false;
            // A line test takes precedence over an arc test for the same span. The first span that
            // is neither stops growth, even if a longer span would fit again. Example: if spans
            // 0–2 and 0–3 are straight and 0–4 fits an arc but 0–5 fits nothing, one arc from
            // point 0 to point 4 is emitted.
            for (int j = i + 2; j < pts.Count; j++)
            {
                if (SpanIsLine(pts, i, j))
                {
                    best = j;
                    bestArc = false;
                    continue;
                }
                if (!SpanFitsArc(pts, i, j, out var ncx, out var ncy, out var nr, out var nang, out var ncw))
                    break;
                best = j;
                bestArc = true;
                bestCx = ncx;
                bestCy = ncy;
                bestR = nr;
                bestAng = nang;
                bestCw = ncw;
            }

            if (bestArc)
                EmitArc(pts[i], pts[best], (bestCx, bestCy), bestR, bestAng, bestCw, segs, ref idx);
            else
                EmitLine(pts[i], pts[best], segs, ref idx);
            // The next span starts at this span's end, so consecutive segments share endpoints.
            i = best;
        }

        // Merging renumbers indices to 0…n-1, so the closing line takes index n.
        segs = MergeAdjacentArcs(segs);
        int nextIdx = segs.Count;
        CloseLoop(segs, ref nextIdx);
        return segs;
    }

    /// <summary>Whether the points from <paramref name="i"/> to <paramref name="k"/> are well
    /// approximated by a single arc: fit a circle through three samples spread across the span,
    /// then require every interior sample to sit within tolerance of that circle.</summary>
    private static bool SpanFitsArc(List<(double X, double Y)> pts, int i, int k,
        out double cx, out double cy, out double r, out double ang, out bool cw)
    {
        cx = cy = r = ang = 0;
        cw = false;
        if (k <= i + 1) return false; // adjacent points form a straight line, not an arc span
        // The circle passes through the span's first, middle and last points, using integer
        // division. Example: i = 2, k = 9 gives mid = 5.
        int mid = (i + k) / 2;
        if (!TryCircle(pts[i], pts[mid], pts[k], out cx, out cy, out r, out ang, out cw))
            return false;
        if (ang > MaxArcSweep) return false;
        for (int m = i + 1; m < k; m++)
            if (Math.Abs(Dist(pts[m], (cx, cy)) - r) > ArcFitTolMm) return false;
        return true;
    }

    /// <summary>
    /// Every interior point must lie within ArcFitTolMm of the chord from i to k. A span with no
    /// interior points counts as straight.
    /// </summary>
    private static bool SpanIsLine(List<(double X, double Y)> pts, int i, int k)
    {
        var a = pts[i];
        var b = pts[k];
        for (int m = i + 1; m < k; m++)
            if (DistToSeg(pts[m], a, b) > ArcFitTolMm) return false;
        return true;
    }

    // ── Text-fit glyph measurement & scaling ─────────────────────────────

    /// <summary>Per-character bounding box of <paramref name="text"/> in user-unit
    /// space (left/bottom/right/top), using GDI+'s native string formatting
    /// and the same absolute <paramref name="emSize"/> used to draw the glyph path.
    /// MeasureCharacterRanges is capped at 32 ranges per call, so longer text is chunked.</summary>
    private static List<(double Left, double Bottom, double Right, double Top)>
        MeasureCharBounds(string text, string fontName, float emSize)
    {
        // One zero placeholder per character keeps the list length equal to the text length, and a
        // failure leaves all boxes at zero.
        var bounds = new List<(double, double, double, double)>();
        for (int i = 0; i < text.Length; i++)
            bounds.Add((0, 0, 0, 0));

        try
        {
            FontFamily? family;
            bool ownFamily = false;
            try
            {
                family = new FontFamily(fontName);
                ownFamily = true;
            }
            catch
            {
                family = FontFamily.GenericSansSerif;
            }

            try
            {
            // The small bitmap only supplies a Graphics object to measure with; nothing is drawn.
            using var bmp = new Bitmap(8, 8);
            using var g = Graphics.FromImage(bmp);
            g.PageUnit = GraphicsUnit.Pixel;
            // A world-unit font at the same em size as the path keeps boxes comparable with figure
            // coordinates.
            using var font = new Font(family, emSize, FontStyle.Regular, GraphicsUnit.World);
            using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces;
            var layout = new RectangleF(0, 0, 10_000_000, 10_000_000);

            const int BatchSize = 32;
            // Example: 70 characters are measured in batches covering indices 0–31, 32–63 and
            // 64–69.
            for (int start = 0; start < text.Length; start += BatchSize)
            {
                int count = Math.Min(BatchSize, text.Length - start);
                var ranges = new CharacterRange[count];
                for (int i = 0; i < count; i++)
                    ranges[i] = new CharacterRange(start + i, 1);
                format.SetMeasurableCharacterRanges(ranges);
                var regions = g.MeasureCharacterRanges(text, font, layout, format);
                // Regions come back in the order of the ranges, so region i belongs to character
                // start + i.
                for (int i = 0; i < regions.Length && start + i < bounds.Count; i++)
                {
                    var r = regions[i].GetBounds(g);
                    // GDI+ y is top-down; negate so +y is up.
                    bounds[start + i] = (r.Left, -r.Bottom, r.Right, -r.Top);
                }
            }
            }
            finally
            {
                if (ownFamily)
                    family?.Dispose();
            }
        }
        catch
        {
            // leave zero bounds -> caller degrades gracefully (whole-string scaling only)
        }

        return bounds;
    }

    private static double MeasureAdvance(string s, string fontName, float emSize)
    {
        try
        {
            FontFamily? family;
            bool ownFamily = false;
            try
            {
                family = new FontFamily(fontName);
                ownFamily = true;
            }
            catch
            {
                family = FontFamily.GenericSansSerif;
            }

            try
            {
            using var bmp = new Bitmap(8, 8);
            using var g = Graphics.FromImage(bmp);
            g.PageUnit = GraphicsUnit.Pixel;
            using var font = new Font(family, emSize, FontStyle.Regular, GraphicsUnit.World);
            using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.MeasureTrailingSpaces;
            var sz = g.MeasureString(s, font, new PointF(0, 0), format);
            return Math.Max(0f, sz.Width);
            }
            finally
            {
                if (ownFamily)
                    family?.Dispose();
            }
        }
        catch
        {
            return emSize * 0.5;
        }
    }

    /// <summary>Scale a set of glyph cells so their combined AABB height equals
    /// <paramref name="letterHeightMm"/> (a single uniform scale - no per-glyph
    /// stretching).</summary>
    private static void ScaleCellsToLetterHeight(List<GlyphCell> cells, double letterHeightMm)
    {
        // Example: a combined height of 716 units with 10 requested gives s ≈ 0.01397. The sweep
        // angles stay valid because scaling is uniform.
        if (!TryAabb(cells, out _, out double minY, out _, out double maxY)) return;
        double h = maxY - minY;
        if (h < 1e-6) return;
        double s = letterHeightMm / h;
        var scaled = new List<GlyphCell>();
        foreach (var cell in cells)
        {
            if (cell?.Outline == null) continue;
            scaled.Add(new GlyphCell
            {
                Outline = cell.Outline.Select(p => (p.X * s, p.Y * s)).ToList(),
                Holes = (cell.Holes ?? new List<List<(double, double)>>())
                    .Select(hole => hole.Select(p => (p.X * s, p.Y * s)).ToList()).ToList(),
                OutlineSegments = ScaleSegs(cell.OutlineSegments, s),
                HoleSegments = (cell.HoleSegments ?? new List<List<BaselineSegment>>())
                    .Select(hs => ScaleSegs(hs, s)).ToList(),
            });
        }
        // The list is refilled in place, so the caller's reference now holds the scaled cells.
        // Cells with a null outline are dropped.
        cells.Clear();
        cells.AddRange(scaled);
    }

    /// <summary>Center the whole set of glyph cells at the origin by AABB.</summary>
    private static void CenterCells(List<GlyphCell> cells)
    {
        // Moves the box centre to (0, 0). Example: x from -2 to 8 gives cx = 3, and every point
        // shifts by -3 to span -5…5.
        if (!TryAabb(cells, out double minX, out double minY, out double maxX, out double maxY)) return;
        double cx = (minX + maxX) * 0.5, cy = (minY + maxY) * 0.5;
        var moved = Translate(cells, -cx, -cy);
        cells.Clear();
        cells.AddRange(moved);
    }

    private static List<BaselineSegment> ScaleSegs(List<BaselineSegment> segs, double s)
    {
        // Multiplies coordinates, radius and both stored lengths by s. Sweep and direction stay,
        // since a uniform scale leaves them unchanged. The index is kept, and any type other than
        // "arc" is read as a line.
        var result = new List<BaselineSegment>();
        if (segs == null) return result;
        foreach (var seg in segs)
        {
            if (seg == null) continue;
            if (string.Equals(seg.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                var a = JsonSerializer.Deserialize<ArcSegment>(seg.Geometry);
                a.Start = new() { X = a.Start.X * s, Y = a.Start.Y * s };
                a.End = new() { X = a.End.X * s, Y = a.End.Y * s };
                a.Center = new() { X = a.Center.X * s, Y = a.Center.Y * s };
                a.Radius *= s;
                result.Add(new BaselineSegment { Type = "arc", Geometry = JsonSerializer.SerializeToElement(a), Length = seg.Length * s, Index = seg.Index });
            }
            else
            {
                var l = JsonSerializer.Deserialize<LineSegment>(seg.Geometry);
                l.Start = new() { X = l.Start.X * s, Y = l.Start.Y * s };
                l.End = new() { X = l.End.X * s, Y = l.End.Y * s };
                l.Length *= s;
                result.Add(new BaselineSegment { Type = "line", Geometry = JsonSerializer.SerializeToElement(l), Length = seg.Length * s, Index = seg.Index });
            }
        }
        return result;
    }

    // ── Hole classification (fallback path) ──────────────────────────────

    private static List<GlyphCell> ClassifyOutlineHoles(List<RawFigure> figures)
    {
        // Rings with an area below 1 are dropped. Sorting by descending area guarantees that any
        // container is registered before anything smaller it could hold.
        var polys = figures
            .Select(f =>
            {
                var ring = PolygonOperations.EnsureClosedCopy(f.Samples, 1e-6, 3) ?? f.Samples;
                return (Fig: f, Poly: ring,
                    Area: Math.Abs(PolygonOperations.PolygonArea(ring)),
                    Centroid: PolygonOperations.PolygonCentroid(ring));
            })
            .Where(x => x.Area >= 1)
            .OrderByDescending(x => x.Area)
            .ToList();

        // Only rings that became outer contours are candidates as containers.
        var rings = new List<(RawFigure Outer, List<(double X, double Y)> Poly, List<RawFigure> Holes, double Area)>();
        foreach (var item in polys)
        {
            int bestIdx = -1;
            double bestArea = double.PositiveInfinity;
            for (int i = 0; i < rings.Count; i++)
            {
                // A candidate must be strictly larger and hold at least 90% of the item's points.
                // Among the candidates the smallest wins, so the tightest enclosing outer contour
                // takes the hole.
                if (rings[i].Area <= item.Area) continue;
                if (!RingContains(rings[i].Poly, item.Poly)) continue;
                if (rings[i].Area < bestArea)
                {
                    bestArea = rings[i].Area;
                    bestIdx = i;
                }
            }

            // A ring with no container starts a new cell as an outer contour.
            if (bestIdx >= 0)
                rings[bestIdx].Holes.Add(item.Fig);
            else
                rings.Add((item.Fig, item.Poly, new List<RawFigure>(), item.Area));
        }

        var cells = new List<GlyphCell>();
        foreach (var ring in rings)
        {
            // Outer rings that close to fewer than four points are skipped together with their
            // holes.
            var outerClosed = PolygonOperations.EnsureClosedCopy(ring.Poly, 1e-6, 3);
            if (outerClosed == null || outerClosed.Count < 4) continue;

            var holes = new List<List<(double X, double Y)>>();
            var holeSegs = new List<List<BaselineSegment>>();
            foreach (var hf in ring.Holes)
            {
                var hc = PolygonOperations.EnsureClosedCopy(hf.Samples, 1e-6, 3);
                if (hc != null && hc.Count >= 4)
                {
                    holes.Add(hc);
                    // Each hole ring and its segments are added together, keeping Holes and
                    // HoleSegments index-aligned.
                    holeSegs.Add(CmdsToSegments(hf.Cmds));
                }
            }

            cells.Add(new GlyphCell
            {
                Outline = outerClosed,
                Holes = holes,
                OutlineSegments = CmdsToSegments(ring.Outer.Cmds),
                HoleSegments = holeSegs,
            });
        }

        return cells;
    }

    /// <summary>Convert a figure's real Bezier commands (from GDI) into segments: cubics are fitted through actual curve points (exact arcs where possible).</summary>
    private static List<BaselineSegment> CmdsToSegments(List<Cmd>? cmds)
    {
        // A null command list gives an empty result. Lines are emitted directly, dropping any
        // shorter than MinSegMm, and cubics go through recursive fitting.
        var segs = new List<BaselineSegment>();
        if (cmds == null) return segs;
        int idx = 0;
        foreach (var cmd in cmds)
        {
            if (!cmd.IsCubic)
                EmitLine(cmd.P0, cmd.P3, segs, ref idx);
            else
                FitCubic(cmd.P0, cmd.P1, cmd.P2, cmd.P3, segs, ref idx, depth: 0);
        }
        // Merge arc fragments back into single arcs before closing the loop.
        segs = MergeAdjacentArcs(segs);
        int nextIdx = segs.Count;
        CloseLoop(segs, ref nextIdx);
        return segs;
    }

    // ── Adjacent-arc merge ───────────────────────────────────────────────

    /// <summary>
    /// Fit one circle through the first, middle and last of <paramref name="pts"/> and report
    /// whether it runs in the expected direction, stays below the maximum sweep and keeps every
    /// point within tolerance.
    /// </summary>
    private static bool TryFitArcThrough(List<(double X, double Y)> pts, bool expectCw,
        out double cx, out double cy, out double r, out double ang)
    {
        cx = cy = r = ang = 0;
        if (pts == null || pts.Count < 3) return false;
        // Fits the circle through the first point, the point at index Count/2 and the last point.
        // For five points that is index 2. All points, endpoints included, must stay within
        // tolerance.
        var fp = pts[0]; var lp = pts[^1]; var mp = pts[pts.Count / 2];
        if (!TryCircle(fp, mp, lp, out cx, out cy, out r, out ang, out var cw))
            return false;
        if (cw != expectCw) return false;
        if (ang > MaxArcSweep) return false;
        foreach (var p in pts)
            if (Math.Abs(Dist(p, (cx, cy)) - r) > ArcFitTolMm) return false;
        return true;
    }

    private static (double X, double Y) ArcSample(double cx, double cy, double r, (double X, double Y) a,
        (double X, double Y) b, bool cw, double t)
    {
        // The sweep is measured in the direction of travel within [0, 2π), and t moves along it.
        // Example: centre (0,0), r 1, a (1,0), b (0,1): counterclockwise, t 0.5 gives (0.707,
        // 0.707); clockwise, the sweep is 3π/2 and the result is (-0.707, -0.707).
        double a0 = Math.Atan2(a.Y - cy, a.X - cx), a1 = Math.Atan2(b.Y - cy, b.X - cx);
        double sweep = cw ? Wrap2Pi(a0 - a1) : Wrap2Pi(a1 - a0);
        double ang = cw ? a0 - t * sweep : a0 + t * sweep;
        return (cx + r * Math.Cos(ang), cy + r * Math.Sin(ang));
    }

    private static bool TryReadArc(BaselineSegment? s, out (double X, double Y) start, out (double X, double Y) end,
        out double cx, out double cy, out double r, out double ang, out bool cw)
    {
        // Returns false for a non-arc, a radius below MinSegMm, failed deserialisation or a sweep
        // of 0.0001 or less, so the merge passes such segments through unchanged.
        start = end = (0, 0);
        cx = cy = r = ang = 0;
        cw = false;
        if (s == null || !string.Equals(s.Type, "arc", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            var a = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
            if (a == null || a.Radius < MinSegMm) return false;
            start = (a.Start.X, a.Start.Y);
            end = (a.End.X, a.End.Y);
            cx = a.Center.X;
            cy = a.Center.Y;
            r = a.Radius;
            ang = PolygonContourProcessor.ArcSweepRadians(a);
            cw = string.Equals(a.Direction, "clockwise", StringComparison.OrdinalIgnoreCase);
            return ang > 0.0001;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Merge runs of consecutive arcs with the same direction whose ends meet within tolerance
    /// into a single arc, as long as one circle fits all of their sample points. Indices are
    /// renumbered afterwards.
    /// </summary>
    private static List<BaselineSegment> MergeAdjacentArcs(List<BaselineSegment> segs)
    {
        // Fewer than two segments cannot be merged, and the list is returned unchanged.
        if (segs == null || segs.Count < 2) return segs ?? new List<BaselineSegment>();
        var input = segs;
        var result = new List<BaselineSegment>();
        int i = 0;
        while (i < input.Count)
        {
            if (!TryReadArc(input[i], out var a0, out var a1, out var cx, out var cy, out var r, out var ang, out var cw))
            {
                result.Add(input[i]);
                i++;
                continue;
            }

            // Grow the group greedily; commit the widest span that can be validated.
            var pts = new List<(double X, double Y)>
            {
                // The group's point set is seeded with the arc's start, its true midpoint and its
                // end. Each later arc adds its own midpoint and end.
                a0,
                ArcSample(cx, cy, r, a0, a1, cw, 0.5),
                a1
            };
            int bestEnd = i;
            bool bestVerified = false;
            double bestCx = 0, bestCy = 0, bestR = 0, bestAng = 0;
            for (int j = i + 1; j < input.Count; j++)
            {
                // Growth stops at the first segment that is not an arc, turns the other way, or
                // starts more than ArcFitTolMm from the current end.
                if (!TryReadArc(input[j], out var b0, out var b1, out var cx2, out var cy2, out var r2, out _, out var cw2)
                    || cw2 != cw || Dist(pts[^1], b0) > ArcFitTolMm)
                    break;

                var extended = new List<(double X, double Y)>(pts)
                {
                    ArcSample(cx2, cy2, r2, b0, b1, cw2, 0.5),
                    b1
                };
                // One circle must pass all collected points in the same direction. Otherwise the
                // group stays at its last verified size.
                if (!TryFitArcThrough(extended, cw, out var nx, out var ny, out var nr, out var nang))
                    break;
                pts = extended;
                bestEnd = j;
                bestVerified = true;
                bestCx = nx; bestCy = ny; bestR = nr; bestAng = nang;
            }

            if (bestVerified)
            {
                int mi2 = result.Count;
                // The merged arc runs from the first start to the last end on the refitted circle.
                // Its index is overwritten by the renumbering below.
                EmitArc(a0, pts[^1], (bestCx, bestCy), bestR, bestAng, cw, result, ref mi2);
            }
            else
                result.Add(input[i]);

            // Skips every arc absorbed into the group, or only the current one if nothing merged.
            i = bestEnd + 1;
        }

        // Renumbers sequentially, because merging shortens the list and EmitArc indices were
        // provisional.
        for (int k = 0; k < result.Count; k++)
            result[k].Index = k;
        return result;
    }

    // ── Segment conversion from flattened polylines ──────────────────────

    private static void CloseLoop(List<BaselineSegment> segs, ref int idx)
    {
        // Adds a straight closing line from the last segment's end to the first segment's start
        // when they lie at least MinSegMm apart. Unreadable segments leave the loop as is.
        if (segs == null || segs.Count == 0) return;
        if (!TrySegEnds(segs[0], out var first, out _)) return;
        if (!TrySegEnds(segs[^1], out _, out var last)) return;
        if (Dist(first, last) < MinSegMm) return;
        EmitLine(last, first, segs, ref idx);
    }

    private static bool TrySegEnds(BaselineSegment? s, out (double X, double Y) start, out (double X, double Y) end)
    {
        // Any type other than "arc" is read as a line. A deserialisation failure returns false,
        // and CloseLoop then adds nothing.
        start = end = (0, 0);
        if (s == null) return false;
        try
        {
            if (string.Equals(s.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                var a = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                start = (a.Start.X, a.Start.Y);
                end = (a.End.X, a.End.Y);
            }
            else
            {
                var l = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
                start = (l.Start.X, l.Start.Y);
                end = (l.End.X, l.End.Y);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ── Bezier curve fitting ─────────────────────────────────────────────

    private static void FitCubic((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3,
        List<BaselineSegment> segs, ref int idx, int depth)
    {
        // A cubic whose ends nearly coincide and whose control points hug them is treated as empty
        // and emits nothing.
        if (Dist(p0, p3) < MinSegMm && Dist(p0, p1) < ArcFitTolMm && Dist(p2, p3) < ArcFitTolMm)
            return;

        // Control points within tolerance of the chord mean the curve is flat enough for one line.
        if (IsAlmostLine(p0, p1, p2, p3))
        {
            EmitLine(p0, p3, segs, ref idx);
            return;
        }

        // The circle goes through both ends and the curve's t = 0.5 point. It is accepted only
        // below MaxArcSweep and when the intermediate samples also fit.
        var mid = EvalCubic(p0, p1, p2, p3, 0.5);
        if (TryCircle(p0, mid, p3, out var cx, out var cy, out var r, out var ang, out var cw)
            && ang <= MaxArcSweep && CubicFitsArc(p0, p1, p2, p3, cx, cy, r))
        {
            EmitArc(p0, p3, (cx, cy), r, ang, cw, segs, ref idx);
            return;
        }

        // Depth 8 caps the subdivision: one cubic yields at most 256 pieces, and pieces still
        // unfit at that depth become lines.
        if (depth >= 8)
        {
            EmitLine(p0, p3, segs, ref idx);
            return;
        }

        // Splitting at t = 0.5 and fitting the left half first keeps the emitted segments in curve
        // order.
        SplitCubic(p0, p1, p2, p3, out var l0, out var l1, out var l2, out var l3,
            out var r0, out var r1, out var r2, out var r3);
        FitCubic(l0, l1, l2, l3, segs, ref idx, depth + 1);
        FitCubic(r0, r1, r2, r3, segs, ref idx, depth + 1);
    }

    /// <summary>
    /// Both control points must lie within ArcFitTolMm of the chord from p0 to p3.
    /// </summary>
    private static bool IsAlmostLine((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3)
        => DistToSeg(p1, p0, p3) <= ArcFitTolMm && DistToSeg(p2, p0, p3) <= ArcFitTolMm;

    private static bool CubicFitsArc((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3,
        double cx, double cy, double r)
    {
        // Checks the seven points t = 1/8 … 7/8. The endpoints and t = 0.5 lie on the circle by
        // construction.
        for (int i = 1; i <= 7; i++)
        {
            var p = EvalCubic(p0, p1, p2, p3, i / 8.0);
            if (Math.Abs(Dist(p, (cx, cy)) - r) > ArcFitTolMm) return false;
        }
        return true;
    }

    // ── Geometry helpers ─────────────────────────────────────────────────

    private static bool TryCircle((double X, double Y) a, (double X, double Y) b, (double X, double Y) c,
        out double cx, out double cy, out double r, out double ang, out bool cw)
    {
        cx = cy = r = ang = 0;
        cw = false;
        // den is zero when the three points are collinear, and then no circle exists. Example: a
        // (1,0), b (0,1), c (-1,0) gives den 4, centre (0,0) and r 1.
        double den = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(den) < 1e-12) return false;
        double a2 = a.X * a.X + a.Y * a.Y;
        double b2 = b.X * b.X + b.Y * b.Y;
        double c2 = c.X * c.X + c.Y * c.Y;
        cx = (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / den;
        cy = (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / den;
        r = Dist(a, (cx, cy));
        // Radii under 0.2 or over one million are rejected, as are ends closer than MinSegMm.
        if (r < 0.2 || r > 1000000) return false;
        if (Dist(a, c) < MinSegMm) return false;
        // When b lies within ArcFitTolMm of the chord, the span is nearly straight, so it is
        // rejected in favour of a line.
        if (DistToSeg(b, a, c) <= ArcFitTolMm) return false;

        double a0 = Math.Atan2(a.Y - cy, a.X - cx);
        double am = Math.Atan2(b.Y - cy, b.X - cx);
        double a1 = Math.Atan2(c.Y - cy, c.X - cx);
        double dCcw = Wrap2Pi(a1 - a0);
        // If b's counterclockwise angle from a falls within a's counterclockwise angle to c, the
        // arc runs counterclockwise; otherwise it runs clockwise with the complementary sweep.
        // Example (1,0), (0,1), (-1,0): am π/2 ≤ dCcw π, so counterclockwise with sweep π, which
        // the callers then reject as above 0.99π.
        if (Wrap2Pi(am - a0) <= dCcw + 1e-9)
        {
            cw = false;
            ang = dCcw;
        }
        else
        {
            cw = true;
            ang = Wrap2Pi(a0 - a1);
        }
        return ang > 0.0001;
    }

    /// <summary>
    /// Brings an angle into [0, 2π) by adding or removing whole turns. Example: -π/2 becomes 3π/2.
    /// </summary>
    private static double Wrap2Pi(double a)
    {
        while (a < 0) a += Math.PI * 2;
        while (a >= Math.PI * 2) a -= Math.PI * 2;
        return a;
    }

    /// <summary>
    /// De Casteljau split at t = 0.5. Both halves share p0123, the curve point at t = 0.5, so the
    /// pieces join exactly.
    /// </summary>
    private static void SplitCubic((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3,
        out (double X, double Y) l0, out (double X, double Y) l1, out (double X, double Y) l2, out (double X, double Y) l3,
        out (double X, double Y) r0, out (double X, double Y) r1, out (double X, double Y) r2, out (double X, double Y) r3)
    {
        (double X, double Y) p01 = Mid(p0, p1), p12 = Mid(p1, p2), p23 = Mid(p2, p3);
        (double X, double Y) p012 = Mid(p01, p12), p123 = Mid(p12, p23), p0123 = Mid(p012, p123);
        l0 = p0; l1 = p01; l2 = p012; l3 = p0123;
        r0 = p0123; r1 = p123; r2 = p23; r3 = p3;
    }

    private static (double X, double Y) Mid((double X, double Y) a, (double X, double Y) b)
        => ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);

    private static (double X, double Y) EvalCubic((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, double t)
    {
        // Bernstein weights for the cubic. At t = 0.5 they are 1/8, 3/8, 3/8 and 1/8.
        double mt = 1 - t;
        double mt2 = mt * mt, t2 = t * t;
        double f0 = mt2 * mt, f1 = 3 * mt2 * t, f2 = 3 * mt * t2, f3 = t2 * t;
        return (f0 * p0.X + f1 * p1.X + f2 * p2.X + f3 * p3.X,
                f0 * p0.Y + f1 * p1.Y + f2 * p2.Y + f3 * p3.Y);
    }

    /// <summary>A ring is a hole of the outer ring when (nearly) all of its points lie inside the outer ring.</summary>
    private static bool RingContains(List<(double X, double Y)> outer, List<(double X, double Y)> inner)
    {
        if (outer == null || inner == null || inner.Count < 2)
            return false;
        // Every inner point counts, including a closing duplicate, and 90% must lie inside.
        // Example: 40 points need at least 36 hits, which tolerates points on or just over the
        // outer boundary.
        int hits = 0, total = 0;
        foreach (var p in inner)
        {
            total++;
            if (PolygonOperations.PointInPolygon(outer, p.X, p.Y)) hits++;
        }
        return total > 0 && hits >= total * 0.9;
    }

    private static double Dist((double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double DistToSeg((double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double L2 = dx * dx + dy * dy;
        if (L2 < 1e-18) return Dist(p, a);
        // t is the projection of p onto the line. Clamping it to [0, 1] measures to the nearer
        // endpoint beyond the segment, and a degenerate segment measures to a.
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / L2;
        t = Math.Clamp(t, 0, 1);
        return Dist(p, (a.X + t * dx, a.Y + t * dy));
    }

    private static void EmitLine((double X, double Y) a, (double X, double Y) b, List<BaselineSegment> segs, ref int idx)
    {
        double len = Dist(a, b);
        // Lines shorter than MinSegMm are dropped without consuming an index, so indices stay
        // consecutive.
        if (len < MinSegMm) return;
        var s = new BaselinePoint2D { X = a.X, Y = a.Y };
        var e = new BaselinePoint2D { X = b.X, Y = b.Y };
        segs.Add(new BaselineSegment
        {
            Type = "line",
            Geometry = JsonSerializer.SerializeToElement(new LineSegment { Start = s, End = e, Length = len, Type = "line" }),
            Length = len,
            Index = idx++
        });
    }

    private static void EmitArc((double X, double Y) a, (double X, double Y) b, (double X, double Y) c,
        double r, double ang, bool cw, List<BaselineSegment> segs, ref int idx)
    {
        // A tiny radius or sweep degrades to a straight line between the same endpoints.
        if (r < MinSegMm || ang < 0.0001)
        {
            EmitLine(a, b, segs, ref idx);
            return;
        }
        var center = new BaselinePoint2D { X = c.X, Y = c.Y };
        var s = new BaselinePoint2D { X = a.X, Y = a.Y };
        var e = new BaselinePoint2D { X = b.X, Y = b.Y };
        var arc = new ArcSegment
        {
            Center = center,
            Start = s,
            End = e,
            Radius = r,
            ArcAngleRadians = ang,
            Direction = cw ? "clockwise" : "counterclockwise",
            Type = "arc",
        };
        // Length is the arc length r·ang. Example: r 2 and ang π/2 give about 3.1416.
        segs.Add(new BaselineSegment
        {
            Type = "arc",
            Geometry = JsonSerializer.SerializeToElement(arc),
            Length = r * ang,
            Index = idx++
        });
    }

    private static List<BaselineSegment> TranslateSegs(List<BaselineSegment>? segs, double dx, double dy)
    {
        // Shifts endpoints and arc centres only. Radius, sweep, lengths and index are kept, and
        // any type other than "arc" is read as a line.
        var result = new List<BaselineSegment>();
        if (segs == null) return result;
        foreach (var s in segs)
        {
            if (s == null) continue;
            if (string.Equals(s.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                var a = JsonSerializer.Deserialize<ArcSegment>(s.Geometry);
                a.Start = Shift(a.Start, dx, dy);
                a.End = Shift(a.End, dx, dy);
                a.Center = Shift(a.Center, dx, dy);
                result.Add(new BaselineSegment { Type = "arc", Geometry = JsonSerializer.SerializeToElement(a), Length = s.Length, Index = s.Index });
            }
            else
            {
                var l = JsonSerializer.Deserialize<LineSegment>(s.Geometry);
                l.Start = Shift(l.Start, dx, dy);
                l.End = Shift(l.End, dx, dy);
                result.Add(new BaselineSegment { Type = "line", Geometry = JsonSerializer.SerializeToElement(l), Length = s.Length, Index = s.Index });
            }
        }
        return result;
    }

    /// <summary>
    /// Returns a new point, leaving the deserialised original unchanged.
    /// </summary>
    private static BaselinePoint2D Shift(BaselinePoint2D p, double dx, double dy) => new() { X = p.X + dx, Y = p.Y + dy };
}
