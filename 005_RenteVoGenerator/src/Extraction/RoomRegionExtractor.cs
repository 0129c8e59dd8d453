/*
 * Turns a Renga room's floor region into RoomRegionData, which holds an outer contour and any
 * inner contours as line and arc segment records. Automatic rooms pass a cached interior point
 * (the room's ControlPoint) to CalculateRegion and convert each returned contour. Non-automatic
 * rooms take their outer contour from their baseline in global coordinates and call
 * CalculateRegion, seeded at the polygon centroid, only to find holes. Both paths send contours
 * through ConvertRegionToPerimeterCurve, which flattens nested poly-curves via
 * ProcessCurveToSegments, tags segments with source object ids when a region description is
 * present, and decides whether the contour is closed. Failures are logged and returned as null
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renga;
using NLog;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Extraction
{
    public class RoomRegionExtractor
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Renga application handle used for model lookups and the API version check; the
        /// constructor rejects null.
        /// </summary>
        private readonly Renga.Application _app;
        /// <summary>
        /// Id of the room most recently passed to ExtractRoomRegion; it is read only by
        /// GetCurrentRoomName, so that curve warnings can name the room being processed.
        /// </summary>
        private int _lastRoomId;
        /// <summary>
        /// Interior points keyed by room id, filled by FindRoomInteriorPoint and never refreshed on
        /// their own; an entry stays until ClearCache or ClearRoomCache removes it, so a moved room
        /// keeps its old seed point until then.
        /// </summary>
        private readonly Dictionary<int, Renga.Point2D> _roomInteriorPointCache = new Dictionary<int, Point2D>();

        public RoomRegionExtractor(Renga.Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
        }

        /// <summary>
        /// Returns null for a null room, an unsupported API, any failed step, or when no outer
        /// contour survives conversion; every exception is caught and logged here. roomId is stored
        /// in the result, used as the cache key and, on the baseline path, used as the model object
        /// id.
        /// </summary>
        public RoomRegionData? ExtractRoomRegion(Renga.IRoom? room, int roomId)
        {
            if (room == null) return null;

            // Set before any work so that warnings raised deep in segment conversion report this
            // room.
            _lastRoomId = roomId;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Gate for both paths: on an unsupported version the room is skipped outright,
                // even when it is non-automatic.
                if (!IsRoomRegionApiSupported())
                {
                    Logger.Warn($"Room Region API is unavailable for current Renga version ({GetCurrentRengaVersionLabel()}). Room {roomId} extraction skipped.");
                    stopwatch.Stop();
                    return null;
                }

                // Non-automatic rooms are taken from their baseline; automatic rooms go on to
                // CalculateRegion.
                if (!room.Automatic)
                {
                    var baselineData = ExtractRoomRegionFromBaseline(room, roomId);
                    if (baselineData == null)
                    {
                        stopwatch.Stop();
                        return null;
                    }
                    stopwatch.Stop();
                    Logger.Debug($"RoomRegion extracted from Baseline in {stopwatch.ElapsedMilliseconds}ms for room {roomId} ({baselineData.RoomName})");
                    return baselineData;
                }

                // CalculateRegion needs a point inside the room; it comes from the room's
                // ControlPoint, cached per roomId.
                var interiorPoint = FindRoomInteriorPoint(room, roomId);
                if (interiorPoint == null)
                {
                    Logger.Warn($"Could not find interior point for room {roomId} ({room.RoomName})");
                    stopwatch.Stop();
                    return null;
                }

                // The returned description holds both the region and the lookup from curve
                // TrackingId to object id that is later used for SourceObjectId.
                var regionDescription = room.CalculateRegion(interiorPoint.Value);
                if (regionDescription == null)
                {
                    Logger.Warn($"CalculateRegion returned null for room {roomId} ({room.RoomName})");
                    stopwatch.Stop();
                    return null;
                }

                var region = regionDescription.Region;
                if (region == null)
                {
                    Logger.Warn($"Region is null for room {roomId} ({room.RoomName})");
                    stopwatch.Stop();
                    return null;
                }

                var roomRegionData = new RoomRegionData
                {
                    RoomId = roomId,
                    RoomName = room.RoomName ?? "",
                    RoomNumber = room.RoomNumber ?? "",
                    ExtractionTimestamp = DateTime.Now,
                    IsAutomatic = room.Automatic
                };

                int contourCount = region.GetContourCount();
                if (Logger.IsDebugEnabled)
                    Logger.Debug($"Room {roomId} has {contourCount} contours");

                // Contour 0 is taken as the outer boundary and the rest as holes. If contour 0 is
                // not a poly-curve or fails conversion, later contours still go to InnerContours
                // and OuterContour stays null, so the room is rejected below.
                for (int contourIndex = 0; contourIndex < contourCount; contourIndex++)
                {
                    var polyCurve = region.GetContour(contourIndex) as IPolyCurve2D;
                    if (polyCurve == null)
                    {
                        Logger.Warn($"Contour {contourIndex} is not IPolyCurve2D for room {roomId}");
                        continue;
                    }

                    // The region description is passed so that each segment can be tagged with the
                    // id of the object that bounds it.
                    var perimeterCurveData = ConvertRegionToPerimeterCurve(polyCurve, regionDescription);

                    if (perimeterCurveData != null)
                    {
                        if (contourIndex == 0)
                            roomRegionData.OuterContour = perimeterCurveData;
                        else
                            roomRegionData.InnerContours.Add(perimeterCurveData);
                    }
                }

                if (roomRegionData.OuterContour == null)
                {
                    Logger.Warn($"No outer contour found for room {roomId}");
                    stopwatch.Stop();
                    return null;
                }

                stopwatch.Stop();
                Logger.Debug($"RoomRegion extracted in {stopwatch.ElapsedMilliseconds}ms for room {roomId} ({roomRegionData.RoomName})");
                Logger.Debug($"Outer contour: {roomRegionData.OuterContour.Segments.Count} segments");
                Logger.Debug($"Inner contours: {roomRegionData.InnerContours.Count}");
                Logger.Debug($"Room Automatic: {room.Automatic}");
                return roomRegionData;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Logger.Error(ex, $"Failed to extract room region for room {roomId}");
                return null;
            }
        }

        /// <summary>
        /// Clears the cached interior points. Call this when plugin is reset or when
        /// room geometry may have changed.
        /// </summary>
        public void ClearCache()
        {
            _roomInteriorPointCache.Clear();
            if (Logger.IsDebugEnabled)
                Logger.Debug("Room region cache cleared");
        }

        /// <summary>
        /// Clears the cached interior point for a specific room.
        /// </summary>
        public void ClearRoomCache(int roomId)
        {
            _roomInteriorPointCache.Remove(roomId);
            if (Logger.IsDebugEnabled)
                Logger.Debug($"Room region cache cleared for room {roomId}");
        }

        /// <summary>
        /// Looks up the name of the object with id _lastRoomId for log messages; a missing object,
        /// a null anywhere in the chain or an exception yields "unknown".
        /// </summary>
        private string GetCurrentRoomName()
        {
            try
            {
                return _app?.Project?.Model?.GetObjects()?.GetById(_lastRoomId)?.Name ?? "unknown";
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug(ex, "GetCurrentRoomName failed");
                return "unknown";
            }
        }

        /// <summary>
        /// Builds RoomRegionData for a non-automatic room. The outer contour is the baseline
        /// converted to global coordinates by RengaPlacementHelper, without a region description,
        /// so its segments get no SourceObjectId. Holes come from a separate CalculateRegion call;
        /// if that call cannot run, the result has no inner contours. Returns null when the model,
        /// the object, the baseline or its conversion is missing.
        /// </summary>
        private RoomRegionData? ExtractRoomRegionFromBaseline(Renga.IRoom room, int roomId)
        {
            try
            {
                var model = _app?.Project?.Model;
                if (model == null) return null;

                // roomId is used directly as the model object id here.
                var modelObject = model.GetObjects().GetById(roomId);
                if (modelObject == null) return null;

                var baseline = modelObject as IBaseline2DObject;
                if (baseline == null)
                {
                    if (Logger.IsDebugEnabled)
                        Logger.Debug($"Room {roomId} is not IBaseline2DObject");
                    return null;
                }

                var curve = RengaPlacementHelper.GetBaseline2DInGlobalCS(baseline);
                if (curve == null)
                {
                    Logger.Warn($"GetBaselineInCS() returned null for room {roomId}");
                    return null;
                }

                // Only a poly-curve baseline is accepted; any other curve type ends the extraction
                // with null.
                var polyCurve = curve as IPolyCurve2D;
                if (polyCurve == null)
                {
                    Logger.Warn($"Baseline for room {roomId} is not IPolyCurve2D");
                    return null;
                }

                int segCount = polyCurve.GetSegmentCount();
                if (Logger.IsDebugEnabled)
                    Logger.Debug($"Baseline for room {roomId}: {segCount} segments, in global CS");

                var perimeter = ConvertPolyCurveToPerimeterCurve(polyCurve, fromBaseline: true);
                if (perimeter == null) return null;

                // Compute inner contours for rooms with holes (elevator shafts, stairwells, etc.)
                var innerContours = new List<PerimeterCurveData>();
                // The perimeter is turned into a polygon so that its centroid can seed
                // CalculateRegion; a null polygon or one with fewer than three points skips the
                // hole search.
                var polyCoords = BuildPolygonFromPerimeterCurve(perimeter);
                if (polyCoords != null && polyCoords.Count >= 3)
                {
                    // Use polygon centroid as point inside region
                    var centroid = RenteVo.Generator.Geometry.PolygonOperations.PolygonCentroid(polyCoords);
                    var centroidPt = new Renga.Point2D { X = centroid.X, Y = centroid.Y };

                    if (IsRoomRegionApiSupported())
                    {
                        var regionDesc = room.CalculateRegion(centroidPt);
                        if (regionDesc != null && regionDesc.Region != null)
                        {
                            var reg = regionDesc.Region;
                            int contourCount = reg.GetContourCount();
                            // First contour is outer — already have from baseline; skip
                            for (int i = 1; i < contourCount; i++)
                            {
                                var pc = reg.GetContour(i) as IPolyCurve2D;
                                if (pc == null) continue;
                                // Inner contours are converted with the region description, so
                                // their segments carry source object ids, unlike the outer
                                // baseline contour.
                                var innerData = ConvertRegionToPerimeterCurve(pc, regionDesc);
                                if (innerData != null) innerContours.Add(innerData);
                            }
                        }
                    }
                }

                Logger.Debug($"Baseline room {roomId}: Outer contour has {perimeter.Segments.Count} segments, {innerContours.Count} inner contours");

                return new RoomRegionData
                {
                    RoomId = roomId,
                    RoomName = room.RoomName ?? "",
                    RoomNumber = room.RoomNumber ?? "",
                    OuterContour = perimeter,
                    InnerContours = innerContours,
                    ExtractionTimestamp = DateTime.Now,
                    IsAutomatic = false
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to extract room region from Baseline for room {roomId}");
                return null;
            }
        }

        /// <summary>
        /// Wrapper for the baseline path: it converts without a region description, so no
        /// SourceObjectId is looked up.
        /// </summary>
        private PerimeterCurveData? ConvertPolyCurveToPerimeterCurve(Renga.IPolyCurve2D contour, bool fromBaseline = false)
            => ConvertRegionToPerimeterCurve(contour, fromBaseline: fromBaseline);

        /// <summary>
        /// Converts the perimeter to an X/Y vertex list via PolygonOperations; the result may be
        /// null.
        /// </summary>
        private static List<(double X, double Y)>? BuildPolygonFromPerimeterCurve(PerimeterCurveData contour)
            => Geometry.PolygonOperations.PerimeterCurveToPolygon(contour, 12);

        /// <summary>
        /// Returns null for null or non-automatic rooms. Otherwise it returns the cached point for
        /// roomId, or reads ControlPoint once and caches it; ControlPoint is not read again until
        /// that cache entry is cleared.
        /// </summary>
        private Renga.Point2D? FindRoomInteriorPoint(Renga.IRoom? room, int roomId)
        {
            if (room == null) return null;

            // For non-automatic rooms, ControlPoint is not meaningful — skip.
            if (!room.Automatic) return null;

            if (_roomInteriorPointCache.TryGetValue(roomId, out var cachedPoint))
                return cachedPoint;

            // ControlPoint lies inside the room region — use it directly
            var controlPoint = room.ControlPoint;

            if (Logger.IsDebugEnabled)
                Logger.Debug($"Using ControlPoint for automatic room {roomId}: ({controlPoint.X}, {controlPoint.Y})");

            _roomInteriorPointCache[roomId] = controlPoint;
            return controlPoint;
        }

        /// <summary>
        /// Both version helpers delegate to RengaRoomRegionApi with the application handle.
        /// </summary>
        private bool IsRoomRegionApiSupported()
        {
            return RengaRoomRegionApi.IsSupported(_app);
        }

        private string GetCurrentRengaVersionLabel()
        {
            return RengaRoomRegionApi.GetVersionLabel(_app);
        }

        /// <summary>
        /// Flattens one curve into line and arc segment records, each paired with its source curve,
        /// which ConvertRegionToPerimeterCurve needs for its TrackingId. Nested poly-curves
        /// recurse, and their pieces get consecutive indices starting at baseIndex: a poly-curve at
        /// baseIndex 3 holding a line, an arc and a line yields indices 3, 4 and 5. Undefined or
        /// other curve types are logged and dropped, so the list can be empty.
        /// </summary>
        private List<(PerimeterSegmentData segment, Renga.ICurve2D curve)> ProcessCurveToSegments(Renga.ICurve2D curve, int baseIndex, bool fromBaseline)
        {
            var result = new List<(PerimeterSegmentData, Renga.ICurve2D)>();

            if (curve == null)
                return result;

            switch (curve.Curve2DType)
            {
                case Curve2DType.Curve2DType_Line:
                    var lineSeg = ConvertLineSegment(curve, baseIndex);
                    if (lineSeg != null)
                        result.Add((lineSeg, curve));
                    break;

                case Curve2DType.Curve2DType_Arc:
                    var arcSeg = ConvertArcSegment(curve, baseIndex, fromBaseline);
                    if (arcSeg != null)
                        result.Add((arcSeg, curve));
                    break;

                case Curve2DType.Curve2DType_PolyCurve:
                    var polyCurve = curve as IPolyCurve2D;
                    if (polyCurve != null)
                    {
                        int innerSegmentsCount = 0;
                        for (int i = 0; i < polyCurve.GetSegmentCount(); i++)
                        {
                            var innerSegment = polyCurve.GetSegment(i);
                            if (innerSegment != null)
                            {
                                var innerResults = ProcessCurveToSegments(innerSegment, baseIndex + innerSegmentsCount, fromBaseline);
                                foreach (var (segData, segCurve) in innerResults)
                                {
                                    result.Add((segData, segCurve));
                                }
                                // Advances by the number of records actually produced, so pieces
                                // that are skipped leave no gaps in the numbering.
                                innerSegmentsCount += innerResults.Count;
                            }
                        }
                    }
                    else
                    {
                        Logger.Warn($"PolyCurve at index {baseIndex} could not be cast to IPolyCurve2D");
                    }
                    break;

                case Curve2DType.Curve2DType_Undefined:
                    Logger.Warn($"Curve2DType_Undefined at index {baseIndex} (room: {GetCurrentRoomName()}), skipping");
                    break;

                default:
                    Logger.Warn($"Unsupported curve type {curve.Curve2DType} at index {baseIndex} (room: {GetCurrentRoomName()}), skipping");
                    break;
            }

            return result;
        }

        /// <summary>
        /// Converts one contour into PerimeterCurveData. Each top-level segment (index i) is
        /// expanded through ProcessCurveToSegments and optionally tagged with SourceObjectId;
        /// segment lengths are summed into the perimeter length, and then closure is tested.
        /// Returns null for a null contour, for a contour with no valid segments, for a single open
        /// segment, or on any exception.
        /// </summary>
        private PerimeterCurveData? ConvertRegionToPerimeterCurve(Renga.IPolyCurve2D? contour, Renga.IRoomRegionDescription? regionDesc = null, bool fromBaseline = false)
        {
            if (contour == null) return null;

            try
            {
                var segments = new List<PerimeterSegmentData>();
                var segmentCurves = new List<Renga.ICurve2D>();

                var segmentCount = contour.GetSegmentCount();
                for (int i = 0; i < segmentCount; i++)
                {
                    var curve = contour.GetSegment(i);
                    if (curve == null) continue;

                    var segmentResults = ProcessCurveToSegments(curve, i, fromBaseline);
                    foreach (var (segmentData, segmentCurve) in segmentResults)
                    {
                        if (segmentData != null)
                        {
                            if (regionDesc != null)
                            {
                                // TrackingId links the curve to the model object that bounds the
                                // room; a failed lookup leaves SourceObjectId unset but keeps the
                                // segment.
                                try { segmentData.SourceObjectId = regionDesc.GetObjectId(segmentCurve.TrackingId); }
                                catch (Exception ex)
                                {
                                    if (Logger.IsDebugEnabled)
                                        Logger.Debug(ex, $"GetObjectId failed for segment TrackingId={segmentCurve.TrackingId}");
                                }
                            }
                            segments.Add(segmentData);
                        }
                    }
                }

                // The total is the sum of the stored segment lengths; arcs add their curve length
                // even when they fall back to line records.
                double perimeterLength = 0;
                foreach (var segData in segments)
                    perimeterLength += segData.Length;

                bool isClosed = segments.Count > 0;

                // With two or more segments the contour counts as closed only when the first
                // segment's start matches the last segment's end within 1e-6 on both axes.
                // Segments are typed only "line" or "arc", so the three branches below cover every
                // pair and all apply the same test; for example, a first start of (0,0) and a last
                // end of (0.0000004,0) is closed, while (0.00001,0) is open.
                if (isClosed && segments.Count >= 2)
                {
                    var firstSeg = segments[0];
                    var lastSeg = segments[segments.Count - 1];

                    const double epsilon = 1e-6;
                    bool lastEndClosesFirst = false;

                    if (firstSeg.Type == "line" && lastSeg.Type == "line")
                    {
                        lastEndClosesFirst = firstSeg.Geometry != null && lastSeg.Geometry != null &&
                            Math.Abs(firstSeg.Geometry.Start.X - lastSeg.Geometry.End.X) < epsilon &&
                            Math.Abs(firstSeg.Geometry.Start.Y - lastSeg.Geometry.End.Y) < epsilon;
                    }
                    else if (firstSeg.Type == "arc" && lastSeg.Type == "arc")
                    {
                        if (firstSeg.Geometry == null || lastSeg.Geometry == null)
                        {
                            lastEndClosesFirst = false;
                        }
                        else
                        {
                        var firstStartX = firstSeg.Geometry.Start.X;
                        var firstStartY = firstSeg.Geometry.Start.Y;
                        var lastEndX = lastSeg.Geometry.End.X;
                        var lastEndY = lastSeg.Geometry.End.Y;
                        lastEndClosesFirst =
                            Math.Abs(firstStartX - lastEndX) < epsilon &&
                            Math.Abs(firstStartY - lastEndY) < epsilon;
                        }
                    }
                    else if ((firstSeg.Type == "line" && lastSeg.Type == "arc") ||
                             (firstSeg.Type == "arc" && lastSeg.Type == "line"))
                    {
                        if (firstSeg.Geometry == null || lastSeg.Geometry == null)
                        {
                            lastEndClosesFirst = false;
                        }
                        else
                        {
                        var firstStartX = firstSeg.Geometry.Start.X;
                        var firstStartY = firstSeg.Geometry.Start.Y;
                        var lastEndX = lastSeg.Geometry.End.X;
                        var lastEndY = lastSeg.Geometry.End.Y;
                        lastEndClosesFirst =
                            Math.Abs(firstStartX - lastEndX) < epsilon &&
                            Math.Abs(firstStartY - lastEndY) < epsilon;
                        }
                    }

                    isClosed = lastEndClosesFirst;
                }
                else if (segments.Count == 1)
                {
                    // A single segment counts as closed only if it returns to its own start point.
                    var seg0 = segments[0];
                    isClosed = seg0.Geometry != null &&
                        Math.Abs(seg0.Geometry.Start.X - seg0.Geometry.End.X) < 1e-6 &&
                        Math.Abs(seg0.Geometry.Start.Y - seg0.Geometry.End.Y) < 1e-6;
                }

                if (Logger.IsDebugEnabled)
                    Logger.Debug($"Contour has {segments.Count} segments, IsClosed={isClosed}");

                if (segments.Count == 0)
                {
                    Logger.Warn("No valid segments extracted from contour - contour may be empty or all segments were skipped");
                    return null;
                }

                // Open contours with two or more segments are still returned, with IsClosed false;
                // only a lone open segment is rejected.
                if (!isClosed && segments.Count < 2)
                {
                    Logger.Warn($"Contour is not closed and has only {segments.Count} segments - invalid");
                    return null;
                }

                if (Logger.IsDebugEnabled)
                    Logger.Debug($"Converted contour: {segments.Count} segments, totalLength={perimeterLength:F1}, IsClosed={isClosed}");

                return new PerimeterCurveData
                {
                    CurveType = "2D",
                    IsPolycurve = true,
                    IsClosed = isClosed,
                    Length = perimeterLength,
                    Segments = segments
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to convert contour to PerimeterCurveData");
                return null;
            }
        }

        /// <summary>
        /// Records a straight segment from the curve's begin point, end point and length; any API
        /// exception is logged and gives null, which drops the segment.
        /// </summary>
        private PerimeterSegmentData? ConvertLineSegment(Renga.ICurve2D curve, int index)
        {
            try
            {
                var startPoint = curve.GetBeginPoint();
                var endPoint = curve.GetEndPoint();
                var length = curve.GetLength();

                return new PerimeterSegmentData
                {
                    Index = index,
                    Type = "line",
                    Length = length,
                    Geometry = new PerimeterLineGeometry2D
                    {
                        Start = new BaselinePoint2D { X = startPoint.X, Y = startPoint.Y },
                        End = new BaselinePoint2D { X = endPoint.X, Y = endPoint.Y }
                    }
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to convert line segment at index {index}");
                return null;
            }
        }

        /// <summary>
        /// Produces an arc record when the curve is a circular IArc2D with a radius between 1e-9
        /// and 100000 and a swept angle of at least 0.01 rad. Otherwise, or if reading the arc
        /// fails, it returns a line record between the same endpoints that keeps the arc's length.
        /// fromBaseline appears only in the debug log.
        /// </summary>
        private PerimeterSegmentData? ConvertArcSegment(Renga.ICurve2D curve, int index, bool fromBaseline = false)
        {
            try
            {
                var startPoint = curve.GetBeginPoint();
                var endPoint = curve.GetEndPoint();
                var length = curve.GetLength();

                var s = new BaselinePoint2D { X = startPoint.X, Y = startPoint.Y };
                var e = new BaselinePoint2D { X = endPoint.X, Y = endPoint.Y };

                var arc = curve as Renga.IArc2D;
                if (arc != null && arc.IsCircular())
                {
                    try
                    {
                        var center = arc.GetCenter();
                        var radius = arc.GetRadius();

                        if (radius > 1e-9 && radius < 100000)
                        {
                            // Swept angle from arc length: a length of 3.1416 with radius 2 gives
                            // about 1.5708 rad, or 90 degrees.
                            double arcAngle = length / radius;

                            // Cap arcAngle at 2π.
                            if (arcAngle > 2.0 * Math.PI)
                                arcAngle = 2.0 * Math.PI;

                            // Arcs that sweep less than 0.01 rad (about 0.57 degrees) fall through
                            // and are stored as lines.
                            if (arcAngle >= 0.01)
                            {
                                bool clockwise = arc.IsClockwise();
                                // Renga's clockwise flag is checked against the endpoint geometry
                                // before it is stored.
                                bool resolvedClockwise = ResolveArcDirection(s.X, s.Y, e.X, e.Y, center.X, center.Y, arcAngle, clockwise);

                                if (Logger.IsDebugEnabled)
                                    Logger.Debug($"Arc at index {index}: center=({center.X:F1}, {center.Y:F1}), radius={radius:F1}, angle={arcAngle * 180 / Math.PI:F1}°, clockwise={resolvedClockwise} raw={clockwise} fromBaseline={fromBaseline}");

                                return new PerimeterSegmentData
                                {
                                    Index = index,
                                    Type = "arc",
                                    Length = length,
                                    Geometry = new PerimeterLineGeometry2D { Start = s, End = e },
                                    Center = new RenteVo.Generator.Models.BaselinePoint2D { X = center.X, Y = center.Y },
                                    Radius = radius,
                                    ArcAngleRadians = arcAngle,
                                    Direction = resolvedClockwise ? "clockwise" : "counterclockwise"
                                };
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                            Logger.Debug(ex, $"Arc circular branch failed at index {index}, falling back to line");
                    }
                }

                return new PerimeterSegmentData
                {
                    Index = index,
                    Type = "line",
                    Length = length,
                    Geometry = new PerimeterLineGeometry2D { Start = s, End = e }
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to convert arc segment at index {index}");
                return null;
            }
        }

        /// <summary>
        /// Compares the angular travel between the endpoints against the expected arc angle
        /// to resolve the arc direction.
        /// Falls back to rawClockwise for full circles or when geometry is ambiguous.
        /// </summary>
        private static bool ResolveArcDirection(
            double sx, double sy, double ex, double ey,
            double cx, double cy,
            double arcAngleRadians, bool rawClockwise)
        {
            // For sweeps within 1e-3 rad of a full turn the endpoints coincide, so the geometry
            // cannot show a direction.
            if (arcAngleRadians >= 2.0 * Math.PI - 1e-3)
                return rawClockwise;

            // Angles follow Atan2, so forwardDelta is the counterclockwise travel from start to
            // end in [0, 2π), and clockwiseDelta is the same travel taken the other way. With
            // centre (0,0), start (1,0) and end (0,1), forwardDelta is π/2: an arcAngle of π/2
            // gives errForward 0 and a counterclockwise result, and an arcAngle of 3π/2 gives
            // errClockwise 0 and a clockwise result.
            double startAngle = Math.Atan2(sy - cy, sx - cx);
            double endAngle   = Math.Atan2(ey - cy, ex - cx);

            double forwardDelta = endAngle - startAngle;
            while (forwardDelta < 0) forwardDelta += 2 * Math.PI;
            while (forwardDelta >= 2 * Math.PI) forwardDelta -= 2 * Math.PI;

            double clockwiseDelta = forwardDelta - 2 * Math.PI;

            double errForward  = Math.Abs(forwardDelta - arcAngleRadians);
            double errClockwise = Math.Abs(Math.Abs(clockwiseDelta) - arcAngleRadians);

            // If the better match has an error > 0.1 rad (~5.7°), geometry is ambiguous
            // — fall back to Renga's own direction flag.
            if (Math.Min(errForward, errClockwise) > 0.1)
                return rawClockwise;

            // Exact tie: trust rawClockwise.
            if (Math.Abs(errForward - errClockwise) < 1e-6)
                return rawClockwise;

            return errClockwise < errForward; // true = clockwise
        }
    }
}
