/*
 * Helpers for the generator web form that report usage statistics to the message broker, register
 * floors and openings created in a batch with the service caches, detect lights or sensors in a
 * room to size a grid, and build floor contours from wall geometry. DetectControlPoints supplies
 * the points that TryCalcGridFromLights clusters into a row and column count, which is sent to the
 * page and written back into the request data. The two polyline contour builders, one for a level
 * and one for selected walls, extract wall baselines and hand them to one shared smoothing
 * pipeline. The curve-based builders likewise extract wall curves and pass them on with a source
 * label. Every method reaches its collaborators through the shared `_services` object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Velveren.Common;
using Velveren.Interface;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;
using RenteVo.Generator.Services;
using Clipper2Lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Sends a statistics message for an action. It copies a fixed set of settings out of the
        /// request JSON, and failures are logged at debug level and never rethrown. With no broker
        /// available it returns without publishing anything.
        /// </summary>
        private void PublishGeneratorStat(string action, JToken data, bool success = true, string reason = null)
        {
            try
            {
                var broker = _services?.Broker;
                if (broker == null)
                {
                    return;
                }

                // Only a JSON object takes the detailed branch. A null token, an array or a plain
                // value falls to the else branch, which reports only success and reason.
                var payload = data as JObject;
                object statPayload;
                if (payload != null)
                {
                    string surfacesType = payload["surfacesType"]?.Value<string>();
                    string controlType = payload["controlType"]?.Value<string>();
                    string navigationType = payload["navigationType"]?.Value<string>();
                    string tessellationMode = payload["tessellationMode"]?.Value<string>();
                    string engineeringSubType = payload["engineeringSubType"]?.Value<string>();
                    // This stays null when the key is absent, so the serialized payload carries an
                    // explicit null instead of false.
                    bool? useSelectedSurface = payload["useSelectedSurface"]?.Value<bool>();
                    // A missing lightFlood key counts as true, so the reported controlMode
                    // defaults to "automatic".
                    bool lightFlood = payload["lightFlood"]?.Value<bool>() ?? true;
                    var controlMode = lightFlood ? "automatic" : "manual";
                    statPayload = new
                    {
                        success = success,
                        reason = reason,
                        surfacesType = surfacesType,
                        controlType = controlType,
                        navigationType = navigationType,
                        controlMode = controlMode,
                        tessellationMode = tessellationMode,
                        engineeringSubType = engineeringSubType,
                        useSelectedSurface = useSelectedSurface
                    };
                }
                else
                {
                    statPayload = new
                    {
                        success = success,
                        reason = reason
                    };
                }

                var statRaw = JsonConvert.SerializeObject(statPayload);
                // The topic ends with a slash; an action of "Generate" publishes to
                // renga/stat/Generator/Generate/.
                var message = new Message($"renga/stat/Generator/{action}/", statRaw);
                broker.Publish(message);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "PublishGeneratorStat failed");
            }
        }

        /// <summary>
        /// The two counts are the lengths of the factory's batch id lists taken before a creation
        /// step. Only ids appended after those positions are passed on to the caches, and
        /// exceptions are logged as warnings with the reason.
        /// </summary>
        private void RegisterCreatedFloorObjectsForCaches(
            string reason,
            int beforeFloorIds,
            int beforeOpeningIds)
        {
            try
            {
                var afterFloorIds = GetBatchIdsSince(_services?.FloorFactory?.BatchCreatedFloorIds, beforeFloorIds);
                var afterOpeningIds = GetBatchIdsSince(_services?.FloorFactory?.BatchCreatedOpeningIds, beforeOpeningIds);

                // When `_services` or its factory is null, both lists come back empty and the
                // method returns here, so the call below only runs with a non-null `_services`.
                if (afterFloorIds.Count == 0 && afterOpeningIds.Count == 0)
                {
                    return;
                }

                _services.RegisterCreatedFloorObjects(afterFloorIds, afterOpeningIds, reason);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "RegisterCreatedFloorObjectsForCaches failed ({Reason})", reason ?? string.Empty);
            }
        }

        /// <summary>
        /// Returns positive, de-duplicated ids from the batch list, skipping the first beforeCount
        /// entries when the list has grown past that count. For example, [5, 7, 0, 7, 9] with
        /// beforeCount 2 yields [7, 9]. A null or empty list gives an empty result.
        /// </summary>
        private static List<int> GetBatchIdsSince(List<int> batchIds, int beforeCount)
        {
            if (batchIds == null || batchIds.Count == 0)
            {
                return new List<int>();
            }

            if (beforeCount > 0 && batchIds.Count > beforeCount)
            {
                return batchIds.Skip(beforeCount).Where(id => id > 0).Distinct().ToList();
            }

            // If beforeCount is zero or less, or the list is not longer than beforeCount, the
            // whole list is filtered and returned.
            return batchIds.Where(id => id > 0).Distinct().ToList();
        }

        /// <summary>
        /// Finds control points in a room by type. A null or blank type means "lights", "sensors"
        /// uses the sensor builder's wiring accessories reduced to X and Y, and any other type
        /// gives an empty list. Elapsed time and count are logged either way, and an exception
        /// gives an empty list.
        /// </summary>
        private List<(double X, double Y)> DetectControlPoints(RoomPerimeterData room, string controlType)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var type = string.IsNullOrWhiteSpace(controlType) ? "lights" : controlType.ToLowerInvariant();
            try
            {
                List<(double X, double Y)> points;
                if (string.Equals(type, "sensors", StringComparison.OrdinalIgnoreCase))
                {
                    points = _services.SensorBuilder
                        .DetectWiringAccessoriesWithMetadata(room)
                        .Select(p => (p.X, p.Y))
                        .ToList();
                }
                else if (string.Equals(type, "lights", StringComparison.OrdinalIgnoreCase))
                {
                    points = _services.SpatialIndex.DetectLightingFixturesInsideRoom(room);
                }
                else
                {
                    points = new List<(double X, double Y)>();
                }
                sw.Stop();
                // A null room logs as object id 0; a null point list logs a count of 0.
                _logger.Debug("DetectControlPoints type={0} room={1} count={2} elapsed={3}ms", type, room?.ObjectId ?? 0, points?.Count ?? 0, sw.ElapsedMilliseconds);
                return points;
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.Warn(ex, "DetectControlPoints failed");
                _logger.Debug("DetectControlPoints type={0} room={1} count=0 elapsed={2}ms failed=True", type, room?.ObjectId ?? 0, sw.ElapsedMilliseconds);
                return new List<(double X, double Y)>();
            }
        }

        /// <summary>
        /// Estimates grid rows and columns from the control points in the first effective room. The
        /// points are rotated by the request's rot angle so the clustering runs along the grid's
        /// own axes. Returns true only after the counts have been sent and stored.
        /// </summary>
        private bool TryCalcGridFromLights(JToken data)
        {
            try
            {
                // Only the first room found is measured, even when several room ids are in effect.
                var rooms = _services.GeometryExtractor.ExtractRoomPerimetersByIds(GetEffectiveRoomIds());
                if (rooms == null || rooms.Count == 0)
                {
                    return false;
                }

                var room = rooms[0];
                string controlType = "lights";
                if (data is JObject jsonObj && jsonObj["controlType"] != null)
                {
                    var ct = jsonObj["controlType"].Value<string>();
                    if (!string.IsNullOrWhiteSpace(ct))
                    {
                        controlType = ct.ToLowerInvariant();
                    }
                }
                var points = DetectControlPoints(room, controlType);
                if (points == null || points.Count == 0)
                {
                    return false;
                }

                double angle = 0;
                if (data is JObject dataObj && dataObj["rot"] != null)
                {
                    angle = dataObj["rot"].Value<double>();
                }
                // The angle is reduced modulo 360 before conversion, so 450 becomes 90, or π/2
                // radians. A negative angle keeps its sign, so -90 stays -90.
                double angleRad = (angle % 360) * Math.PI / 180.0;

                var rotated = points
                    .Select(p => Geometry.CoordinateTransform.RotatePoint(p, angleRad))
                    .ToList();

                var xCoords = rotated.Select(p => p.Item1).ToList();
                var yCoords = rotated.Select(p => p.Item2).ToList();
                // Coordinates are grouped with a 500 tolerance on each axis, and the group counts
                // become the column and row counts. Three X clusters and two Y clusters give 3
                // columns by 2 rows.
                var xClusters = PolygonOperations.ClusterCoordinates(xCoords, 500.0);
                var yClusters = PolygonOperations.ClusterCoordinates(yCoords, 500.0);
                // Math.Max keeps both counts at least 1 even if clustering returns no groups.
                int cols = Math.Max(1, xClusters.Count);
                int rows = Math.Max(1, yClusters.Count);

                SendMessage("UpdateParams", new { rows = rows, cols = cols });

                // The counts are also written into the caller's JSON object, so later steps that
                // read the same token see the detected rows and cols.
                if (data is JObject dataObj2)
                {
                    dataObj2["rows"] = rows;
                    dataObj2["cols"] = cols;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a simplified floor outline from every wall baseline on a level. The level id
        /// appears in the log label.
        /// </summary>
        private List<(double, double)> BuildFloorContourFromWalls(
            int levelId,
            double offset,
            double smoothTolerance = 1000.0,
            double axisTolerance = 0.05,
            double notchTolerance = 6000.0)
        {
            var wallLines = _services.GeometryExtractor.ExtractWallBaselinesForLevel(levelId);
            return BuildFloorContourFromWallLines(
                wallLines,
                $"level {levelId}",
                offset,
                smoothTolerance,
                axisTolerance,
                notchTolerance);
        }

        /// <summary>
        /// Same outline as the level version, built only from the given wall ids; a null id
        /// collection logs a count of 0.
        /// </summary>
        private List<(double, double)> BuildFloorContourFromSelectedWalls(
            IReadOnlyCollection<int> wallIds,
            double offset,
            double smoothTolerance = 1000.0,
            double axisTolerance = 0.05,
            double notchTolerance = 6000.0)
        {
            var wallLines = _services.GeometryExtractor.ExtractWallBaselinesByIds(wallIds);
            return BuildFloorContourFromWallLines(
                wallLines,
                $"selected walls ({wallIds?.Count ?? 0})",
                offset,
                smoothTolerance,
                axisTolerance,
                notchTolerance);
        }

        /// <summary>
        /// Turns wall segments into one closed outline. Each segment is buffered by 500 and the
        /// results are unioned, then the outline is grown, simplified, stripped of narrow notches,
        /// simplified again, given merged parallel edges, snapped to axes and cleaned of
        /// self-intersections. Returns null when there are no walls or the union has fewer than 4
        /// points.
        /// </summary>
        private List<(double, double)> BuildFloorContourFromWallLines(
            List<((double, double), (double, double))> wallLines,
            string sourceLabel,
            double offset,
            double smoothTolerance = 1000.0,
            double axisTolerance = 0.05,
            double notchTolerance = 6000.0)
        {
            if (wallLines == null || wallLines.Count == 0)
            {
                _logger.Debug("BuildFloorContourFromWalls: No walls found for " + sourceLabel);
                return null;
            }

            _logger.Debug($"BuildFloorContourFromWalls: Found {wallLines.Count} wall segments for {sourceLabel}");

            // The buffer width is fixed at 500, so the requested offset is measured against it.
            var union = PolygonOperations.BufferAndUnionLines(wallLines, 500.0);

            if (union == null || union.Count < 4)
            {
                _logger.Debug("BuildFloorContourFromWalls: Buffer and union resulted in invalid polygon");
                return null;
            }

            _logger.Debug($"BuildFloorContourFromWalls: Union contour has {union.Count} points");

            // Only the part of the offset beyond the 500 buffer is applied: an offset of 800 grows
            // the outline by a further 300. An offset of 500 or less adds nothing and never
            // shrinks it.
            double additionalOffset = offset - 500.0;
            if (additionalOffset > 0)
            {
                union = PolygonOperations.OffsetPolygonOutward(union, additionalOffset);
                _logger.Debug($"BuildFloorContourFromWalls: After additional offset ({additionalOffset}mm), contour has {union?.Count ?? 0} points");
            }

            // Step 1: Simplify polygon with smoothTolerance (1000mm default)
            if (smoothTolerance > 0 && union != null && union.Count >= 4)
            {
                union = PolygonOperations.SimplifyPolygon(
                    union,
                    epsilon: smoothTolerance,
                    minArea: 0.0,
                    minVertexDistance: smoothTolerance);
                _logger.Debug($"BuildFloorContourFromWalls: After first smoothing (tolerance {smoothTolerance}mm), contour has {union?.Count ?? 0} points");
            }

            // Step 2: Remove small notches (narrower than notchTolerance)
            if (notchTolerance > 0 && union != null && union.Count >= 4)
            {
                union = PolygonOperations.RemoveSmallNotches(
                    union,
                    maxNotchWidth: notchTolerance,
                    minAngleThreshold: 0.1);
                _logger.Debug($"BuildFloorContourFromWalls: After removing small notches (width < {notchTolerance}mm), contour has {union?.Count ?? 0} points");
            }

            // Step 3: Simplify again after notch removal
            if (smoothTolerance > 0 && union != null && union.Count >= 4)
            {
                union = PolygonOperations.SimplifyPolygon(
                    union,
                    epsilon: smoothTolerance,
                    minArea: 0.0,
                    minVertexDistance: smoothTolerance);
                _logger.Debug($"BuildFloorContourFromWalls: After second smoothing (tolerance {smoothTolerance}mm), contour has {union?.Count ?? 0} points");
            }

            // Step 4: Merge parallel edges (straighten edges with minor deviations)
            if (smoothTolerance > 0 && union != null && union.Count >= 4)
            {
                union = PolygonOperations.MergeParallelEdges(
                    union,
                    maxStep: smoothTolerance,
                    angleTolerance: 0.1,
                    useRAG: false);
                _logger.Debug($"BuildFloorContourFromWalls: After merging parallel edges (tolerance {smoothTolerance}mm), contour has {union?.Count ?? 0} points");
            }

            // The axis tolerance is passed through unchanged; zero or a negative value turns
            // snapping off.
            if (axisTolerance > 0 && union != null && union.Count >= 4)
            {
                union = PolygonOperations.SnapPolygonToAxes(union, axisTolerance);
                _logger.Debug($"BuildFloorContourFromWalls: After axis snap (tolerance {axisTolerance}), contour has {union?.Count ?? 0} points");
            }

            // This cleanup does not depend on any tolerance and runs whenever at least 4 points
            // remain.
            if (union != null && union.Count >= 4)
            {
                union = PolygonOperations.RemoveSelfIntersections(union);
            }

            // The result can be null or shorter than 4 points if an intermediate step produced
            // that.
            return union;
        }

        /// <summary>
        /// Curve-based outline for a level. It extracts the level's wall curves and forwards every
        /// tolerance with requireWalls set to true, returning the polygon, preview segments,
        /// processed and boundary curves, the original and simplified polygons and any gaps.
        /// </summary>
        private (
            List<(double x, double y)> polygon,
            List<CurveOffsetProcessor.PreviewSegment> segments,
            List<Renga.ICurve2D> processedCurves,
            List<Renga.ICurve2D> boundaryCurves,
            List<(double x, double y)> originalPolygon,
            List<(double x, double y)> simplifiedPolygon,
            List<(double x, double y)> gaps) BuildFloorContourCurveFromWalls(
            int levelId,
            double offset,
            double roundingRadius = 0.0,
            double axisTolerance = 0.05,
            double mergeTolerance = 1000.0,
            double notchTolerance = 6000.0,
            double gapTolerance = 1000.0,
            double segmentExtendMm = 50.0,
            double useEndpointMaxMm = 200.0)
        {
            var wallCurves = _services.GeometryExtractor.ExtractWallCurvesForLevel(levelId);
            return BuildFloorContourCurveFromWallCurves(
                wallCurves,
                $"level {levelId}",
                requireWalls: true,
                offset,
                roundingRadius,
                axisTolerance,
                mergeTolerance,
                notchTolerance,
                gapTolerance,
                segmentExtendMm,
                useEndpointMaxMm);
        }

        /// <summary>
        /// Same as the level version, but built from the given wall ids and forwarded with
        /// requireWalls set to false.
        /// </summary>
        private (
            List<(double x, double y)> polygon,
            List<CurveOffsetProcessor.PreviewSegment> segments,
            List<Renga.ICurve2D> processedCurves,
            List<Renga.ICurve2D> boundaryCurves,
            List<(double x, double y)> originalPolygon,
            List<(double x, double y)> simplifiedPolygon,
            List<(double x, double y)> gaps) BuildFloorContourCurveFromSelectedWalls(
            IReadOnlyCollection<int> wallIds,
            double offset,
            double roundingRadius = 0.0,
            double axisTolerance = 0.05,
            double mergeTolerance = 1000.0,
            double notchTolerance = 6000.0,
            double gapTolerance = 1000.0,
            double segmentExtendMm = 50.0,
            double useEndpointMaxMm = 200.0)
        {
            var wallCurves = _services.GeometryExtractor.ExtractWallCurvesByIds(wallIds);
            return BuildFloorContourCurveFromWallCurves(
                wallCurves,
                $"selected walls ({wallIds?.Count ?? 0})",
                requireWalls: false,
                offset,
                roundingRadius,
                axisTolerance,
                mergeTolerance,
                notchTolerance,
                gapTolerance,
                segmentExtendMm,
                useEndpointMaxMm);
        }
    }
}
