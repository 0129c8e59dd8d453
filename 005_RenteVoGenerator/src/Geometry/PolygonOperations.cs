using RenteVo.Generator.Models;
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Generator.Geometry;

public static partial class PolygonOperations
{
    // ------------------------------------------------------------------
    // RecoverSharpContour – scharfe Außenecken aus der Kontur rekonstruieren
    //
    // Die Kontur wird in Seiten-Runs (gerade Kantenfolgen) und Übergänge
    // (Bögen, Fasen, kurze Kanten) zerlegt. Jede Seite erhält eine
    // Führungsgerade; benachbarte Führungsgeraden werden geschnitten und
    // ergeben die Außenecke. Ist der Schnittpunkt unplausibel, bleibt der
    // Übergang unverändert erhalten.
    // ------------------------------------------------------------------

    /// <summary>
    /// Rekonstruiert die scharfen Außenecken einer Kontur aus Seiten-Runs
    /// und dem Schnitt ihrer Führungsgeraden.
    /// </summary>
    /// <param name="poly">
    /// Kontur (geschlossen oder offen); Kreisbögen sind bereits als
    /// Polylinien-Segmente enthalten.
    /// </param>
    /// <param name="edgeIsArc">
    /// Optional: Segmenttyp je Kante (true = Bogen, false = gerade Kante;
    /// Index i ↔ Kante poly[i] → poly[i+1]). Enthält er mindestens einen
    /// Bogen, bestimmt er die Seiten-Runs; sonst greift die Kollinearitätsprüfung.
    /// </param>
    /// <param name="collinearTolMm">Maximale Quer-Abweichung für „gerade Linie" zwischen den Stützpunkten einer Seite.</param>
    /// <param name="minSideLengthMm">Mindestlänge eines Seiten-Runs (kürzere gelten als Übergang).</param>
    /// <param name="maxFilletRadiusMm">Maximaler Eckenradius eines zu ersetzenden Bogenübergangs.</param>
    /// <param name="maxCornerReachMm">Maximaler Abstand der rekonstruierten Ecke zu den Übergangsenden.</param>
    /// <param name="maxParallelAngleRad">Unterhalb dieses Winkels gelten zwei Seiten als parallel (keine Ecke).</param>
    public static SharpContourResult RecoverSharpContour(
        List<(double, double)> poly,
        IReadOnlyList<bool>? edgeIsArc = null,
        double collinearTolMm = 1.0,
        double minSideLengthMm = 200.0,
        double maxFilletRadiusMm = 1000.0,
        double maxCornerReachMm = 1500.0,
        double maxParallelAngleRad = 0.05)
    {
        // A failed result keeps Polygon unset and names the first failed check in FailureReason;
        // callers must test FailureReason or Polygon before using the output.
        var result = new SharpContourResult();
        // Fewer than four input points cannot yield two sides plus a corner after a closing
        // duplicate is dropped, so the work is skipped.
        if (poly == null || poly.Count < 4)
        {
            result.FailureReason = "contour<4pts";
            return result;
        }

        // Fast-Duplikate entfernen; der Kantentyp des verbleibenden Punkts
        // wird durch den der späteren Kante ersetzt.
        var ring = new List<(double X, double Y)>(poly.Count);
        var ringIsArc = new List<bool>(poly.Count);
        for (var i = 0; i < poly.Count; i++)
        {
            // A missing or too short edgeIsArc list counts every edge as straight, so a partial
            // list is accepted without error.
            var isArc = edgeIsArc != null && i < edgeIsArc.Count && edgeIsArc[i];
            // When two points merge, the surviving point takes the edge type of the later edge,
            // because the edge leaving the merged spot is the later one.
            if (ring.Count > 0 && DistanceBetweenPoints(ring[ring.Count - 1], poly[i]) <= AxisAlignedEpsilonRad)
            {
                ringIsArc[ringIsArc.Count - 1] = isArc;
                continue;
            }
            ring.Add(poly[i]);
            ringIsArc.Add(isArc);
        }
        // A closed input repeats its first point at the end; the loop strips that copy and any
        // near copies so the ring is handled as open with N distinct vertices.
        while (ring.Count > 1 && DistanceBetweenPoints(ring[0], ring[ring.Count - 1]) <= AxisAlignedEpsilonRad)
        {
            ring.RemoveAt(ring.Count - 1);
            ringIsArc.RemoveAt(ringIsArc.Count - 1);
        }

        var N = ring.Count;
        if (N < 3)
        {
            result.FailureReason = "ring<3pts";
            return result;
        }

        // ------------------------------------------------------------------
        // Segmenttypen: werden nur verwendet, wenn mindestens eine Kante als
        // Bogen gemeldet ist; sonst Kollinearitäts-Heuristik.
        // ------------------------------------------------------------------
        bool[]? edgeArcKind = null;
        if (edgeIsArc != null)
        {
            // An edgeIsArc list that holds only false values carries no information, so the
            // collinearity heuristic is used as if no list were passed.
            if (ringIsArc.Any(b => b))
            {
                edgeArcKind = ringIsArc.ToArray();
                result.UsedSegmentKinds = true;
            }
        }

        // ------------------------------------------------------------------
        // Schritt 1: Kantenlauf-Segmente als scharfe Seiten-Kandidaten
        // ------------------------------------------------------------------
        int start = SharpestTurnIndex(ring);
        // Starting at a change of edge type keeps a straight run from being split across the ring
        // seam; with no change at all the sharpest-turn start is kept.
        if (edgeArcKind != null)
        {
            // Start an der ersten Stelle, an der der Kantentyp wechselt
            var eLen = ring.Count;
            for (var c = 0; c < eLen; c++)
            {
                if (edgeArcKind[(c - 1 + eLen) % eLen] != edgeArcKind[c])
                {
                    start = c;
                    break;
                }
            }
        }

        // Ring in Runs zerlegen (Bogenkanten einzeln, gerade Kanten zusammengefasst)
        var runs = new List<(int From, int To, bool IsLineSegment)>();
        var idx = start;
        var visited = 0;
        // Each pass consumes the edges from idx to end, and visited counts them so the ring is
        // walked exactly once, whatever run sizes come out.
        while (visited < N)
        {
            bool currentArc = edgeArcKind != null && edgeArcKind[idx];
            int end;
            if (currentArc)
            {
                end = (idx + 1) % N;
            }
            else
            {
                end = ExtendCollinearRunTyped(ring, idx, collinearTolMm, edgeArcKind);
            }
            int visitedEnd = (end - idx + N) % N;
            // An end equal to idx means the run wrapped the whole ring, so it covers all N edges
            // rather than zero.
            if (visitedEnd == 0) visitedEnd = N;
            // The last run may reach past the start vertex; it is cut back to end at start so no
            // edge is counted twice and the runs tile the ring exactly.
            if (visited + visitedEnd > N)
            {
                // Ring überlappt sich im letzten Teilstück: Rest-Run auf Ring-Ende
                end = start;
                visitedEnd = N - visited;
            }
            visited += visitedEnd;
            var lineL = RingPathLength(ring, idx, end);
            // Without edge types, a straight run must also have one edge of at least 40 % of its
            // length. Example: a 500 mm run built from many 20 mm pieces is rejected, since these
            // are likely to be a faceted arc.
            var lineOk = !currentArc && lineL >= minSideLengthMm
                         && (edgeArcKind != null
                             || LongestRingEdge(ring, idx, end, out _) >= 0.4 * lineL);
            runs.Add((idx, end, lineOk));
            idx = end;
        }
        var lineRuns = runs.Where(r => r.IsLineSegment).ToList();
        // At least two sides are needed, because each corner is formed by intersecting two
        // neighbouring side lines.
        if (lineRuns.Count < 2)
        {
            result.FailureReason = $"sides={lineRuns.Count}";
            return result;
        }

        // ------------------------------------------------------------------
        // Schritt 2: je Seiten-Run die Führungsgerade (längste enthaltene Kante)
        // ------------------------------------------------------------------
        var sideLines = new List<CollinearSide>(lineRuns.Count);
        foreach (var run in lineRuns)
        {
            var fit = FitSideLineByLongestEdge(ring, run.From, run.To);
            if (!fit.HasValue) { result.FailureReason = "degenerateSide"; return result; }
            // Richtungssinn am Seitenlauf ausrichten (vorwärts im Ring)
            var dir = fit.Value.Direction;
            var runDx = ring[run.To].X - ring[run.From].X;
            var runDy = ring[run.To].Y - ring[run.From].Y;
            // The fitted direction can point either way along the edge; flipping it to match the
            // walking order keeps the behind/ahead tests and the turn sign valid.
            if (dir.X * runDx + dir.Y * runDy < 0)
            {
                dir = (-dir.X, -dir.Y);
            }

            sideLines.Add(new CollinearSide(fit.Value.Point, dir));
            result.Sides.Add(((ring[run.From].X, ring[run.From].Y),
                              (ring[run.To].X, ring[run.To].Y)));
            result.SideVertexRanges.Add((run.From, run.To));
        }

        // ------------------------------------------------------------------
        // Schritt 3: Ecken = Schnitt der Hauptkanten-Geraden
        // ------------------------------------------------------------------
        var parallelSin = Math.Sin(maxParallelAngleRad);

        var outLine = new List<(double X, double Y)>();
        // Sides are paired cyclically, so the last side is joined to the first and the output
        // closes the ring.
        for (var i = 0; i < lineRuns.Count; i++)
        {
            var cur = lineRuns[i];
            var nxt = lineRuns[(i + 1) % lineRuns.Count];
            var sideCur = sideLines[i];
            var sideNxt = sideLines[(i + 1) % lineRuns.Count];
            var A = ring[cur.To];                 // Ende der aktuellen Seite
            var B = ring[nxt.From];               // Anfang der nächsten Seite

            var cross = sideCur.Direction.X * sideNxt.Direction.Y - sideCur.Direction.Y * sideNxt.Direction.X;
            // TurnDeg is signed: the cross product gives the sign and the dot product the size.
            // Example: directions (1,0) then (0,1) give +90.
            var angleDeg = Math.Atan2(cross,
                sideCur.Direction.X * sideNxt.Direction.X + sideCur.Direction.Y * sideNxt.Direction.Y)
                          * 180.0 / Math.PI;

            // Übergangspunkte von Seitenende bis Anfang der nächsten Seite
            var transition = new List<(double X, double Y)>();
            // The transition runs from the end of this side to the start of the next one and wraps
            // past N, so it holds every vertex between the two sides, both ends included.
            for (var k = cur.To; ; k = (k + 1) % N)
            {
                transition.Add(ring[k]);
                if (k == nxt.From) break;
            }

            if (cur.To == nxt.From)
            {
                // Seiten stoßen direkt aneinander: Ecke bereits scharf
                outLine.Add(A);
                result.Corners.Add(new SharpCornerInfo
                {
                    Index = result.Corners.Count,
                    Kind = SharpCornerKind.Sharp,
                    Point = A,
                    TurnDeg = angleDeg,
                    RadiusMm = 0.0,
                    Transition = transition,
                });
                continue;
            }

            // A transition whose points all lie within collinearTolMm of the chord A–B is a
            // chamfer with infinite radius; otherwise it is treated as a fillet.
            var chord = DistanceBetweenPoints(A, B);
            var maxOff = 0.0;
            foreach (var q in transition)
                maxOff = Math.Max(maxOff, CrossLineDistanceMm(q, A, B));
            var isCollinear = maxOff <= collinearTolMm;
            var radiusOut = isCollinear
                ? double.PositiveInfinity
                : EstimateTransitionRadius(transition);

            string? reject = null;
            (double X, double Y) corner = default;
            if (!TryIntersectSideLines(sideCur, sideNxt, parallelSin, out corner))
            {
                reject = "parallel";
            }
            else
            {
                // The tolerance never falls below the loose closing tolerance, so a very small
                // collinearTolMm does not reject corners over rounding noise.
                var tol = Math.Max(collinearTolMm, EnsureClosedToleranceLoose);
                // A negative projection means the intersection lies before A on the current side
                // or past B on the next side, so the corner would cut into the shape instead of
                // extending it.
                var behind = (corner.X - A.X) * sideCur.Direction.X
                           + (corner.Y - A.Y) * sideCur.Direction.Y;
                var aheadOfNext = (B.X - corner.X) * sideNxt.Direction.X
                                + (B.Y - corner.Y) * sideNxt.Direction.Y;
                var reach = Math.Max(DistanceBetweenPoints(corner, A),
                                     DistanceBetweenPoints(corner, B));
                if (behind < -tol || aheadOfNext < -tol)
                    reject = "behind";
                else if (reach > Math.Min(maxCornerReachMm, 3.0 * Math.Max(chord, EnsureClosedToleranceLoose)))
                    reject = "tooFar";
                else if (!isCollinear && radiusOut > maxFilletRadiusMm)
                    reject = "bigRadius";
                else if (!transition.All(q => PointInTriangleTol(q, A, corner, B, collinearTolMm)))
                    reject = "outsideTriangle";
            }

            if (reject == null)
            {
                outLine.Add(corner);
                result.Corners.Add(new SharpCornerInfo
                {
                    Index = result.Corners.Count,
                    Kind = isCollinear ? SharpCornerKind.ChamferCorner : SharpCornerKind.RadiusCorner,
                    Point = corner,
                    TurnDeg = angleDeg,
                    RadiusMm = isCollinear ? 0.0 : radiusOut,
                    Transition = transition,
                });
            }
            else
            {
                // Übergang bleibt an Ort und Stelle erhalten
                outLine.AddRange(transition);
                result.Corners.Add(new SharpCornerInfo
                {
                    Index = result.Corners.Count,
                    Kind = SharpCornerKind.KeptArc,
                    Point = transition[transition.Count / 2],
                    TurnDeg = angleDeg,
                    RadiusMm = radiusOut,
                    Transition = transition,
                    KeepReason = reject,
                });
            }
        }

        // ------------------------------------------------------------------
        // Rekonstruierten Ring aus Ecken und erhaltenen Übergängen zusammenbauen
        // ------------------------------------------------------------------
        var operations = new List<(double X, double Y)>(outLine.Count + 1);
        foreach (var p in outLine)
        {
            // Neighbouring corners and kept transitions can coincide, so points closer than the
            // loose tolerance are merged before closing.
            if (operations.Count == 0 || DistanceBetweenPoints(operations[operations.Count - 1], p) > EnsureClosedToleranceLoose)
                operations.Add(p);
        }

        while (operations.Count > 1
               && DistanceBetweenPoints(operations[0], operations[operations.Count - 1]) <= EnsureClosedToleranceLoose)
        {
            operations.RemoveAt(operations.Count - 1);
        }

        if (operations.Count < 3)
        {
            result.FailureReason = "result<3pts";
            return result;
        }

        // The result is returned closed, with the first point repeated at the end, unlike the open
        // ring used inside.
        operations.Add(operations[0]);

        // Flächenvergleich: die Rekonstruktion darf die Fläche nur begrenzt ändern
        var originalArea = Math.Abs(PolygonArea(new List<(double X, double Y)>(ring) { ring[0] }));
        var recoveredArea = Math.Abs(PolygonArea(operations));
        // More than 25 % area change counts as a failed rebuild. Example: original 10 m², rebuilt
        // 13 m² gives +30 % and is reported as areaDelta.
        if (originalArea <= EnsureClosedToleranceLoose
            || Math.Abs(recoveredArea - originalArea) > 0.25 * originalArea)
        {
            result.FailureReason = $"areaDelta={(originalArea > 0 ? (recoveredArea - originalArea) / originalArea : 0):P0}";
            return result;
        }

        // Selbstdurchschnitt: Vereinigung muss genau ein Polygon gleicher Fläche ergeben
        var union = UnionPolygonsAll(new List<List<(double X, double Y)>> { operations });
        if (union == null || union.Count != 1
            || Math.Abs(PolygonAreaAbsolute(union[0]) - recoveredArea) > Math.Max(1.0, AxisAlignedEpsilonRad * recoveredArea))
        {
            result.FailureReason = "selfIntersection";
            return result;
        }

        result.Polygon = operations;
        return result;
    }

