using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;
using NLog;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Generator.ReflexGrid
{
    /// <summary>
    /// Geometry helpers for the ReflexGrid flow. Contour conversion and insets
    /// go through CurveOffsetProcessor and PolygonOperations.
    /// </summary>
    public static class ReflexGridGeometry
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the exterior PerimeterCurveData for a room, or null.
        /// </summary>
        public static PerimeterCurveData GetRoomContour(RoomPerimeterData room)
        {
            if (room == null) return null;
            return room.PerimeterCurve;
        }

        /// <summary>
        /// Returns the inset Renga.ICurve2D for a room, built with
        /// CurveOffsetProcessor.
        ///
        /// The optional tolerances enable a cleanup pass with the
        /// PolygonOperations helpers (protrusion/recession removal,
        /// axis snapping and edge merging).
        /// </summary>
        public static ICurve2D CreateRoomInset(
            RoomPerimeterData room,
            double wallGap,
            IMath math,
            double widthTolerance = 0,
            double depthTolerance = 0,
            double axisTolerance = 0,
            double mergeTolerance = 0)
        {
            // A missing room or IMath gives null, the same result as a failed inset, so callers
            // cannot tell the two cases apart.
            if (room == null || math == null) return null;

            // Zero gap → caller wants the exterior curve directly.
            if (wallGap <= 0)
            {
                // Negative gaps take this path too, so this method never offsets outward. The
                // result is the plain exterior chained at offset 0.
                return ContourToCurve(room.PerimeterCurve, math);
            }

            try
            {
                var offsetProcessor = new CurveOffsetProcessor(math);

                // 1. Contour → ICurve2D list.
                var roomCurves = offsetProcessor.PerimeterCurveToCurves(room.PerimeterCurve);
                // Fewer than two curves is treated as a failure. It is logged and no offset is
                // tried.
                if (roomCurves == null || roomCurves.Count < 2)
                {
                    _logger.Warn("ReflexGrid CreateRoomInset: PerimeterCurveToCurves failed (curves null or <2)");
                    return null;
                }

                // 2. Offset inward by -wallGap.
                var offsetCurve = offsetProcessor.OffsetAndChainCurves(roomCurves, -wallGap);
                // A failed offset returns null. Unlike the cleanup steps below, it does not fall
                // back to an earlier curve.
                if (offsetCurve == null) return null;

                // The cleanup pass only runs when any of the four
                // tolerances is requested (> 0); otherwise the offset curve
                // is returned untouched.
                bool needsCleanup = widthTolerance > 0 || depthTolerance > 0
                                    || axisTolerance > 0 || mergeTolerance > 0;

                if (!needsCleanup) return offsetCurve;

                // The cleaned result is rebuilt from this polygon, so arcs survive cleanup only as
                // 16-segment approximations. Any stage that leaves fewer than 4 points abandons
                // the whole cleanup and returns the uncleaned offset curve.
                var polygon = CurveOffsetProcessor.CurveToPolygon(offsetCurve, samplesPerSegment: 16);
                if (polygon == null || polygon.Count < 4) return offsetCurve;

                // 3. Reflex cleanup with the caller's tolerances.
                if (widthTolerance > 0 || depthTolerance > 0)
                {
                    polygon = PolygonOperations.RemoveSmallProtrusionsRecessions(
                        polygon,
                        widthTolerance,
                        depthTolerance,
                        0.75);
                    if (polygon == null || polygon.Count < 4) return offsetCurve;
                }

                // 4. Snap, merge and final re-check.
                if (axisTolerance > 0 || mergeTolerance > 0)
                {
                    if (axisTolerance > 0)
                    {
                        // axisTolerance drives both the collinear merge and the axis snap, in that
                        // order.
                        polygon = PolygonOperations.MergeCollinearEdges(polygon, axisTolerance);
                        polygon = PolygonOperations.SnapPolygonToAxes(polygon, axisTolerance);
                    }

                    if (mergeTolerance > 0)
                    {
                        // The parallel tolerance borrows axisTolerance when one is set and is 0.1
                        // otherwise. For example, axis 0 and merge 5 give
                        // MergeParallelEdges(polygon, 5, 0.1, true).
                        double parallelTol = axisTolerance > 0 ? axisTolerance : 0.1;
                        polygon = PolygonOperations.MergeParallelEdges(polygon, mergeTolerance, parallelTol, true);
                    }

                    if (polygon == null || polygon.Count < 4) return offsetCurve;
                }

                // 5. Polygon → ICurve2D. If the adapter returns null we fall
                //    back to the pre-cleanup curve.
                var cleanedCurve = offsetProcessor.CreateCurveFromPolygon(polygon);
                return cleanedCurve ?? offsetCurve;
            }
            catch (Exception ex)
            {
                // Any exception yields null rather than the exterior contour.
                _logger.Warn(ex, "ReflexGrid CreateRoomInset: curve-based offset failed");
                return null;
            }
        }

        /// <summary>
        /// Converts a PerimeterCurveData (ordered segment list) into an
        /// ICurve2D via CurveOffsetProcessor with offset=0 (identity chain).
        /// Returns null on failure.
        /// </summary>
        public static ICurve2D ContourToCurve(PerimeterCurveData contour, IMath math)
        {
            if (contour == null || math == null) return null;
            try
            {
                var offsetProcessor = new CurveOffsetProcessor(math);
                var curves = offsetProcessor.PerimeterCurveToCurves(contour);
                if (curves == null || curves.Count < 2) return null;
                // Offset 0 only chains the segments into one curve; no geometry moves.
                return offsetProcessor.OffsetAndChainCurves(curves, 0.0);
            }
            catch
            {
                // Failures here are swallowed without logging, unlike in the inset and outset
                // methods.
                return null;
            }
        }

        /// <summary>
        /// Returns the inner contours (holes) stored on a RoomPerimeterData.
        /// Filters out malformed entries (null, &lt; 2 segments).
        /// </summary>
        public static List<PerimeterCurveData> GetInnerContours(RoomPerimeterData room)
        {
            // Never returns null. A missing or empty list gives a new empty list, and the filtered
            // result is a new list that is not shared with the room.
            if (room?.InnerContourCurves == null || room.InnerContourCurves.Count == 0)
                return new List<PerimeterCurveData>();
            return room.InnerContourCurves
                .Where(c => c != null && c.Segments != null && c.Segments.Count >= 2)
                .ToList();
        }

        /// <summary>
        /// Returns an offset ICurve2D representing the hole shape OUTSET by
        /// `outset` mm (positive = bigger). Tries outer boundary extraction
        /// first and falls back to a plain positive-offset curve.
        /// </summary>
        public static ICurve2D CreateInnerContourOutset(
            PerimeterCurveData innerContour,
            double outset,
            IMath math)
        {
            // Unlike CreateRoomInset, a zero or negative amount returns null instead of the
            // unchanged contour.
            if (innerContour == null || math == null || outset <= 0) return null;
            try
            {
                var offsetProcessor = new CurveOffsetProcessor(math);
                var curves = offsetProcessor.PerimeterCurveToCurves(innerContour);
                if (curves == null || curves.Count < 2)
                {
                    _logger.Warn("ReflexGrid CreateInnerContourOutset: PerimeterCurveToCurves failed");
                    return null;
                }
                // Try outer-boundary-only extraction first
                var outer = offsetProcessor.OffsetAndExtractOuterBoundary(curves, outset);
                if (outer != null) return outer;
                // Fallback: positive offset
                return offsetProcessor.OffsetAndChainCurves(curves, outset);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "ReflexGrid CreateInnerContourOutset failed");
                return null;
            }
        }

        /// <summary>
        /// Converts ICurve2D to a List&lt;object&gt; of segments.
        /// Each segment is converted to "line" or "arc" with coordinates, angle, and radius.
        /// </summary>
        public static List<object> ICurve2DToRoomSegments(ICurve2D curve)
        {
            // Always returns a non-null list; a null curve gives an empty one.
            var result = new List<object>();
            if (curve == null) return result;

            var polyCurve = curve as IPolyCurve2D;
            if (polyCurve == null)
            {
                // A curve that is not a poly-curve is emitted as a single segment.
                AppendSegmentToRoomSegments(curve, result);

                return result;
            }

            for (int i = 0; i < polyCurve.GetSegmentCount(); i++)
            {
                var seg = polyCurve.GetSegment(i);
                // Null segments are skipped, so the output may hold fewer entries than
                // GetSegmentCount reports.
                if (seg != null)
                    AppendSegmentToRoomSegments(seg, result);
            }
            return result;
        }

        /// <summary>
        /// Appends a single ICurve2D segment to the result list as "line" or "arc".
        /// </summary>
        private static void AppendSegmentToRoomSegments(ICurve2D curve, List<object> result)
        {
            // A segment that throws is logged at Debug level and dropped, and the remaining
            // segments are still emitted.
            try
            {
                var begin = curve.GetBeginPoint();
                var end = curve.GetEndPoint();
                var start = new { X = begin.X, Y = begin.Y };
                var endPoint = new { X = end.X, Y = end.Y };

                if (curve.Curve2DType == Curve2DType.C2DT_Arc)
                {
                    var arc = curve as IArc2D;
                    // An arc that cannot be cast to IArc2D falls through and is written as a
                    // straight "line" between its endpoints.
                    if (arc != null)
                    {
                        var center = arc.GetCenter();
                        double radius = arc.GetRadius();
                        double length = curve.GetLength();
                        // Convert arc length to angle in radians: angle = length / radius
                        double angleRadians = radius > 1e-9 ? length / radius : 0.0;
                        bool isClockwise = arc.IsClockwise();
                        result.Add(new
                        {
                            type = "arc",
                            start = start,
                            end = endPoint,
                            center = new { X = center.X, Y = center.Y },
                            radius = radius,
                            angleRadians = angleRadians,
                            isClockwise = isClockwise
                        });
                        return;
                    }
                }
                result.Add(new { type = "line", start = start, end = endPoint });
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "AppendSegmentToRoomSegments failed");
            }
        }
    }
}
