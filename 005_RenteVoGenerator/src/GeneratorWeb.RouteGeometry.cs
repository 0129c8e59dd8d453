/*
 * Works out plan-view (XY) geometry for route previews. It finds a point for each route endpoint,
 * reverses the segment chain when its ends line up better the other way round, projects a point
 * onto the route's 3D contour and samples that contour into 2D segments. It also finds exported 3D
 * objects by model object id and computes their XY bounding box. Endpoint lookup falls back from a
 * port point, to the object's own point, to the centre of its exported mesh bounds. Nearly every
 * method catches exceptions and reports failure through a bool or NaN outputs, so callers must
 * check the result before using any out values.
 */
using System;
using System.Collections.Generic;
using Velveren.Common;
using static Velveren.Common.EngineeringRouteConnectorSelection;
using Renga;
using Velveren.Interface;
using Newtonsoft.Json;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Reads Z from a dynamic point. If the member access throws or the value is NaN or
        /// infinite, the method returns fallbackZ instead.
        /// </summary>
        private static double TryReadPointZ(dynamic point, double fallbackZ)
        {
            try
            {
                double z = point.Z;
                return double.IsFinite(z) ? z : fallbackZ;
            }
            catch
            {
                return fallbackZ;
            }
        }

        /// <summary>
        /// Tries three point sources in a fixed order and returns true at the first one that
        /// succeeds.
        /// </summary>
        private bool TryResolveRouteEndpointPoint(
            IProject project,
            dynamic modelObjects,
            int objectId,
            int portIndex,
            out (double X, double Y) point)
        {
            // The point is set before the early return so that a caller rejected for a
            // non-positive id or null collection receives (NaN, NaN).
            point = (double.NaN, double.NaN);
            if (objectId <= 0 || modelObjects == null)
                return false;

            object modelObject = null;
            try
            {
                // If GetById throws, modelObject stays null, which skips the port and object steps
                // and goes straight to the exported geometry fallback.
                modelObject = modelObjects.GetById(objectId);
            }
            catch
            {
            }

            // The port step runs only when the object exposes ports and portIndex lies within
            // 0..Count-1; an exception inside it falls through to the next source.
            if (modelObject is IEntityWithPorts entityWithPorts
                && portIndex >= 0
                && portIndex < entityWithPorts.Count)
            {
                try
                {
                    IPort port = entityWithPorts.GetByIndex(portIndex);
                    if (port != null
                        && TryResolvePortPoint(modelObject, port, out point))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            if (modelObject != null
                && TryResolveEngineeringObjectPoint(modelObject, out point))
            {
                return true;
            }

            // This last fallback needs only the id and the project, so it still runs when the
            // model object could not be found.
            if (TryResolveExportedGeometryCenter(project, objectId, out point))
                return true;

            return false;
        }

        /// <summary>
        /// Returns the same list instance when parameters or segments are missing, when either
        /// endpoint cannot be resolved, or when the current order already fits. Otherwise it
        /// returns a new, reversed list.
        /// </summary>
        private List<RouteSegment2D> OrientRouteSegmentsForPreview(
            IProject project,
            dynamic modelObjects,
            IRouteParams routeParams,
            List<RouteSegment2D> segments)
        {
            if (routeParams == null || segments == null || segments.Count == 0)
                return segments;

            (double X, double Y) sourcePoint = (double.NaN, double.NaN);
            (double X, double Y) targetPoint = (double.NaN, double.NaN);

            dynamic xResult = TryResolveRouteEndpointPoint(
                project,
                modelObjects,
                routeParams.SourceModelObjectId,
                routeParams.SourcePortIndex,
                out sourcePoint);

            if (!xResult)
                return segments;

            dynamic zResult = TryResolveRouteEndpointPoint(
                project,
                modelObjects,
                routeParams.TargetModelObjectId,
                routeParams.TargetPortIndex,
                out targetPoint);

            if (!zResult)
                return segments;

            var first = segments[0];
            var last = segments[segments.Count - 1];
            var firstStart = (first.X1, first.Y1);
            var lastEnd = (last.X2, last.Y2);

            // noFlip is the squared distance from the chain's start to the source plus the squared
            // distance from its end to the target; swapped pairs them the other way round.
            double noFlip = Infrastructure.AddressingTransferHelper.DistanceSquared(firstStart, sourcePoint) + Infrastructure.AddressingTransferHelper.DistanceSquared(lastEnd, targetPoint);
            double swapped = Infrastructure.AddressingTransferHelper.DistanceSquared(firstStart, targetPoint) + Infrastructure.AddressingTransferHelper.DistanceSquared(lastEnd, sourcePoint);

            // The 1e-6 margin keeps the original order on ties. Example: first start (0,0), last
            // end (10,0), source (10,0), target (0,0) give noFlip 200 and swapped 0, so the chain
            // is reversed.
            if (swapped + 1e-6 >= noFlip)
                return segments;

            var result = new List<RouteSegment2D>(segments.Count);
            // Walking backwards and swapping each segment's endpoints keeps the chain continuous.
            // Each SegmentIndex is kept, so indices run in descending order in the result.
            for (int i = segments.Count - 1; i >= 0; i--)
            {
                var segment = segments[i];
                result.Add(new RouteSegment2D(segment.X2, segment.Y2, segment.X1, segment.Y1, segment.SegmentIndex));
            }

            return result;
        }

        /// <summary>
        /// On success, candidate holds the projected XY, the SegmentIndex of the nearest sampled
        /// segment, and the planar distance from the source to the projection.
        /// </summary>
        private static bool TryProjectPointOnRouteContour(
            IRouteParams routeParams,
            double sourceX,
            double sourceY,
            IReadOnlyList<RouteSegment2D> fallbackSegments,
            out SplicePointCandidate? candidate,
            out List<RouteSegment2D> sampledSegments,
            out double contourProjectionWorldZ)
        {
            candidate = null;
            sampledSegments = null;
            contourProjectionWorldZ = double.NaN;

            if (routeParams == null || !double.IsFinite(sourceX) || !double.IsFinite(sourceY))
                return false;

            try
            {
                ICurve3D contour = routeParams.GetContour();
                if (contour == null)
                    return false;

                double min = contour.MinParameter;
                double max = contour.MaxParameter;
                if (!double.IsFinite(min) || !double.IsFinite(max) || Math.Abs(max - min) < 1e-9)
                    return false;

                // The source carries only XY, so it is given the contour's start elevation before
                // projection.
                Point3D beginPoint = contour.GetBeginPoint();

                // PointProjection takes a 3D point in global CS and returns a parameter on the contour.
                Point3D sourcePoint = new Point3D { X = sourceX, Y = sourceY, Z = beginPoint.Z };
                double projectionParameter = contour.PointProjection(ref sourcePoint);
                Point3D projectedPoint = contour.GetPointOn(projectionParameter);
                if (!double.IsFinite(projectedPoint.X) || !double.IsFinite(projectedPoint.Y))
                    return false;

                // The projected Z is reported separately and left as NaN when it is not finite.
                contourProjectionWorldZ = double.IsFinite(projectedPoint.Z) ? projectedPoint.Z : double.NaN;

                // The nearest-segment search runs against the sampled contour. That list falls
                // back to fallbackSegments only when sampling produces nothing.
                sampledSegments = SampleRouteContour(contour, fallbackSegments);
                candidate = new SplicePointCandidate(
                    projectedPoint.X,
                    projectedPoint.Y,
                    FindNearestSampledSegmentIndex(projectedPoint.X, projectedPoint.Y, sampledSegments),
                    Math.Sqrt(
                        (sourceX - projectedPoint.X) * (sourceX - projectedPoint.X)
                        + (sourceY - projectedPoint.Y) * (sourceY - projectedPoint.Y)));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the contour into a 2D polyline by evaluating it at evenly spaced parameters
        /// between MinParameter and MaxParameter.
        /// </summary>
        private static List<RouteSegment2D> SampleRouteContour(ICurve3D contour, IReadOnlyList<RouteSegment2D> fallbackSegments)
        {
            var sampledSegments = new List<RouteSegment2D>();

            if (contour == null)
                return sampledSegments;

            try
            {
                double min = contour.MinParameter;
                double max = contour.MaxParameter;
                if (!double.IsFinite(min) || !double.IsFinite(max) || Math.Abs(max - min) < 1e-9)
                    return sampledSegments;

                double contourLength = 0.0;
                try
                {
                    contourLength = contour.GetLength();
                }
                catch
                {
                }

                // The sample count is the length divided by 500, rounded up and clamped to 8..96.
                // Length 12000 gives 24; length 100, or a failed length read (0), gives 8; length
                // 60000 gives 96.
                int sampleCount = Math.Max(8, Math.Min(96,
                    (int)Math.Ceiling((double.IsFinite(contourLength) && contourLength > 0.0 ? contourLength : 0.0) / 500.0)));

                Point3D? lastPoint = null;
                int segmentIndex = 0;

                for (int i = 0; i <= sampleCount; i++)
                {
                    // The loop runs i up to sampleCount inclusive, so both contour ends are
                    // sampled, which makes sampleCount + 1 points.
                    double parameter = min + (max - min) * i / sampleCount;
                    Point3D point = contour.GetPointOn(parameter);
                    // A non-finite point is skipped, so the next valid point joins straight to the
                    // previous valid one.
                    if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                        continue;

                    // A point within 1e-6 of the previous one in both X and Y adds no zero-length
                    // segment. segmentIndex grows only when a segment is added, so indices run
                    // contiguously from 0.
                    if (lastPoint != null
                        && (Math.Abs(lastPoint.Value.X - point.X) >= 1e-6 || Math.Abs(lastPoint.Value.Y - point.Y) >= 1e-6))
                    {
                        sampledSegments.Add(new RouteSegment2D(
                            lastPoint.Value.X,
                            lastPoint.Value.Y,
                            point.X,
                            point.Y,
                            segmentIndex++));
                    }

                    lastPoint = point;
                }
            }
            catch
            {
                // An exception discards any partial samples, so the caller gets the fallback or an
                // empty list rather than a truncated chain.
                sampledSegments.Clear();
            }

            if (sampledSegments.Count == 0 && fallbackSegments != null)
                sampledSegments.AddRange(fallbackSegments);

            return sampledSegments;
        }

        /// <summary>
        /// Returns the SegmentIndex, not the list position, of the segment closest to the point. An
        /// empty or null list gives 0, and on equal distances the earlier segment wins.
        /// </summary>
        private static int FindNearestSampledSegmentIndex(double x, double y, IReadOnlyList<RouteSegment2D> segments)
        {
            if (segments == null || segments.Count == 0)
                return 0;

            int bestSegmentIndex = 0;
            double bestDistance = double.MaxValue;

            for (int i = 0; i < segments.Count; i++)
            {
                RouteSegment2D segment = segments[i];
                double dx = segment.X2 - segment.X1;
                double dy = segment.Y2 - segment.Y1;
                double px = x - segment.X1;
                double py = y - segment.Y1;
                double denom = dx * dx + dy * dy;
                // Clamping t to [0,1] measures to the segment rather than its infinite line, and a
                // degenerate segment uses its start point. Example: segment (0,0)-(10,0) and point
                // (15,3) give t 1.5, clamped to 1, so the squared distance is 25 + 9 = 34.
                double t = denom > 1e-9 ? (px * dx + py * dy) / denom : 0.0;
                if (t < 0.0) t = 0.0;
                else if (t > 1.0) t = 1.0;

                double projectedX = segment.X1 + dx * t;
                double projectedY = segment.Y1 + dy * t;
                double distanceX = x - projectedX;
                double distanceY = y - projectedY;
                double distanceSquared = distanceX * distanceX + distanceY * distanceY;

                if (distanceSquared < bestDistance)
                {
                    bestDistance = distanceSquared;
                    bestSegmentIndex = segment.SegmentIndex;
                }
            }

            return bestSegmentIndex;
        }

        /// <summary>
        /// Finds the exported object whose ModelObjectId matches. It first probes near an index
        /// guessed from the id offset, then falls back to a full linear scan.
        /// </summary>
        private static bool TryFindExportedObject3D(IExportedObject3DCollection objects3D, int modelObjectId, out IExportedObject3D object3D)
        {
            object3D = null;

            if (objects3D == null || modelObjectId <= 0)
                return false;

            int exportCount = objects3D.Count;
            if (exportCount == 0)
                return false;

            // The set records every index already read, so the linear scan skips positions the
            // probe has visited.
            var checkedIndices = new HashSet<int>();
            IExportedObject3D found = null;

            bool TryAtIndex(int index)
            {
                // Rejects an index that is out of range or already checked without reading it. A
                // Get that throws or returns null counts as a miss.
                if (index < 0 || index >= exportCount || !checkedIndices.Add(index))
                    return false;

                IExportedObject3D candidate0;
                try
                {
                    candidate0 = objects3D.Get(index);
                }
                catch
                {
                    return false;
                }

                if (candidate0 == null || candidate0.ModelObjectId != modelObjectId)
                    return false;

                found = candidate0;
                return true;
            }

            int firstModelObjectId = 0;
            try
            {
                IExportedObject3D first = objects3D.Get(0);
                if (first != null)
                    firstModelObjectId = first.ModelObjectId;
            }
            catch
            {
            }

            if (firstModelObjectId > 0)
            {
                // The guess assumes ids step with position from the first entry. Example: first id
                // 100 and target 105 give index 5, clamped into 0..exportCount-1.
                int guessIndex = modelObjectId - firstModelObjectId;
                if (guessIndex < 0)
                    guessIndex = 0;
                else if (guessIndex >= exportCount)
                    guessIndex = exportCount - 1;

                // Probes the guess first, then guess-1, guess+1, guess-2 and so on out to
                // ExportIndexProbeRadius, and stops as soon as a match is found.
                for (int delta = 0; delta <= ExportIndexProbeRadius && found == null; delta++)
                {
                    if (delta == 0)
                    {
                        TryAtIndex(guessIndex);
                    }
                    else
                    {
                        TryAtIndex(guessIndex - delta);
                        if (found == null)
                            TryAtIndex(guessIndex + delta);
                    }
                }
            }

            // The full scan also covers the case where the first entry's id could not be read or
            // was not positive.
            for (int index = 0; index < exportCount && found == null; index++)
                TryAtIndex(index);

            if (found == null)
                return false;

            object3D = found;
            return true;
        }

        /// <summary>
        /// Builds an XY axis-aligned bounding box over all finite vertices of every mesh and grid;
        /// Z is ignored. The centre is the box midpoint, not the vertex average.
        /// </summary>
        private static bool TryComputeExportedGeometryBoundsFromObject3D(
            IExportedObject3D object3D,
            out double cx,
            out double cy,
            out int vertexCount,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY)
        {
            cx = cy = double.NaN;
            vertexCount = 0;
            // Sentinel values let the first finite vertex set all four bounds. When the method
            // fails they remain in the min/max outputs.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;

            if (object3D == null)
                return false;

            for (int m = 0; m < object3D.MeshCount; m++)
            {
                IMesh mesh = object3D.GetMesh(m);
                if (mesh == null)
                    continue;
                for (int g = 0; g < mesh.GridCount; g++)
                {
                    IGrid grid = mesh.GetGrid(g);
                    if (grid == null)
                        continue;
                    for (int v = 0; v < grid.VertexCount; v++)
                    {
                        FloatPoint3D v0 = grid.GetVertex(v);
                        // A vertex with a non-finite X or Y is skipped and does not count toward
                        // vertexCount.
                        if (double.IsFinite(v0.X) && double.IsFinite(v0.Y))
                        {
                            minX = Math.Min(minX, (double)v0.X);
                            minY = Math.Min(minY, (double)v0.Y);
                            maxX = Math.Max(maxX, (double)v0.X);
                            maxY = Math.Max(maxY, (double)v0.Y);
                            vertexCount++;
                        }
                    }
                }
            }

            // The method fails when no finite vertex was found, which also covers objects with no
            // meshes.
            if (vertexCount <= 0 || minX == double.MaxValue || minY == double.MaxValue)
                return false;

            // Example: X values spanning 2..8 give cx = 5, however the vertices are spread inside
            // that range.
            cx = (minX + maxX) / 2.0;
            cy = (minY + maxY) / 2.0;

            return true;
        }

        /// <summary>
        /// Uses the supplied collection if there is one, otherwise asks the project's DataExporter,
        /// so callers can reuse one collection across many ids. Any miss or exception, including
        /// one thrown while walking meshes, returns ok false with NaN values and vertexCount 0.
        /// </summary>
        private static (bool ok, double cx, double cy, int vertexCount, double minX, double minY, double maxX, double maxY) TryResolveExportedGeometryBounds(
            IProject project,
            int modelObjectId,
            IExportedObject3DCollection exportedObjects = null)
        {
            try
            {
                IExportedObject3DCollection objects3D = exportedObjects ?? project?.DataExporter?.GetObjects3D();
                if (objects3D == null || !TryFindExportedObject3D(objects3D, modelObjectId, out IExportedObject3D object3D))
                    return (false, double.NaN, double.NaN, 0, double.NaN, double.NaN, double.NaN, double.NaN);

                if (!TryComputeExportedGeometryBoundsFromObject3D(object3D, out double cx, out double cy, out int vertexCount, out double minX, out double minY, out double maxX, out double maxY))
                    return (false, double.NaN, double.NaN, 0, double.NaN, double.NaN, double.NaN, double.NaN);

                return (true, cx, cy, vertexCount, minX, minY, maxX, maxY);
            }
            catch
            {
                return (false, double.NaN, double.NaN, 0, double.NaN, double.NaN, double.NaN, double.NaN);
            }
        }
    }
}