    private static int ExtendCollinearRunTyped(List<(double X, double Y)> ring, int from, double tolMm, bool[]? arcEdge)
    {
        // Without edge types the plain collinear extension is used, so the result matches the
        // untyped heuristic.
        if (arcEdge == null) return ExtendCollinearRun(ring, from, tolMm);
        var n = ring.Count;
        var to = from;
        for (var step = 1; step < n; step++)
        {
            var candidate = (from + step) % n;
            // The run stops before an arc edge, so the arc is left for the next run to handle as a
            // single edge.
            if (arcEdge[to]) break;
            if (to != from && CrossLineDistanceMm(ring[candidate], ring[from], ring[to]) > tolMm) break;
            to = candidate;
        }
        // Mindestens eine Kante
        if (to == from) to = (from + 1) % n;
        return to;
    }

    /// <summary>Längste Kante eines Runs (Index des Anfangspunkts).</summary>
    private static double LongestRingEdge(List<(double X, double Y)> ring, int from, int to, out int startIndex)
    {
        var n = ring.Count;
        var maxLen = 0.0;
        startIndex = from;
        var i = from;
        while (i != to)
        {
            var len = DistanceBetweenPoints(ring[i], ring[(i + 1) % n]);
            if (len > maxLen)
            {
                maxLen = len;
                startIndex = i;
            }
            i = (i + 1) % n;
        }
        return maxLen;
    }

