/*
 * Turns the inner contours of a room perimeter into column footprints and cuts a room's floor
 * polygon into tiles around them for a preview. DetectColumnsInsideRoom builds one footprint per
 * usable inner contour. When a wall gap is given, the footprint is widened outward, first by a
 * curve-based offset and then by a polygon offset if that fails. ApplyColumnAvoidanceToPolygon
 * runs a work queue over tiles: a footprint lying inside a tile is recorded on it as an
 * OpeningSpec, while one crossing the tile edge is subtracted and the remaining pieces are
 * requeued. The preview entry points chain these steps, and FilterAndProjectTiles drops tiles that
 * lie in holes or openings before returning outlines with their hole outlines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NLog;
using Renga;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Features
{
    /// <summary>
    /// Движок обработки отверстий в полигоне комнаты (колонны/стены по inner perimeter).
    /// Синтетические отверстия (Id=0) не связаны с физическим объектом в сцене.
    /// </summary>
    public class ColumnAvoidanceEngine
    {
        /// <summary>
        /// DetectColumnsInsideRoom assigns this Id when no contour segment carries a
        /// SourceObjectId. Openings from such footprints get a clip polygon copied from the tile
        /// and a zero rounding radius.
        /// </summary>
        private const int SyntheticColumnId = 0;
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Only its Math service is used, to build and offset curves in
        /// TryOffsetPolygonOutwardCurveBased. When Math is null that path returns null and the
        /// polygon offset is used instead.
        /// </summary>
        private readonly Application _app;
        private readonly RoomGeometryExtractor _geometryExtractor;
        /// <summary>
        /// Asked to check for a model change before detection and before building preview tiles.
        /// </summary>
        private readonly SpatialIndexService _spatialService;
        /// <summary>Создаёт движок обработки отверстий колонн/стен в полигоне комнаты.</summary>
        public ColumnAvoidanceEngine(
            Application app,
            RoomGeometryExtractor geometryExtractor,
            SpatialIndexService spatialService)
        {
            // All three dependencies are required, so a null one fails here at construction rather
            // than at first use.
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _geometryExtractor = geometryExtractor ?? throw new ArgumentNullException(nameof(geometryExtractor));
            _spatialService = spatialService ?? throw new ArgumentNullException(nameof(spatialService));
        }

        /// <summary>Синтетическое отверстие (не физическая колонна в сцене).</summary>
        private static bool IsSyntheticColumn(ColumnFootprint column)
        {
            // A null footprint is never counted as synthetic.
            return column != null && column.Id == SyntheticColumnId;
        }

        /// <summary>
        /// Одно отверстие на один inner-контур; при <paramref name="wallGap"/> &gt; 0 полигон расширяется наружу.
        /// </summary>
        public List<ColumnFootprint> DetectColumnsInsideRoom(RoomPerimeterData room, double wallGap = 0)
        {
            // Filled step by step, so if an exception is caught below, the footprints built before
            // it are still returned.
            var columns = new List<ColumnFootprint>();
            var logger = LogManager.GetCurrentClassLogger();
            var sw = Stopwatch.StartNew();
            try
            {
                // Runs before the null check, so it happens even for a null room.
                _spatialService.CheckAndHandleModelChange();

                if (room == null)
                {
                    logger.Warn("room is null");
                    return columns;
                }

                if (room.InnerContourCurves == null || room.InnerContourCurves.Count == 0)
                {
                    logger.Debug($"DetectColumnsInsideRoom: no inner contours for room {room.ObjectId}");
                    return columns;
                }

                foreach (var contour in room.InnerContourCurves)
                {
                    if (contour?.Segments == null || contour.Segments.Count == 0)
                        continue;

                    // Arcs are sampled into straight segments. Contours yielding fewer than four
                    // points are skipped, as are contours whose opening fails below.
                    var polygon = GetPolygonFromContour(contour);
                    if (polygon == null || polygon.Count < 4)
                        continue;

                    List<(double X, double Y)> opening;
                    if (wallGap > 0)
                    {
                        // The curve-based outward offset is tried first; if it yields null or
                        // fewer than four points, the plain polygon offset is used. With wallGap 0
                        // the opening is the contour polygon itself, so Polygon and
                        // OriginalPolygon end up as the same list.
                        opening = TryOffsetPolygonOutwardCurveBased(polygon, wallGap);
                        if (opening == null || opening.Count < 4)
                            opening = PolygonOperations.OffsetPolygonOutward(polygon, wallGap);
                    }
                    else
                    {
                        opening = polygon;
                    }

                    if (opening == null || opening.Count < 4)
                        continue;

                    // Centroid and bounds come from the widened opening, not the raw contour. The
                    // bounds feed the cheap overlap test in ApplyColumnAvoidanceToPolygon, and the
                    // centroid centres the fallback square in BuildOpeningOutline.
                    var centroid = PolygonOperations.PolygonCentroid(opening);
                    var bounds = PolygonOperations.ComputeBounds(opening);
                    // The Id is the first SourceObjectId found in segment order. If no segment has
                    // one, it stays 0 and the footprint is treated as synthetic.
                    int outlineId = 0;
                    foreach (var seg in contour.Segments)
                    {
                        if (seg.SourceObjectId.HasValue)
                        {
                            outlineId = seg.SourceObjectId.Value;
                            break;
                        }
                    }

                    // Polygon holds the possibly widened opening used for cutting and hole tests;
                    // OriginalPolygon holds the unwidened contour.
                    columns.Add(new ColumnFootprint
                    {
                        Id = outlineId,
                        Polygon = opening,
                        OriginalPolygon = polygon,
                        Bounds = bounds,
                        Centroid = centroid
                    });
                }

                logger.Debug($"DetectColumnsInsideRoom: {columns.Count} columns from inner contours for room {room.ObjectId}");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller gets whatever footprints were
                // added so far, possibly none.
                logger.Error(ex, $"Exception in DetectColumnsInsideRoom for room {room?.ObjectId ?? 0}");
            }
            finally
            {
                // Timing is logged on every exit path, including the early returns for a null room
                // or for no inner contours.
                sw.Stop();
                logger.Debug(
                    "ColumnDetect room={0} count={1} wallGap={2:F1} elapsed={3}ms",
                    room?.ObjectId ?? 0,
                    columns.Count,
                    wallGap,
                    sw.ElapsedMilliseconds);
            }

            return columns;
        }
        
        /// <summary>Линии контура в полигон (sweep по дуге, как внутренний контур Room).</summary>
        public List<(double X, double Y)> GetPolygonFromContour(PerimeterCurveData contour)
        {
            // Public wrapper, so other code gets the same arc sampling as detection.
            return ExtractPolygonFromContour(contour);
        }

        /// <summary>Оригинальные полигоны контуров без offset.</summary>
        public List<List<(double X, double Y)>> GetOriginalColumnPolygons(RoomPerimeterData room)
        {
            // Returns contour polygons in contour order, without offset and without the
            // model-change check. Contours yielding fewer than four points are left out, so result
            // indices need not match InnerContourCurves.
            var result = new List<List<(double X, double Y)>>();
            if (room?.InnerContourCurves == null)
                return result;

            foreach (var contour in room.InnerContourCurves)
            {
                var polygon = GetPolygonFromContour(contour);
                if (polygon != null && polygon.Count >= 4)
                    result.Add(polygon);
            }
            return result;
        }
        /// <summary>
        /// Извлекает полигон из контура (дуги дискретизируются).
        /// </summary>
        private List<(double X, double Y)> ExtractPolygonFromContour(PerimeterCurveData contour)
        {
            // The 12 is the arc sampling setting passed to PolygonOperations. Changing it changes
            // the vertex count of curved contours and therefore the footprint shapes.
            return PolygonOperations.PerimeterCurveToPolygon(contour, 12);
        }

        /// <summary>
        /// Внешний контур inner inset через CurveOffsetProcessor (CurveOffset API).
        /// Сегменты из вершин polygon → OffsetAndExtractOuterBoundary; fallback OffsetAndChainCurves.
        /// </summary>
        private List<(double X, double Y)> TryOffsetPolygonOutwardCurveBased(List<(double X, double Y)> polygon, double wallGap)
        {
            // Unusable input or a missing Math service returns null, which DetectColumnsInsideRoom
            // takes as the signal to use the polygon offset.
            if (polygon == null || polygon.Count < 4 || wallGap <= 0 || _app?.Math == null)
                return null;

            try
            {
                var processor = new CurveOffsetProcessor(_app.Math);
                var baseCurve = processor.CreateCurveFromPolygon(polygon);
                if (baseCurve == null)
                    return null;

                // The offset calls take a list of segments, so a polycurve is split into its
                // segments and any other curve is passed as a single segment.
                var segments = new List<ICurve2D>();
                if (baseCurve is IPolyCurve2D poly)
                {
                    for (int i = 0; i < poly.GetSegmentCount(); i++)
                    {
                        var seg = poly.GetSegment(i);
                        if (seg != null)
                            segments.Add(seg);
                    }
                }
                else
                {
                    segments.Add(baseCurve);
                }

                // Fewer than two segments is treated as not offsettable here; the caller then
                // falls back.
                if (segments.Count < 2)
                    return null;

                // Extracting the outer boundary is preferred; chaining the offset curves is tried
                // only when that returns null.
                var offsetCurve = processor.OffsetAndExtractOuterBoundary(segments, wallGap)
                               ?? processor.OffsetAndChainCurves(segments, wallGap);

                if (offsetCurve == null)
                    return null;

                // The offset curve is sampled with 16, finer than the 12 used for contours. A
                // result with fewer than four points counts as a failure.
                var offsetPolygon = CurveOffsetProcessor.CurveToPolygon(
                    offsetCurve,
                    16);

                return offsetPolygon != null && offsetPolygon.Count >= 4 ? offsetPolygon : null;
            }
            catch (Exception ex)
            {
                // Failures of the curve API calls are logged at debug level and reported as null
                // so that the polygon fallback runs.
                _logger.Debug(ex, "TryOffsetPolygonOutwardCurveBased failed");
                return null;
            }
        }
        /// <summary>
        /// Разбивает полигон на плитки: отверстия целиком внутри плитки регистрируются как OpeningSpec,
        /// пересекающие границу вычитаются из контура плитки.
        /// </summary>
        public List<TilePolygon> ApplyColumnAvoidanceToPolygon(
            List<(double X, double Y)> polygon,
            List<ColumnFootprint> columns,
            double wallGap,
            double openingThickness,
            double openingVerticalOffset,
            double roundingRadius)
        {
            var tiles = new List<TilePolygon>();
            // A polygon with fewer than four points yields no tiles. With no columns, the whole
            // polygon comes back as one tile with no openings.
            if (polygon == null || polygon.Count < 4)
                return tiles;

            if (columns == null || columns.Count == 0)
            {
                tiles.Add(new TilePolygon { Outline = polygon });
                return tiles;
            }

            // Each queue entry pairs a tile with the index of the first column still to test.
            // Pieces of a cut start at j + 1, so a tile is never cut twice by the same column or
            // tested again against earlier ones, which keeps the loop finite.
            var queue = new Queue<(TilePolygon tile, int startCol)>();
            queue.Enqueue((new TilePolygon { Outline = polygon }, 0));
            var dequeueCapCount = 0;
            while (queue.Count > 0)
            {
                // Cap on dequeues. Once it is passed, the tiles still queued are returned as they
                // are, without testing them against their remaining columns, together with the
                // tiles finished so far.
                if (++dequeueCapCount > 65536)
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn(
                        "ApplyColumnAvoidanceToPolygon: dequeue cap {0} (queue={1}, columns={2}); returning partial tiles",
                        65536,
                        queue.Count,
                        columns?.Count ?? 0);
                    while (queue.Count > 0)
                    {
                        var leftover = queue.Dequeue();
                        if (leftover.tile?.Outline != null && leftover.tile.Outline.Count >= 3)
                            tiles.Add(leftover.tile);
                    }
                    return tiles;
                }

                var (tile, startCol) = queue.Dequeue();
                bool foundIntersection = false;
                // Tile bounds are computed once per dequeue, and columns whose bounds miss them
                // are skipped before any polygon clipping.
                var tileBounds = PolygonOperations.ComputeBounds(tile.Outline);
                for (int j = startCol; j < columns.Count; j++)
                {
                    var col = columns[j];
                    if (!PolygonOperations.BoundsIntersect(tileBounds, col.Bounds))
                        continue;

                    var hole = col.Polygon;
                    if (hole == null || hole.Count < 4)
                        continue;

                    // The area of hole ∩ tile picks the case below. isOriginalFull asks whether
                    // every vertex of the hole lies inside the tile; because hole is non-null
                    // here, the polygon tested is col.Polygon.
                    var clips = PolygonOperations.IntersectPolygonWithPolygon(hole, tile.Outline);
                    double area = clips.Sum(poly => Math.Abs(PolygonOperations.PolygonArea(poly)));
                    bool isOriginalFull = (col.Polygon ?? col.OriginalPolygon) is { } holePoly
                        && PolygonOperations.AllVerticesInside(holePoly, tile.Outline);

                    // Case 1, the hole lies inside the tile and overlaps it: openings are
                    // recorded, the tile stays whole and scanning goes on to the next column. For
                    // example, a 50×50 hole in the middle of a 1000×1000 tile gives clips of area
                    // 2500, so one OpeningSpec is added and nothing is cut.
                    if (isOriginalFull && area > 1e-6)
                    {
                        var multiClips = clips
                            .Where(poly => poly != null && poly.Count >= 4 &&
                                           Math.Abs(PolygonOperations.PolygonArea(poly)) > 1e-6)
                            .ToList();
                        // Fallbacks if clipping gave no usable piece: the hole itself, then
                        // col.Polygon, then a square around the centroid.
                        if (multiClips.Count == 0 && hole is { Count: >= 4 })
                            multiClips.Add(hole);
                        if (multiClips.Count == 0 && col.Polygon is { Count: >= 4 })
                            multiClips.Add(col.Polygon);
                        if (multiClips.Count == 0)
                        {
                            var fallback = BuildOpeningOutline(col, wallGap);
                            if (fallback is { Count: >= 4 })
                                multiClips.Add(fallback);
                        }

                        foreach (var clip in multiClips)
                        {
                            // Skips a clip whose outline matches one already on this tile, so
                            // repeated or identical footprints yield one opening.
                            if (IsOpeningAlreadyRegistered(tile.OpeningSpecs, clip))
                                continue;
                            // ClipPolygon is set only for synthetic footprints, and as a copy, so
                            // later changes to the tile outline list do not reach it.
                            tile.OpeningSpecs.Add(new OpeningSpec
                            {
                                Outline = clip,
                                PreviewOutline = clip,
                                ClipPolygon = IsSyntheticColumn(col) ? PolygonOperations.ClonePolygon(tile.Outline) : null,
                                Thickness = openingThickness,
                                VerticalOffset = openingVerticalOffset,
                                RoundingRadius = IsSyntheticColumn(col) ? 0.0 : roundingRadius,
                                CircleCenter = col.CircleCenter,
                                CircleRadius = col.CircleRadius
                            });
                        }
                    }
                    else if (area < 0.001)
                    {
                        // Case 2, the overlap is below 0.001. If the hole's vertices still all lie
                        // inside the tile, a square from BuildOpeningOutline is registered, with
                        // the hole kept as preview; otherwise the column is ignored for this tile.
                        // Overlaps between 1e-6 and 0.001 with full containment were already taken
                        // by case 1.
                        bool isOriginalFullEmpty = (col.Polygon ?? col.OriginalPolygon) is { } holePolyEmpty
                            && PolygonOperations.AllVerticesInside(holePolyEmpty, tile.Outline);
                        if (isOriginalFullEmpty && !IsOpeningAlreadyRegistered(tile.OpeningSpecs, col.Polygon))
                        {
                            var fallbackOutline = BuildOpeningOutline(col, wallGap);
                            if (fallbackOutline != null)
                            {
                                tile.OpeningSpecs.Add(new OpeningSpec
                                {
                                    Outline = fallbackOutline,
                                    PreviewOutline = col.Polygon ?? fallbackOutline,
                                    ClipPolygon = IsSyntheticColumn(col) ? PolygonOperations.ClonePolygon(tile.Outline) : null,
                                    Thickness = openingThickness,
                                    VerticalOffset = openingVerticalOffset,
                                    RoundingRadius = IsSyntheticColumn(col) ? 0.0 : roundingRadius,
                                    CircleCenter = col.CircleCenter,
                                    CircleRadius = col.CircleRadius
                                });
                            }
                        }
                        // Moves on to the next column without splitting the tile.
                        continue;
                    }
                    else
                    {
                        // Case 3, the hole crosses the tile edge. Circular columns are not
                        // subtracted: the largest piece of their overlap with the tile, or the
                        // whole hole if there is none, is recorded as an opening and scanning
                        // continues.
                        if (col.CircleCenter.HasValue && col.CircleRadius.HasValue)
                        {
                            if (IsOpeningAlreadyRegistered(tile.OpeningSpecs, hole))
                                continue;
                            var circleOpening = PolygonOperations.SelectLargestPolygon(
                                PolygonOperations.IntersectPolygonWithPolygon(hole, tile.Outline)) ?? hole;
                            tile.OpeningSpecs.Add(new OpeningSpec
                            {
                                Outline = circleOpening,
                                PreviewOutline = circleOpening,
                                ClipPolygon = IsSyntheticColumn(col) ? PolygonOperations.ClonePolygon(tile.Outline) : null,
                                Thickness = openingThickness,
                                VerticalOffset = openingVerticalOffset,
                                RoundingRadius = IsSyntheticColumn(col) ? 0.0 : roundingRadius,
                                CircleCenter = col.CircleCenter,
                                CircleRadius = col.CircleRadius
                            });
                            continue;
                        }

                        // Other holes are cut out of the tile. An empty difference means the hole
                        // covers the tile, so the tile is dropped entirely.
                        var diffPolys = PolygonOperations.DifferencePolygonWithPolygon(tile.Outline, hole);
                        if (diffPolys.Count == 0)
                        {
                            foundIntersection = true;
                            tile = null;
                            break;
                        }

                        // Each remaining piece becomes a new tile queued from column j + 1. It
                        // keeps those parent openings that lie approximately inside it, so an
                        // opening stays only with the piece that holds it. A hole cutting across
                        // the tile from side to side would leave two pieces.
                        foreach (var part in diffPolys)
                        {
                            var child = new TilePolygon { Outline = part };
                            if (col.CircleCenter.HasValue && col.CircleRadius.HasValue)
                            {
                                child.CircleCutoutCenter = col.CircleCenter;
                                child.CircleCutoutRadius = col.CircleRadius;
                                if (diffPolys.Count == 1)
                                    child.OutlineBeforeCircleCutout =
                                        PolygonOperations.ClonePolygon(tile.Outline);
                            }
                            foreach (var op in tile.OpeningSpecs)
                            {
                                if (PolygonOperations.PolygonContainsPolygonApprox(part, op.Outline))
                                    child.OpeningSpecs.Add(op);
                            }
                            queue.Enqueue((child, j + 1));
                        }
                        // The parent is replaced by its pieces and must not reach the result, so
                        // scanning it stops here.
                        foundIntersection = true;
                        break;
                    }
                }

                // Reached when no column cut the tile; openings may still have been added, and the
                // tile is final.
                if (!foundIntersection && tile != null)
                    tiles.Add(tile);
            }
            return tiles;
        }

        /// <summary>Есть ли уже отверстие с тем же контуром (взаимное вложение контуров).</summary>
        public bool IsOpeningAlreadyRegistered(
            List<OpeningSpec> specs,
            List<(double X, double Y)> candidatePreview)
        {
            // Two outlines count as the same when each approximately contains the other, judged by
            // PreviewOutline when it is set, else by Outline.
            return OpeningAlreadyRegisteredInternal(specs, candidatePreview);
        }

        private static bool OpeningAlreadyRegisteredInternal(
            List<OpeningSpec> specs,
            List<(double X, double Y)> candidatePreview)
        {
            // Null input, or a candidate with fewer than four points, reports not registered, so
            // the caller adds the opening.
            if (specs == null || candidatePreview == null || candidatePreview.Count < 4)
                return false;

            foreach (var existing in specs)
            {
                var existingP = existing?.PreviewOutline ?? existing?.Outline;
                if (existingP == null || existingP.Count < 4)
                    continue;

                if (PolygonOperations.PolygonContainsPolygonApprox(existingP, candidatePreview) &&
                    PolygonOperations.PolygonContainsPolygonApprox(candidatePreview, existingP))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsTileFullyInsideHole(
            List<(double X, double Y)> tileOutline,
            List<List<(double X, double Y)>> columnPolys)
        {
            // With no holes or a degenerate tile, the tile is kept.
            if (tileOutline == null || tileOutline.Count < 3 || columnPolys == null || columnPolys.Count == 0)
                return false;

            // A tile counts as inside a hole if the hole contains it, or if its centroid falls in
            // a hole the tile does not enclose, which also removes slivers left around a column.
            var centroid = PolygonOperations.PolygonCentroid(tileOutline);
            foreach (var polygon in columnPolys)
            {
                if (polygon == null || polygon.Count < 4)
                    continue;
                if (PolygonOperations.PolygonContainsPolygonApprox(polygon, tileOutline))
                    return true;
                if (PolygonOperations.PointInPolygon(polygon, centroid.X, centroid.Y)
                    && !PolygonOperations.AllVerticesInside(polygon, tileOutline))
                    return true;
            }
            return false;
        }

        /// <summary>Outline tile элемента — копия preview-отверстия (или вложена в PreviewOutline).</summary>
        public bool IsOutlineSameAsOrInsideOpening(
            List<(double X, double Y)> outline,
            List<OpeningSpec> openingSpecs)
        {
            // Used by the preview filter to drop a tile whose outline lies within one of its own
            // openings, with the preview outline preferred over Outline.
            return IsOutlineSameAsOrInsideOpeningStatic(outline, openingSpecs);
        }

        private static bool IsOutlineSameAsOrInsideOpeningStatic(
            List<(double X, double Y)> outline,
            List<OpeningSpec> openingSpecs)
        {
            // The outline needs at least three points, while each opening outline needs four to be
            // considered.
            if (outline == null || outline.Count < 3 || openingSpecs == null || openingSpecs.Count == 0)
                return false;

            foreach (var op in openingSpecs)
            {
                var ptRaw = op?.PreviewOutline ?? op?.Outline;
                if (ptRaw == null || ptRaw.Count < 4)
                    continue;
                if (PolygonOperations.PolygonContainsPolygonApprox(ptRaw, outline))
                    return true;
            }
            return false;
        }

        private static List<(double X, double Y)> BuildOpeningOutline(ColumnFootprint column, double wallGap)
        {
            // A null column makes the Centroid access throw; that is caught and yields null, and
            // both callers check for that before use.
            try
            {
                // Компактное квадратное отверстие вокруг центроида, без обрезки по комнате.
                double halfWidth = Math.Max(50.0,
                    wallGap * 2.0) / 2.0;
                (double X, double Y) center = column.Centroid;
                // The side is max(50, 2 × wallGap), so halfWidth = max(25, wallGap). wallGap 10
                // gives a 50×50 square and wallGap 40 an 80×80 square. The first corner is
                // repeated to close the ring, giving five points.
                return new List<(double X, double Y)>
                {
                    (center.X - halfWidth, center.Y - halfWidth),
                    (center.X + halfWidth, center.Y - halfWidth),
                    (center.X + halfWidth, center.Y + halfWidth),
                    (center.X - halfWidth, center.Y + halfWidth),
                    (center.X - halfWidth, center.Y - halfWidth),
                };
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "BuildOpeningOutline failed");
                return null;
            }
        }
        
        /// <summary>Полигоны отверстий комнаты.</summary>
        public List<List<(double X, double Y)>> GetColumnFootprints(RoomPerimeterData room, double wallGap = 0)
        {
            // Returns the possibly widened Polygon of each footprint, not OriginalPolygon, and
            // runs full detection on every call.
            return DetectColumnsInsideRoom(room, wallGap)
                .Select(c => c.Polygon)
                .ToList();
        }
        /// <summary>Preview: плитки комнаты с отверстиями колонн.</summary>
        public List<(List<(double X, double Y)> Outline, List<List<(double X, double Y)>> ColumnHoles)> BuildColumnAwareTilesForPreview(
            List<(double X, double Y)> polygon,
            RoomPerimeterData room,
            FloorGridParameters grid)
        {
            // InternalGap takes precedence over WallGap; with no grid the gap is 0 and the
            // footprints are the raw contours. The model check is repeated inside
            // DetectColumnsInsideRoom.
            _spatialService.CheckAndHandleModelChange();
            double wallGap = grid?.InternalGap ?? grid?.WallGap ?? 0;
            var columns = DetectColumnsInsideRoom(room, wallGap);
            return BuildColumnAwareTilesForPreview(polygon, columns, grid);
        }

        /// <summary>Preview с уже детектированными колонками (без повторного DetectColumnsInsideRoom).</summary>
        public List<(List<(double X, double Y)> Outline, List<List<(double X, double Y)>> ColumnHoles)> BuildColumnAwareTilesForPreview(
            List<(double X, double Y)> polygon,
            List<ColumnFootprint> columns,
            FloorGridParameters grid)
        {
            // A null list is treated as no columns, so the whole polygon comes back as a single
            // tile.
            columns ??= new List<ColumnFootprint>();
            // Opening thickness is the grid thickness clamped at zero, plus 4. A thickness of 40
            // gives 44; a negative thickness or no grid gives 4.
            double openingThickness = (grid != null ? Math.Max(0, grid.Thickness) : 0)
                                      + 4.0;
            double openingVerticalOffset = grid?.VerticalOffset ?? 0;
            double roundingRadius = grid?.RoundingRadius ?? 0;
            // Uses the same gap rule as the other overload; the gap sizes the fallback squares in
            // BuildOpeningOutline.
            double wallGap = grid?.InternalGap ?? grid?.WallGap ?? 0;
            var tiles = ApplyColumnAvoidanceToPolygon(
                polygon,
                columns,
                wallGap,
                openingThickness,
                openingVerticalOffset,
                roundingRadius);
            // Only the cutting polygons, possibly widened, are used to reject tiles lying in
            // holes.
            var columnPolys = columns
                .Where(c => c?.Polygon != null && c.Polygon.Count >= 4)
                .Select(c => c.Polygon)
                .ToList();
            return FilterAndProjectTiles(tiles, columnPolys);
        }
        private static List<(List<(double X, double Y)> Outline, List<List<(double X, double Y)>> ColumnHoles)> FilterAndProjectTiles(
            IEnumerable<TilePolygon> tiles,
            List<List<(double X, double Y)>> columnPolys)
        {
            if (tiles == null)
                return new List<(List<(double X, double Y)>, List<List<(double X, double Y)>>)>();
            // A tile is kept only if it has at least three points, is not inside any column hole
            // and is not inside one of its own openings. Each kept tile is projected to its
            // outline plus the preview outlines of its openings.
            return tiles
                .Where(t => t?.Outline != null && t.Outline.Count >= 3)
                .Where(t => !IsTileFullyInsideHole(t.Outline, columnPolys))
                .Where(t => !IsOutlineSameAsOrInsideOpeningStatic(t.Outline, t.OpeningSpecs ?? new List<OpeningSpec>()))
                .Select(t =>
                {
                    var openingSpecs = t.OpeningSpecs ?? new List<OpeningSpec>();
                    return (
                        Outline: t.Outline,
                        ColumnHoles: openingSpecs.Select(o => o.PreviewOutline ?? o.Outline).ToList()
                    );
                })
                .ToList();
        }
    }
}