    /// <summary>
    /// Führungsgerade eines Seiten-Runs: die längste Kante des Runs, sofern sie
    /// mindestens die Hälfte der Run-Länge ausmacht; sonst Ausgleichsgerade.
    /// </summary>
    private static CollinearSide? FitSideLineByLongestEdge(List<(double X, double Y)> ring, int from, int to)
    {
        var n = ring.Count;
        var runLen = RingPathLength(ring, from, to);
        var edgeLen = LongestRingEdge(ring, from, to, out var idx);
        // Using the longest edge keeps short end pieces from tilting the line; it applies only
        // when that edge covers at least half the run, else a least-squares fit is used.
        if (runLen > EnsureClosedToleranceStrict && edgeLen >= 0.5 * runLen)
        {
            var a = ring[idx];
            var b = ring[(idx + 1) % n];
            return new CollinearSide(
                point: ((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0),
                direction: ((b.X - a.X) / edgeLen, (b.Y - a.Y) / edgeLen));
        }
        return FitSideLine(ring, from, to);
    }

    /// <summary>
    /// Radius eines Übergangs aus dem Umkreis von Anfangs-, Mittel- und Endpunkt.
    /// Kollineare Punkte ergeben einen unendlichen Radius.
    /// </summary>
    private static double EstimateTransitionRadius(List<(double X, double Y)> pts)
    {
        if (pts == null || pts.Count < 3)
            return double.PositiveInfinity;
        var entry = pts[0];
        var tmid = pts[pts.Count / 2];
        var exit = pts[pts.Count - 1];
        var a1 = DistanceBetweenPoints(entry, tmid);
        var a2 = DistanceBetweenPoints(tmid, exit);
        var a3 = DistanceBetweenPoints(exit, entry);
        var twiceArea = Math.Abs((tmid.X - entry.X) * (exit.Y - entry.Y)
                               - (tmid.Y - entry.Y) * (exit.X - entry.X));
        // Nearly collinear entry, middle and exit points would divide by about zero, so an
        // infinite radius is returned instead.
        if (twiceArea < EnsureClosedToleranceStrict)
            return double.PositiveInfinity; // kollinear → scharfe Ecke

        // Circumradius is R = abc / (4·area); twiceArea already holds 2·area. Example: legs 3 and
        // 4 with hypotenuse 5 give 60 / (2·12) = 2.5.
        return a1 * a2 * a3 / (2.0 * twiceArea);
    }

    private static bool PointInTriangleTol((double X, double Y) p,
        (double X, double Y) a, (double X, double Y) b, (double X, double Y) c, double tolMm)
    {
        // Umlaufsinn des Dreiecks bestimmen
        var area2 = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        // For a flat triangle the sign tests are unreliable, so a point is accepted when it is
        // close enough to the line from a to c.
        if (Math.Abs(area2) < EnsureClosedToleranceStrict)
        {
            // Entartetes Dreieck: Abstand zur Basislinie
            return CrossLineDistanceMm(p, a, c) <= tolMm;
        }

        var orientation = Math.Sign(area2);
        bool Edge((double X, double Y) u, (double X, double Y) v)
            => orientation * ((v.X - u.X) * (p.Y - u.Y) - (v.Y - u.Y) * (p.X - u.X)) >= -tolMm;
        return Edge(a, b) && Edge(b, c) && Edge(c, a);
    }

    /// <summary>
    /// Entfernt achsparallele Mikro-Schritte aus einem geschlossenen Ring.
    /// </summary>
    public static List<(double X, double Y)> CollapseAxisAlignedMicroSteps(
        List<(double X, double Y)> poly, double maxStepMm = 2.0, double angleTolerance = 0.1)
        => CollapseAxisAlignedMicroSteps(poly, maxStepMm, angleTolerance, out _);

    /// <summary>
    /// Entfernt Mikro-Schritte: Muster A→B→C→D, wobei A→B und C→D nahezu
    /// parallel sind, B→C nahezu senkrecht dazu steht und |BC| ≤ maxStepMm,
    /// während |AB| und |CD| länger sind. B und C werden entfernt.
    /// </summary>
    public static List<(double X, double Y)> CollapseAxisAlignedMicroSteps(
        List<(double X, double Y)> poly, double maxStepMm, double angleTolerance, out int stepsCollapsed)
    {
        stepsCollapsed = 0;
        if (poly == null || poly.Count < 5 || maxStepMm <= 0)
            return poly;

        // Nur geschlossene Ringe bearbeiten; intern offen (letzten Punkt weglassen).
        if (!(Math.Abs(poly[0].X - poly[poly.Count - 1].X) < 0.1 &&
              Math.Abs(poly[0].Y - poly[poly.Count - 1].Y) < 0.1))
        {
            return poly;
        }
        var open = poly.Take(poly.Count - 1).ToList();
        if (open.Count < 4)
            return poly;

        var cosTol = Math.Cos(angleTolerance);
        var sinTol = Math.Sin(angleTolerance);

        bool found = true;
        while (found && open.Count >= 4)
        {
            found = false;
            var n = open.Count;
            for (int i = 0; i < n; i++)
            {
                var i0 = i;
                var i1 = (i + 1) % n;
                var i2 = (i + 2) % n;
                var i3 = (i + 3) % n;
                var p0 = open[i0];
                var p1 = open[i1];
                var p2 = open[i2];
                var p3 = open[i3];

                var dx1 = p1.X - p0.X;
                var dy1 = p1.Y - p0.Y;
                var dx2 = p2.X - p1.X;
                var dy2 = p2.Y - p1.Y;
                var dx3 = p3.X - p2.X;
                var dy3 = p3.Y - p2.Y;
                var l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
                var l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                var l3 = Math.Sqrt(dx3 * dx3 + dy3 * dy3);
                if (l2 < EnsureClosedToleranceStrict) continue;
                // A step must be no longer than maxStepMm, and both neighbours must be longer, so
                // two short edges in a row are never taken as one step.
                if (l2 > maxStepMm || l1 <= maxStepMm || l3 <= maxStepMm) continue;

                var u1x = dx1 / l1;
                var u1y = dy1 / l1;
                var u2x = dx2 / l2;
                var u2y = dy2 / l2;
                var u3x = dx3 / l3;
                var u3y = dy3 / l3;

                // Erste und dritte Kante (anti)parallel
                if (Math.Abs(u1x * u3x + u1y * u3y) < cosTol) continue;
                // Schrittkante senkrecht zur ersten Kante
                if (Math.Abs(u1x * u2x + u1y * u2y) > sinTol) continue;

                // After removing B and C, A joins D directly. Since edge data is now stale, the
                // scan restarts from the beginning.
                var removeSet = new HashSet<int> { i1, i2 };
                var compact = new List<(double X, double Y)>(n - 2);
                for (int k = 0; k < n; k++)
                    if (!removeSet.Contains(k)) compact.Add(open[k]);
                // A removal that would leave fewer than three vertices is skipped, and the scan
                // goes on at the next i.
                if (compact.Count >= 3)
                {
                    open = compact;
                    stepsCollapsed++;
                    found = true;
                    break;
                }
            }
        }

        open = RemoveNearDuplicateVertices(open, 0.1);

        // Ring wieder schließen
        if (open.Count >= 3)
        {
            if (open[0].X != open[open.Count - 1].X || open[0].Y != open[open.Count - 1].Y)
                open.Add(open[0]);
        }

        // Parallele Kanten zusammenführen.
        if (open.Count >= 5)
        {
            open = MergeParallelEdges(open, maxStepMm, angleTolerance, true);
        }

        // Kollineare Kanten zusammenführen.
        if (open.Count >= 5)
        {
            open = MergeCollinearEdges(open, 0.05);
        }

        // If too few points remain, the untouched input is returned instead of a broken ring.
        if (open.Count < 4)
            return poly;

        return open;
    }

    // ==================================================================
    // CollapseMicroStepsInPerimeterSegments — Mikro-Schritt-Bereinigung
    // auf Segment-Ebene: zusammenhängende Folgen gerader Segmente werden
    // als offene Polylinie bereinigt und als Liniensegmente neu aufgebaut;
    // Bögen bleiben unverändert.
    // ==================================================================

    /// <summary>
    /// Entfernt achsparallele Mikro-Schritte aus einer offenen,
    /// perimeter-orientierten Segmentliste.
    /// </summary>
    /// <param name="segments">Perimeter-Segmente, offen, perimeter-orientiert.</param>
    /// <param name="maxStepMm">Maximale Länge eines Mikro-Schritts.</param>
    /// <param name="angleTolerance">Winkeltoleranz (rad) für Parallelität und Rechtwinkligkeit.</param>
    public static List<PerimeterSegmentData> CollapseMicroStepsInPerimeterSegments(
        IReadOnlyList<PerimeterSegmentData> segments,
        double maxStepMm = 2.0,
        double angleTolerance = 0.1)
        => CollapseMicroStepsInPerimeterSegments(segments, maxStepMm, angleTolerance, out _);

    /// <summary>
    /// Wie oben, liefert zusätzlich die Anzahl der bereinigten Mikro-Schritte.
    /// </summary>
    /// <param name="stepsCollapsed">Anzahl bereinigter Mikro-Schritte.</param>
    public static List<PerimeterSegmentData> CollapseMicroStepsInPerimeterSegments(
        IReadOnlyList<PerimeterSegmentData> segments,
        double maxStepMm,
        double angleTolerance,
        out int stepsCollapsed)
    {
        stepsCollapsed = 0;
        if (segments == null || segments.Count == 0)
            return new List<PerimeterSegmentData>();

        var result = new List<PerimeterSegmentData>(segments.Count);

        int i = 0;
        while (i < segments.Count)
        {
            var seg = segments[i];
            // A null segment is dropped from the output, while arcs and segments without geometry
            // are copied unchanged.
            if (seg == null || seg.Geometry == null  // Bögen und Segmente ohne Geometrie unverändert.
                || string.Equals(seg.Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                if (seg != null) result.Add(ClonePerimeterSegment(seg));
                i++;
                continue;
            }

            // Maximale Folge gerader Segmente.
            var runStart = i;
            while (i < segments.Count
                   && segments[i]?.Geometry != null
                   && !string.Equals(segments[i].Type, "arc", StringComparison.OrdinalIgnoreCase))
            {
                i++;
            }

            var runSegs = new List<PerimeterSegmentData>();
            for (int k = runStart; k < i; k++) runSegs.Add(segments[k]);

            // Zu kurze Folgen unverändert übernehmen.
            if (runSegs.Count < 3)
            {
                foreach (var s in runSegs) result.Add(ClonePerimeterSegment(s));
                continue;
            }

            // Each run becomes a polyline of its first start plus every end, which assumes the
            // segments are chained end to start.
            var pts = new List<(double X, double Y)>(runSegs.Count + 1);
            pts.Add((runSegs[0].Geometry.Start.X, runSegs[0].Geometry.Start.Y));
            foreach (var s in runSegs)
                pts.Add((s.Geometry.End.X, s.Geometry.End.Y));

            var collapsed = CollapseMicroStepsOpenPolyline(pts, maxStepMm, angleTolerance, out var runSteps);
            stepsCollapsed += runSteps;
            if (collapsed.Count < 2)
            {
                foreach (var s in runSegs) result.Add(ClonePerimeterSegment(s));
                continue;
            }

            for (int k = 0; k < collapsed.Count - 1; k++)
            {
                var a = collapsed[k];
                var b = collapsed[k + 1];
                var segLen = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                // Output segments shorter than the loose tolerance are skipped. New segments get
                // fresh indexes and type "line"; the source ids and other attributes of the run
                // are dropped.
                if (segLen < EnsureClosedToleranceLoose) continue;   // entartete Segmente überspringen.
                result.Add(new()
                {
                    Index    = result.Count,
                    Type     = "line",
                    Length   = segLen,
                    Geometry = new()
                    {
                        Start = new() { X = a.X, Y = a.Y },
                        End   = new() { X = b.X, Y = b.Y },
                    },
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Mikro-Schritt-Bereinigung auf einer OFFENEN Polylinie (ohne Umlauf
    /// über das Ende hinaus).
    /// </summary>
    private static List<(double X, double Y)> CollapseMicroStepsOpenPolyline(
        List<(double X, double Y)> openPts, double maxStepMm,
        double angleTolerance, out int stepsCollapsed)
    {
        stepsCollapsed = 0;
        if (openPts == null || openPts.Count < 4 || maxStepMm <= 0)
            return openPts;

        var pts = new List<(double X, double Y)>(openPts);
        var cosTol = Math.Cos(angleTolerance);
        var sinTol = Math.Sin(angleTolerance);

        bool found = true;
        while (found && pts.Count >= 4)
        {
            found = false;
            // Without wrap-around, the first and last points of the run stay fixed, so the joins
            // to neighbouring arcs do not move.
            for (int i = 0; i <= pts.Count - 4; i++)
            {
                int i0 = i, i1 = i + 1, i2 = i + 2, i3 = i + 3;
                (double X, double Y) p0 = pts[i0], p1 = pts[i1], p2 = pts[i2], p3 = pts[i3];

                double dx1 = p1.X - p0.X, dy1 = p1.Y - p0.Y;
                double dx2 = p2.X - p1.X, dy2 = p2.Y - p1.Y;
                double dx3 = p3.X - p2.X, dy3 = p3.Y - p2.Y;
                var l1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
                var l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                var l3 = Math.Sqrt(dx3 * dx3 + dy3 * dy3);
                if (l2 < EnsureClosedToleranceStrict) continue;
                if (l2 > maxStepMm || l1 <= maxStepMm || l3 <= maxStepMm) continue;

                double u1x = dx1 / l1, u1y = dy1 / l1;
                double u2x = dx2 / l2, u2y = dy2 / l2;
                double u3x = dx3 / l3, u3y = dy3 / l3;

                if (Math.Abs(u1x * u3x + u1y * u3y) < cosTol) continue;   // erste und dritte Kante (anti)parallel
                if (Math.Abs(u1x * u2x + u1y * u2y) > sinTol) continue;   // Schrittkante senkrecht

                // The higher index is removed first so the lower one still points at the same
                // vertex.
                pts.RemoveAt(i + 2);
                pts.RemoveAt(i + 1);
                stepsCollapsed++;
                found = true;
                break;
            }
        }

        // The closing-duplicate rule in this helper also drops an open polyline's last point when
        // it lies within 0.1 of the first, so that end point is put back afterwards.
        var deduped = RemoveNearDuplicateVertices(pts, 0.1);
        var end = pts[pts.Count - 1];
        if (deduped.Count > 0 && !deduped[deduped.Count - 1].Equals(end)
            && Math.Abs(pts[0].X - end.X) <= 0.1 && Math.Abs(pts[0].Y - end.Y) <= 0.1)
        {
            deduped.Add(end);
        }
        return deduped;
    }

    /// <summary>Tiefkopie einer PerimeterSegmentData.</summary>
    private static PerimeterSegmentData ClonePerimeterSegment(PerimeterSegmentData seg)
    {
        if (seg == null) return null;
        return new()
        {
            Index           = seg.Index,
            Type            = seg.Type,
            Geometry        = seg.Geometry == null ? null : new()
            {
                Start = new() { X = seg.Geometry.Start.X, Y = seg.Geometry.Start.Y },
                End   = new() { X = seg.Geometry.End.X, Y = seg.Geometry.End.Y },
            },
            Center          = new() { X = seg.Center.X, Y = seg.Center.Y },
            Radius          = seg.Radius,
            ArcAngleRadians = seg.ArcAngleRadians,
            Direction       = seg.Direction,
            Length          = seg.Length,
            SourceObjectId  = seg.SourceObjectId,
        };
    }

    /// <summary>
    /// Entfernt aufeinanderfolgende, nahezu identische Punkte (Toleranz epsMm).
    /// Liegt der letzte Punkt nahe am ersten, wird er ebenfalls entfernt.
    /// </summary>
    private static List<(double X, double Y)> RemoveNearDuplicateVertices(
        List<(double X, double Y)> openRing, double epsMm)
    {
        if (openRing == null || openRing.Count == 0)
            return openRing;

        var deduped = new List<(double X, double Y)> { openRing[0] };
        for (int i = 1; i < openRing.Count; i++)
        {
            var prev = deduped[deduped.Count - 1];
            var cur  = openRing[i];
            // Points count as duplicates only when both X and Y are within eps, a square test
            // rather than a distance test.
            if (Math.Abs(cur.X - prev.X) > epsMm || Math.Abs(cur.Y - prev.Y) > epsMm)
                deduped.Add(cur);
        }

        // Ring-Schluss-Duplikat (Ende ≈ Anfang) weglassen.
        if (deduped.Count >= 2)
        {
            var first = deduped[0];
            var last  = deduped[deduped.Count - 1];
            if (Math.Abs(first.X - last.X) <= epsMm
                && Math.Abs(first.Y - last.Y) <= epsMm)
            {
                deduped.RemoveAt(deduped.Count - 1);
            }
        }

        return deduped;
    }

    // --------------------------------------------------------------------
    // Shared Coordinate Clustering – rauschfreie Schnittlinien
    // --------------------------------------------------------------------

    /// <summary>
    /// Clustert nahezu identische Koordinatenwerte innerhalb einer Toleranz
    /// und gibt eine bereinigte Liste zurück. Dies verhindert, dass Rundungsartefakte
    /// einen glatten Kreisbogen in viele kaum voneinander unterscheidbare Schnittlinien
    /// zerlegen. Die Eingabeliste wird dabei sortiert.
    /// </summary>
    /// <param name="coords">Rohe X- oder Y-Werte aus der Geometrie.</param>
    /// <param name="tolerance">
    /// Toleranz für das Clustern: aufeinanderfolgende Werte innerhalb dieser
    /// Spanne werden auf den Cluster-Mittelwert kollabiert.
    /// </param>
    /// <returns>Bereinigte, deduplizierte Liste von Koordinatenwerten.</returns>
    public static List<double> ClusterCoordinates(List<double> coords, double tolerance)
    {
        var result = new List<double>();
        if (coords == null || coords.Count == 0)
            return result;

        // The caller's list is sorted in place.
        coords.Sort();
        double clusterSum = coords[0];
        int clusterCount = 1;
        double prev = coords[0];

        for (int i = 1; i < coords.Count; i++)
        {
            double current = coords[i];
            // Values are compared with the previous value, not the first in the cluster, so a
            // chain can grow past the tolerance. Example: tolerance 1 and values 0, 0.9, 1.8 give
            // one cluster with mean 0.9.
            if (Math.Abs(current - prev) <= tolerance)
            {
                clusterSum += current;
                clusterCount++;
                prev = current;
            }
            else
            {
                result.Add(clusterSum / clusterCount);
                clusterSum = current;
                clusterCount = 1;
                prev = current;
            }
        }
        result.Add(clusterSum / clusterCount);
        return result;
    }

    /// <summary>
    /// Reduziert sortierte Schnittkoordinaten (achsparallel).
    /// </summary>
    public static List<double> ThinCutCoordinates(List<double> coords, double minSpacing)
        => ThinCutCoordinates(coords, minSpacing, null);

    /// <summary>
    /// Reduziert sortierte Schnittkoordinaten (achsparallel): behält den Anfang,
    /// hält mindestens minSpacing Abstand zum letzten behaltenen Wert und behält
    /// IMMER das Ende. Koordinaten nahe an einem Wert aus protectedCoords werden
    /// nie ausgedünnt.
    /// </summary>
    public static List<double> ThinCutCoordinates(
        List<double> coords, double minSpacing, IReadOnlyCollection<double>? protectedCoords)
    {
        // With two or fewer values, or no spacing, the same list instance is returned, not a copy.
        if (coords == null || coords.Count <= 2 || minSpacing <= 0)
            return coords ?? new List<double>();

        double[]? protSorted = null;
        bool IsProtected(double v)
            => protSorted != null && IsNearProtectedSorted(protSorted, v, AxisAlignedEpsilonRad);

        if (protectedCoords != null && protectedCoords.Count > 0)
        {
            protSorted = new double[protectedCoords.Count];
            int p = 0;
            foreach (var v in protectedCoords) protSorted[p++] = v;
            Array.Sort(protSorted);
        }

        var result = new List<double> { coords[0] };
        double lastKept = coords[0];

        // The first and last values are always kept. Inner values are compared with the last kept
        // value, and a protected value resets that reference too.
        for (int i = 1; i < coords.Count - 1; i++)
        {
            if (coords[i] - lastKept >= minSpacing || IsProtected(coords[i]))
            {
                result.Add(coords[i]);
                lastKept = coords[i];
            }
        }

        result.Add(coords[coords.Count - 1]);
        return result;
    }
}
