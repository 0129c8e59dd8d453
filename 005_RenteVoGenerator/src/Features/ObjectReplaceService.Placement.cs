/*
 * Centers selected objects in plan onto the axis of the beam that hosts them, and rebuilds
 * selected routes with new styles. It also holds the helpers that snapshot an object's placement
 * and host and recreate it. CenterByBeam finds each object's plan position from cached exported
 * geometry, then its placement origin, then a port placement. It projects that position onto the
 * host beam's baseline and turns the offset into either an in-place local move or a recreation
 * item with a shifted placement. In-place moves share one undoable operation, and recreation items
 * go to Replace after it. ReplaceRoutes reads route ends before deleting the routes and reconnects
 * them afterwards, and both entry points refuse to start while the project has an active
 * operation.
 */
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using RenteVo.Generator.Infrastructure;

namespace RenteVo.Generator.Features
{
    internal static partial class ObjectReplaceService
    {
        /// <summary>
        /// Moves each selected object horizontally so its reference point lies on the nearest point
        /// of its host beam's axis. Objects that cannot be resolved are skipped with a warning, not
        /// a failure, so the result can report Success with AffectedCount 0. The optional spatial
        /// index supplies the preferred reference point from exported geometry.
        /// </summary>
        internal static ObjectReplaceResult CenterByBeam(
            IApplication app,
            IReadOnlyList<int> objectIds,
            RenteVo.Generator.Infrastructure.SpatialIndexService spatialIndex = null)
        {
            // Collects per-object skip reasons and is returned with the result. Every exit after
            // this point logs the collected warnings before returning.
            var warnings = new List<string>();

            if (app == null)
                return Fail("Нет приложения Renga.");

            var project = app.Project;
            var model = project?.Model;

            if (project == null || model == null)
                return Fail("Нет открытого проекта.");

            // Both the in-place moves and the recreation path need an operation of their own, so
            // an operation that is already open blocks the whole call.
            if (project.HasActiveOperation())
                return Fail("В проекте уже есть активная операция. Завершите её и повторите центрирование.");

            // Treats a null list as empty, drops non-positive ids and removes duplicates, so each
            // object is handled once. For example, [5, 0, 5, -1, 7] becomes [5, 7].
            var objectIdsDto = (objectIds ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();

            if (objectIdsDto.Count == 0)
                return Fail("Нет выделенных объектов для центрирования.");

            var objects = model.GetObjects();
            var beamMovePlans = new List<BeamCenterPlan>();
            var fallbackReplaceItems = new List<ObjectReplaceItem>();

            if (spatialIndex != null)
            {
                // Ids that no longer resolve to an object are left out of the map. GroupBy keeps
                // the first object per Id, so ToDictionary never sees a duplicate key.
                var exactObjects = objectIdsDto
                    .Select(id => objects?.GetById(id))
                    .Where(obj => obj != null)
                    .GroupBy(obj => obj.Id)
                    .ToDictionary(group => group.Key, group => group.First().ObjectType);
                // Fills the index cache for all selected objects in one call, so the per-object
                // TryGetObjectBounds lookup below can hit. The flag turns off the whole-export
                // scan on a miss.
                spatialIndex.CacheObjectCentersFromExportedGeometry(exactObjects, scanWholeExportOnCorridorMiss: false);
            }

            foreach (var objectId in objectIdsDto)
            {
                var obj = objects?.GetById(objectId);

                if (obj == null)
                {
                    warnings.Add($"Объект {objectId} не найден.");
                    continue;
                }

                // A non-positive host id means no host was read. Only a host whose type is Beam is
                // accepted, so objects on walls, floors or columns get a warning and are skipped.
                var hostId = ReadHostObjectId(model, objects, obj);
                var beam = hostId > 0 ? objects.GetById(hostId) : null;

                if (beam == null || beam.ObjectType != EntityTypes.Beam)
                {
                    warnings.Add($"Объект {objectId} не привязан к балке.");
                    continue;
                }

                // The baseline comes back either as a curve already in global coordinates or as a
                // local curve paired with the beam's placement. TryGetClosestPointOnCurve handles
                // both forms.
                if (!TryGetBeamBaseline(beam, out var baseline))
                {
                    warnings.Add($"Не удалось прочитать ось балки {hostId} для объекта {objectId}.");
                    continue;
                }

                // The tuple also reports which resolution method produced the origin, and the
                // debug line logs it. X and Y may be non-finite when nothing could be resolved.
                var originXY = RengaPlacementHelper.TryResolveWorldPlacementOrigin(obj);
                Logger.Debug("Object center placement resolve object={0} type={1} method={2} origin={3},{4},{5}",
                    objectId, obj.ObjectType, originXY.method, originXY.x, originXY.y, originXY.z);
                var objectX = originXY.x;
                var objectY = originXY.y;
                // These zeros are only placeholders for the out parameters. They are used only
                // when TryGetObjectBounds succeeds, and then it overwrites them.
                double cachedMinX = 0.0;
                double cachedMinY = 0.0;
                // The first four bounds outputs are discarded. The last two become the plan
                // reference point when the index has an entry for this object.
                var hasCachedGeometryReference = spatialIndex != null
                    && spatialIndex.TryGetObjectBounds(
                        objectId,
                        out _,
                        out _,
                        out _,
                        out _,
                        out cachedMinX,
                        out cachedMinY);
                if (hasCachedGeometryReference)
                {
                    // Platform object origins can point at the whole platform placement rather than
                    // its individual top-face geometry. Exported geometry is the article's visual
                    // reference, so it must win whenever available.
                    objectX = cachedMinX;
                    objectY = cachedMinY;
                    Logger.Debug("Object center cached geometry reference object={0} center={1},{2}",
                        objectId, objectX, objectY);
                }
                // The port placement is tried only when there is no cached geometry and the
                // placement origin is non-finite. If no port yields a placement, objectX and
                // objectY stay non-finite and the next check skips the object.
                if (!hasCachedGeometryReference
                    && (!double.IsFinite(originXY.x) || !double.IsFinite(originXY.y)))
                {
                    // If the placement origin cannot be resolved, read one port's GlobalPlacement instead.
                    if (TryReadPortGlobalPlacement(obj, out var portGlobal))
                    {
                        objectX = portGlobal.Origin.X;
                        objectY = portGlobal.Origin.Y;
                        Logger.Debug("Object center placement fallback object={0} method=IPort.GlobalPlacement origin={1},{2},{3}",
                            objectId, objectX, objectY, portGlobal.Origin.Z);
                    }
                }

                if (!double.IsFinite(objectX) || !double.IsFinite(objectY))
                {
                    warnings.Add($"Не удалось определить положение объекта {objectId}.");
                    continue;
                }

                // The boolean result is ignored because levelObject is already null on failure. A
                // null here sends the object down the recreation path further on.
                ILevelObject levelObject = null;
                TryGetLevelObject(obj, out levelObject);
                IPlacement3D placement = null;
                if (levelObject != null)
                {
                    try
                    {
                        // Read now only to decide between an in-place move and recreation. The
                        // in-place path reads the placement again inside the operation, so this
                        // copy is not reused for the move.
                        placement = levelObject.GetPlacement();
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "Object center placement read failed object={0}", objectId);
                    }
                }

                Logger.Debug("Object center level placement object={0} interface={1} placement={2}",
                    objectId, levelObject != null, placement != null);
                // The object point is in world plan coordinates. When the baseline is already
                // global its LocalPlacement is null, and ToWorldPlanPoint passes the curve points
                // through unchanged.
                if (!TryGetClosestPointOnCurve(
                        baseline.Curve,
                        new Point2D { X = objectX, Y = objectY },
                        baseline.LocalPlacement,
                        out var closest))
                {
                    warnings.Add($"Не удалось спроецировать объект {objectId} на ось балки {hostId}.");
                    continue;
                }

                // Z is zero, so centering never changes an object's elevation and acts only in
                // plan.
                var worldMove = new Vector3D
                {
                    X = closest.X - objectX,
                    Y = closest.Y - objectY,
                    Z = 0.0
                };

                // Compares the squared plan distance with 1e-6, which is a distance of 0.001 model
                // units. Objects closer than that are left alone and are counted neither as moved
                // nor as warnings.
                if (worldMove.X * worldMove.X + worldMove.Y * worldMove.Y <= 1e-6)
                    continue;

                var useNativeCopyFallback = false;
                // In-place movement needs the level object interface, a readable placement and a
                // finite local move vector. If any of the three is missing, the object is
                // recreated instead.
                if (levelObject != null
                    && placement != null
                    && TryConvertWorldMoveToLocal(placement, worldMove, out var localMove))
                {
                    // The plan stores the live interface and the move already expressed in the
                    // object's local axes. Nothing changes in the model until the operation below
                    // runs.
                    beamMovePlans.Add(new BeamCenterPlan
                    {
                        ObjectId = objectId,
                        LevelObject = levelObject,
                        LocalMove = localMove
                    });
                }
                else
                {
                    useNativeCopyFallback = true;
                }

                if (useNativeCopyFallback)
                {
                    ObjectSnapshot snap = null;
                    string snapError = null;

                    // The object type must be known to TryGetTypeMeta, and the snapshot is taken
                    // with hostedType true, so an object whose host cannot be read fails here.
                    // When TryGetTypeMeta fails, snapError is still null and the generic message
                    // is used.
                    if (!TryGetTypeMeta(obj.ObjectType, out _, out _)
                        || !TrySnapshotObject(project, model, objects, obj, true, new ObjectReplaceItem { ObjectId = objectId }, out snap, out snapError))
                    {
                        warnings.Add(snapError ?? $"Не удалось подготовить объект {objectId} к центрированию.");
                        continue;
                    }

                    // Shifts the snapshot origin by the world move and keeps both axes. For
                    // example, origin (100, 200, 300) with move (-50, 10, 0) gives (50, 210, 300).
                    var moved = new Placement3D
                    {
                        Origin = new Point3D
                        {
                            X = snap.Placement.Origin.X + worldMove.X,
                            Y = snap.Placement.Origin.Y + worldMove.Y,
                            Z = snap.Placement.Origin.Z
                        },
                        xAxis = snap.Placement.AxisX,
                        zAxis = snap.Placement.AxisZ
                    };

                    // Keeps the snapshot's own style and type, so Replace recreates the same kind
                    // of object at the shifted placement.
                    fallbackReplaceItems.Add(new ObjectReplaceItem
                    {
                        ObjectId = objectId,
                        TargetStyleId = snap.StyleId,
                        TargetObjectType = snap.ObjectType,
                        PlacementOverride = moved,
                        HasPlacementOverride = true
                    });
                }
            }

            // Nothing needed or allowed a change. The call still reports Success, so a selection
            // that is already centered is not an error.
            if (beamMovePlans.Count == 0 && fallbackReplaceItems.Count == 0)
            {
                foreach (var warning in warnings)
                    Logger.Warn("Object center by beam warning: {0}", warning);

                Logger.Info(
                    "Object center by beam selected={0} moved=0 warnings={1}",
                    objectIdsDto.Count, warnings.Count);

                return new ObjectReplaceResult
                {
                    Success = true,
                    AffectedCount = 0,
                    Warnings = warnings
                };
            }

            // Recreation through Replace runs here only when nothing can be moved in place. When
            // both lists are non-empty, the in-place moves below are applied first and the
            // recreation items are passed to Replace afterwards.
            if (fallbackReplaceItems.Count > 0 && beamMovePlans.Count == 0)
            {
                // Warnings from Replace are appended after this method's own, so the returned list
                // keeps the order: skip reasons first, then recreation problems.
                var fallback = Replace(app, fallbackReplaceItems);
                foreach (var warning in fallback.Warnings)
                    warnings.Add(warning);

                foreach (var warning in warnings)
                    Logger.Warn("Object center by beam warning: {0}", warning);

                Logger.Info(
                    "Object center by beam selected={0} moved={1} warnings={2} recreated={3}",
                    objectIdsDto.Count,
                    fallback.AffectedCount,
                    warnings.Count,
                    fallback.NewObjectIds.Length);

                return new ObjectReplaceResult
                {
                    Success = fallback.Success,
                    NewObjectIds = fallback.NewObjectIds,
                    AffectedCount = fallback.AffectedCount,
                    Warnings = warnings
                };
            }

            // A single undoable operation groups all in-place moves, so one undo reverts the whole
            // centering step.
            var operation = project.CreateOperationWithUndo(model.Id);

            if (operation == null)
                return Fail("Не удалось создать операцию центрирования с откатом.", warnings);

            var movedCount = 0;
            var operationApplied = false;

            operation.Start();

            try
            {
                foreach (var plan in beamMovePlans)
                {
                    try
                    {
                        // Placement is reread inside the operation, and a null result skips only
                        // this object. An exception from any one object is caught per plan, so the
                        // other objects still move.
                        var placement = plan.LevelObject.GetPlacement();
                        if (placement == null)
                        {
                            warnings.Add($"Не удалось повторно прочитать положение объекта {plan.ObjectId}.");
                            continue;
                        }

                        // Move takes a vector in the placement's local axes, which is why the
                        // world offset was converted earlier. SetPlacement writes the changed
                        // placement back to the object.
                        placement.Move(plan.LocalMove);
                        plan.LevelObject.SetPlacement(placement);
                        movedCount++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "Object center by beam move failed object={0}", plan.ObjectId);
                        warnings.Add($"Не удалось переместить объект {plan.ObjectId}: {ex.Message}");
                    }
                }

                // The operation is applied only if at least one move succeeded. With zero moves,
                // the finally block rolls back the empty operation.
                if (movedCount > 0)
                {
                    operation.Apply();
                    operationApplied = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Object center by beam apply failed");
                warnings.Add("Операция центрирования не применена: " + ex.Message);
            }
            finally
            {
                // Rolls back after an exception or when nothing moved. Errors from Rollback are
                // swallowed, so the warning already recorded stays the reported cause.
                if (!operationApplied)
                {
                    try { operation.Rollback(); }
                    catch { }
                }
            }

            ObjectReplaceResult mixedFallback = null;
            // Runs after the move operation has been applied or rolled back, so no operation from
            // this method is open when Replace is called.
            if (fallbackReplaceItems.Count > 0)
            {
                mixedFallback = Replace(app, fallbackReplaceItems);
                foreach (var warning in mixedFallback.Warnings)
                    warnings.Add(warning);
            }

            foreach (var warning in warnings)
                Logger.Warn("Object center by beam warning: {0}", warning);

            Logger.Info("Object center by beam selected={0} planned={1} moved={2} warnings={3}",
                objectIdsDto.Count, beamMovePlans.Count, movedCount, warnings.Count);

            // Success needs the move operation to be applied, or to have had nothing to apply, and
            // the recreation to succeed when one ran. For example, 2 applied moves plus 1
            // recreated object give AffectedCount 3. If moves failed and nothing was applied,
            // their count is 0.
            return new ObjectReplaceResult
            {
                Success = (operationApplied || movedCount == 0) && (mixedFallback?.Success ?? true),
                AffectedCount = (operationApplied ? movedCount : 0) + (mixedFallback?.AffectedCount ?? 0),
                NewObjectIds = mixedFallback?.NewObjectIds ?? Array.Empty<int>(),
                Warnings = warnings
            };
        }

        /// <summary>
        /// Tries a direct interface cast first, then a lookup by interface name. Any exception from
        /// the lookup gives false with levelObject null, so callers can treat false as "no level
        /// placement".
        /// </summary>
        private static bool TryGetLevelObject(IModelObject modelObject, out ILevelObject levelObject)
        {
            levelObject = modelObject as ILevelObject;
            if (levelObject != null)
            {
                Logger.Debug("Object center ILevelObject direct cast succeeded object={0} type={1}",
                    modelObject?.Id, modelObject?.ObjectType);
                return true;
            }

            try
            {
                var raw = modelObject.GetInterfaceByName("ILevelObject");
                levelObject = raw as ILevelObject;
                Logger.Debug("Object center ILevelObject named interface object={0} raw={1} cast={2}",
                    modelObject?.Id, raw?.GetType().FullName ?? "null", levelObject != null);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Object center ILevelObject named interface failed object={0} type={1}",
                    modelObject?.Id, modelObject?.ObjectType);
                levelObject = null;
            }

            return levelObject != null;
        }

        /// <summary>
        /// Prefers the 3D baseline converted to global coordinates, in which case LocalPlacement
        /// stays null. Otherwise it uses the beam parameters' baseline together with the beam's
        /// level placement, so the points must later be mapped to world coordinates. Returns false
        /// when neither source yields both parts.
        /// </summary>
        private static bool TryGetBeamBaseline(IModelObject beam, out BeamBaseline baseline)
        {
            baseline = null;

            var b3 = beam as IBaseline3DObject;
            if (b3 == null)
            {
                try { b3 = beam.GetInterfaceByName("IBaseline3DObject") as IBaseline3DObject; }
                catch { b3 = null; }
            }

            try
            {
                if (b3 != null)
                {
                    // Any exception here, or a null curve, falls through to the beam-parameter
                    // route instead of failing.
                    var curve = RengaPlacementHelper.GetBaseline3DInGlobalCS(b3);
                    if (curve != null)
                    {
                        baseline = new BeamBaseline { Curve = curve };
                        return true;
                    }
                }
            }
            catch
            {
                // Fall back to beam parameters below.
            }

            var beamParams = beam as IBeamParams;
            if (beamParams == null)
            {
                try { beamParams = beam.GetInterfaceByName("IBeamParams") as IBeamParams; }
                catch { beamParams = null; }
            }

            // The parameter baseline is useless without the level placement that positions it, so
            // both interfaces are required.
            if (beamParams == null || !TryGetLevelObject(beam, out var levelObject))
                return false;

            try
            {
                var curve = beamParams.GetBaseline();
                var placement = levelObject.GetPlacement();
                if (curve == null || placement == null)
                    return false;

                baseline = new BeamBaseline
                {
                    Curve = curve,
                    LocalPlacement = placement
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the plan point on the curve nearest to the given point. Each segment is reduced to
        /// the straight line between its begin and end points. Returns false if every segment is
        /// too short to project onto, or if reading the curve throws.
        /// </summary>
        private static bool TryGetClosestPointOnCurve(
            ICurve3D curve,
            Point2D point,
            IPlacement3D localPlacement,
            out Point2D closest)
        {
            closest = default(Point2D);
            var found = false;
            var bestDistanceSq = double.MaxValue;
            var bestPoint = default(Point2D);

            // Closes over point, localPlacement and the best-so-far state. It converts both ends
            // to world plan coordinates before projecting onto the segment.
            void ConsiderSegment(Point3D start3D, Point3D end3D)
            {
                var start = ToWorldPlanPoint(start3D, localPlacement);
                var end = ToWorldPlanPoint(end3D, localPlacement);

                if (!TryProjectPointOnSegment(point, start, end, out var segmentProjection))
                    return;

                var dx = point.X - segmentProjection.X;
                var dy = point.Y - segmentProjection.Y;
                var distanceSq = dx * dx + dy * dy;
                // A strict less-than keeps the earlier segment when two segments are equally
                // close.
                if (distanceSq >= bestDistanceSq)
                    return;

                bestDistanceSq = distanceSq;
                bestPoint = segmentProjection;
                found = true;
            }

            try
            {
                if (curve is IPolyCurve3D polyCurve)
                {
                    // Null segments are skipped, so a poly-curve with some unreadable parts still
                    // uses the rest.
                    for (var i = 0; i < polyCurve.GetSegmentCount(); i++)
                    {
                        var segment = polyCurve.GetSegment(i);
                        if (segment == null)
                            continue;

                        ConsiderSegment(segment.GetBeginPoint(), segment.GetEndPoint());
                    }
                }
                else
                {
                    ConsiderSegment(curve.GetBeginPoint(), curve.GetEndPoint());
                }
            }
            catch
            {
                return false;
            }

            closest = bestPoint;
            return found;
        }

        /// <summary>
        /// Maps a local point to world plan coordinates as origin + x·AxisX + y·AxisY + z·AxisZ and
        /// keeps only X and Y. For example, origin (1000, 0), AxisX (0, 1, 0), AxisY (-1, 0, 0) and
        /// point (200, 50, 0) give (950, 200).
        /// </summary>
        private static Point2D ToWorldPlanPoint(Point3D point, IPlacement3D localPlacement)
        {
            if (localPlacement == null)
                return new Point2D { X = point.X, Y = point.Y };

            var origin = localPlacement.Origin;
            var axisX = localPlacement.AxisX;
            var axisY = localPlacement.AxisY;
            var axisZ = localPlacement.AxisZ;

            return new Point2D
            {
                X = origin.X + axisX.X * point.X + axisY.X * point.Y + axisZ.X * point.Z,
                Y = origin.Y + axisX.Y * point.X + axisY.Y * point.Y + axisZ.Y * point.Z
            };
        }

        /// <summary>
        /// Projects the point onto the line through start and end, then clamps t to [0, 1] so the
        /// result stays on the segment. With start (0, 0) and end (10, 0), point (4, 3) gives t =
        /// 0.4 and (4, 0). Point (15, 3) gives t = 1.5, clamped to (10, 0).
        /// </summary>
        internal static bool TryProjectPointOnSegment(
            Point2D point,
            Point2D start,
            Point2D end,
            out Point2D projection)
        {
            projection = default(Point2D);

            var vx = end.X - start.X;
            var vy = end.Y - start.Y;
            var lenSq = vx * vx + vy * vy;
            // Segments with squared length at or below 1e-6 (about 0.001 units long) count as
            // degenerate and are ignored by the caller.
            if (lenSq <= 1e-6)
                return false;

            var wx = point.X - start.X;
            var wy = point.Y - start.Y;
            var t = (wx * vx + wy * vy) / lenSq;
            t = Math.Max(0.0, Math.Min(1.0, t));

            projection = new Point2D
            {
                X = start.X + vx * t,
                Y = start.Y + vy * t
            };

            return true;
        }

        /// <summary>
        /// Expresses a world vector in the placement's axes by taking its dot product with each
        /// axis. This inverts the rotation only when the axes are orthonormal. For example, with
        /// AxisX (0, 1, 0), AxisY (-1, 0, 0) and AxisZ (0, 0, 1), the world move (10, 0, 0) becomes
        /// the local move (0, -10, 0).
        /// </summary>
        private static bool TryConvertWorldMoveToLocal(
            IPlacement3D placement,
            Vector3D worldMove,
            out Vector3D localMove)
        {
            localMove = default(Vector3D);

            try
            {
                var axisX = placement.AxisX;
                var axisY = placement.AxisY;
                var axisZ = placement.AxisZ;

                localMove = new Vector3D
                {
                    X = worldMove.X * axisX.X + worldMove.Y * axisX.Y + worldMove.Z * axisX.Z,
                    Y = worldMove.X * axisY.X + worldMove.Y * axisY.Y + worldMove.Z * axisY.Z,
                    Z = worldMove.X * axisZ.X + worldMove.Y * axisZ.Y + worldMove.Z * axisZ.Z
                };

                // Any non-finite component, or an exception while reading the axes, returns false,
                // and the caller then uses recreation instead of an in-place move.
                return double.IsFinite(localMove.X)
                    && double.IsFinite(localMove.Y)
                    && double.IsFinite(localMove.Z);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds routes with new styles. It first reads each route's end connections, then
        /// deletes the old routes in an undoable operation, then recreates and reconnects them
        /// through ReconnectEdges. Map keys are old route ids and values are target style ids, and
        /// keys that are not routes are ignored without a warning.
        /// </summary>
        internal static ObjectReplaceResult ReplaceRoutes(
            IApplication app,
            IReadOnlyDictionary<int, int> routeStyleMap,
            double heightMm,
            double offsetMm,
            bool considerEnclosing,
            int lineStyleId)
        {
            var warnings = new List<string>();

            var project = app?.Project;
            var model = project?.Model;
            if (project == null || model == null)
                return Fail("Нет открытого проекта.");
            if (project.HasActiveOperation())
                return Fail("В проекте уже есть активная операция. Завершите её и повторите замену.");
            if (routeStyleMap == null || routeStyleMap.Count == 0)
                return Fail("Нет трасс для замены.");

            var objects = model.GetObjects();
            var edges = new List<GraphEdge>();
            // Uses ordinal comparison and is shared across all CollectEdgeForRoute calls of this
            // run.
            var worldEdgeKeys = new HashSet<string>(StringComparer.Ordinal);
            var selectedOldRouteIds = new List<int>();

            foreach (var routeId in routeStyleMap.Keys)
            {
                if (objects?.GetById(routeId) is IRouteParams)
                {
                    selectedOldRouteIds.Add(routeId);
                    // Edges must be collected before the deletion below, because the route objects
                    // are gone afterwards.
                    CollectEdgeForRoute(
                        objects,
                        routeId,
                        edges,
                        worldEdgeKeys,
                        project);
                }
            }

            // Fails before any change when no edge was read, so the model is left untouched.
            if (edges.Count == 0)
                return Fail("Не удалось прочитать концы выделенных трасс.");

            var operation = project.CreateOperationWithUndo(model.Id);
            if (operation == null)
                return Fail("Не удалось создать операцию с откатом.");

            operation.Start();
            var applied = false;

            try
            {
                foreach (var routeId in selectedOldRouteIds)
                {
                    // Ids that no longer resolve are skipped, so a route already deleted does not
                    // abort the operation.
                    if (objects.GetById(routeId) != null)
                        model.DeleteObjectById(routeId);
                }

                operation.Apply();
                applied = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Route-only replacement failed");
                // Returning from inside catch still runs the finally block, which rolls back the
                // partial deletion.
                return Fail("Ошибка замены трасс: " + ex.Message, warnings);
            }
            finally
            {
                if (!applied)
                {
                    try { operation.Rollback(); }
                    catch { }
                }
            }

            if (!applied)
                return Fail("Операция замены трасс не применена.", warnings);

            var newRouteIds = new List<int>();

            // Runs after the deletion has been applied and outside that operation. The
            // object-related maps are empty because only routes take part. The template item
            // carries the height, offset, enclosing flag and line style for the new routes.
            ReconnectEdges(
                app,
                project,
                model,
                model.GetObjects(),
                edges,
                new Dictionary<int, ObjectReplaceItem>(),
                routeStyleMap.ToDictionary(kv => kv.Key, kv => kv.Value),
                new Dictionary<int, int>(),
                new Dictionary<int, List<PortInfo>>(),
                warnings,
                new ObjectReplaceItem
                {
                    HeightMm = heightMm,
                    OffsetMm = offsetMm,
                    ConsiderEnclosing = considerEnclosing,
                    LineStyleId = lineStyleId
                },
                newRouteIds);

            // Reports Success once deletion is applied, with reconnection problems left in the
            // warnings. Distinct removes repeated new route ids.
            return new ObjectReplaceResult
            {
                Success = true,
                NewRouteIds = newRouteIds.Distinct().ToArray(),
                Warnings = warnings
            };
        }

        /// <summary>
        /// Central failure exit. It logs the error and always returns a non-null warnings list, so
        /// callers can enumerate it without a null check.
        /// </summary>
        private static ObjectReplaceResult Fail(string error, List<string> warnings = null)
        {
            Logger.Warn("Object replace fail: {0}", error);

            return new ObjectReplaceResult
            {
                Success = false,
                Error = error,
                Warnings = warnings ?? new List<string>()
            };
        }

        /// <summary>
        /// Captures what is needed to recreate an object: placement, level, host, style, optional
        /// property values and the target style and type. Fails with an error message if the
        /// placement cannot be read, or if hostedType is set and no host id is found.
        /// </summary>
        private static bool TrySnapshotObject(
            IProject project,
            IModel model,
            IModelObjectCollection objects,
            IModelObject modelObj,
            bool hostedType,
            ObjectReplaceItem item,
            out ObjectSnapshot snap,
            out string error)
        {
            snap = null;
            error = null;

            if (!TryReadObjectPlacement(modelObj, out var placement, out var planLevelId, out error))
                return false;

            var hostId = ReadHostObjectId(model, objects, modelObj);

            if (hostedType && hostId <= 0)
            {
                error = $"Не удалось прочитать хост объекта {modelObj.Id} (стена/перекрытие/колонна/балка).";
                return false;
            }

            // A non-hosted object with no host uses its level as host. For example, no host and
            // level 7 give HostObjectId 7 and Hosted false.
            if (hostId <= 0)
                hostId = planLevelId;

            // Hosted is true only when a real host differs from the level. For example, host 42
            // and level 7 give true.
            var hosted = hostedType && hostId > 0 && hostId != planLevelId;
            var styleId = ReadStyleId(modelObj);
            // Guid.Empty in the item means keep the object's current type.
            var targetType = item.TargetObjectType != Guid.Empty ? item.TargetObjectType : modelObj.ObjectType;

            snap = new ObjectSnapshot
            {
                ObjectId = modelObj.Id,
                ObjectType = modelObj.ObjectType,
                StyleId = styleId,
                HostObjectId = hostId,
                LevelId = planLevelId,
                Hosted = hosted,
                Placement = placement,
                Properties = item.CopyObjectProperties
                    ? RengaPropertyHelper.SnapshotWritablePropertyValues(modelObj.GetProperties(), null, default(Guid))
                    : new List<(Guid Id, string Value)>(),
                StyleProperties = item.CopyStyleProperties
                    ? SnapshotStyleProperties(project, modelObj.ObjectType, styleId)
                    : new List<(Guid Id, string Value)>(),
                TargetStyleId = item.TargetStyleId,
                TargetType = targetType
            };
            return true;
        }

        /// <summary>
        /// Reads the level id and the placement from the level object interface. When that
        /// placement cannot be read, it uses the first usable port placement. The level id is read
        /// separately, so it can be set even when the placement comes from a port, and it stays 0
        /// otherwise.
        /// </summary>
        private static bool TryReadObjectPlacement(
            IModelObject modelObj,
            out PlacementSnapshot placement,
            out int levelId,
            out string error)
        {
            placement = null;
            levelId = 0;
            error = null;

            var levelObject = modelObj as ILevelObject;
            if (levelObject == null)
            {
                try { levelObject = modelObj.GetInterfaceByName("ILevelObject") as ILevelObject; }
                catch { }
            }

            if (levelObject != null)
            {
                try { levelId = levelObject.LevelId; }
                catch { }

                try
                {
                    if (TryCopyIPlacement3D(levelObject.GetPlacement(), out placement))
                        return true;
                }
                catch
                {
                    // Try a port fallback below.
                }
            }

            if (TryReadPortGlobalPlacement(modelObj, out placement))
            {
                return true;
            }

            error = $"Не удалось прочитать положение объекта {modelObj.Id}.";
            Logger.Warn("Object replace placement missing id={0} type={1} ilevel={2}",
                modelObj.Id,
                modelObj.ObjectType,
                levelObject != null);
            return false;
        }

        /// <summary>
        /// Scans the ports in index order and returns the first one whose GlobalPlacement can be
        /// copied. Unreadable ports are skipped, and an object with no ports gives false.
        /// </summary>
        private static bool TryReadPortGlobalPlacement(IModelObject modelObj, out PlacementSnapshot placement)
        {
            placement = null;

            var withPorts = modelObj as IEntityWithPorts;
            if (withPorts == null)
            {
                try { withPorts = modelObj.GetInterfaceByName("IEntityWithPorts") as IEntityWithPorts; }
                catch { withPorts = null; }
            }

            if (withPorts == null || withPorts.Count <= 0)
                return false;

            for (var i = 0; i < withPorts.Count; i++)
            {
                IPort port = null;
                try { port = withPorts.GetByIndex(i); }
                catch { port = null; }

                if (port == null)
                    continue;

                try
                {
                    if (TryCopyPlacement3D(port.GlobalPlacement, out placement))
                        return true;
                }
                catch
                {
                    // Try the next port.
                }
            }

            return false;
        }

        /// <summary>
        /// Copies origin, X axis and Z axis into a snapshot that no longer depends on the live
        /// placement object. No Y axis is stored, matching Placement3D, which carries only xAxis
        /// and zAxis.
        /// </summary>
        private static bool TryCopyIPlacement3D(IPlacement3D p, out PlacementSnapshot placement)
        {
            placement = null;
            if (p == null)
                return false;
            try
            {
                var o = p.Origin;
                var ax = p.AxisX;
                var az = p.AxisZ;
                placement = new PlacementSnapshot
                {
                    Origin = new Point3D { X = o.X, Y = o.Y, Z = o.Z },
                    AxisX = new Vector3D { X = ax.X, Y = ax.Y, Z = ax.Z },
                    AxisZ = new Vector3D { X = az.X, Y = az.Y, Z = az.Z }
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same copy as TryCopyIPlacement3D, but from the Placement3D form that ports expose.
        /// </summary>
        private static bool TryCopyPlacement3D(Placement3D p, out PlacementSnapshot placement)
        {
            placement = null;
            try
            {
                var o = p.Origin;
                var ax = p.xAxis;
                var az = p.zAxis;
                placement = new PlacementSnapshot
                {
                    Origin = new Point3D { X = o.X, Y = o.Y, Z = o.Z },
                    AxisX = new Vector3D { X = ax.X, Y = ax.Y, Z = ax.Z },
                    AxisZ = new Vector3D { X = az.X, Y = az.Y, Z = az.Z }
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a new object from a snapshot and throws with a message when the type is unknown,
        /// a hosted type lacks a host, or creation fails. Host choice runs in this order: a real
        /// host for hosted types, else the level, else any stored host. The item's placement
        /// override takes precedence over the snapshot placement.
        /// </summary>
        private static IModelObject CreateReplacement(
            IApplication app,
            IModel model,
            ObjectSnapshot snap,
            ObjectReplaceItem item,
            List<string> warnings)
        {
            var targetStyleId = item.TargetStyleId;
            var targetType = item.TargetObjectType != Guid.Empty ? item.TargetObjectType : snap.ObjectType;

            if (!TryGetTypeMeta(targetType, out var stem, out var hosted))
                throw new InvalidOperationException($"Тип «{targetType}» нельзя создать.");

            var args = model.CreateNewEntityArgs();
            args.TypeId = targetType;
            args.StyleId = targetStyleId;

            if (hosted)
            {
                // A host equal to the level id means TrySnapshotObject fell back to the level,
                // which is not a valid host for a hosted type.
                if (snap.HostObjectId <= 0 || snap.HostObjectId == snap.LevelId)
                    throw new InvalidOperationException($"Нет хоста (перекрытие/стена/колонна/балка) для «{stem}» вместо {snap.ObjectId}.");

                args.HostObjectId = snap.HostObjectId;
            }
            else if (snap.LevelId > 0)
            {
                args.HostObjectId = snap.LevelId;
            }
            else if (snap.HostObjectId > 0)
            {
                args.HostObjectId = snap.HostObjectId;
            }

            args.Placement3D = item.HasPlacementOverride
                ? item.PlacementOverride
                : BuildPlacement(snap);

            var floorHost = hosted && IsFloorHost(model, snap.HostObjectId);

            if (hosted)
            {
                // Floor-hosted objects, and hosted objects whose Z axis is not vertical, get a
                // placement with vertical world Z before the first attempt.
                if (floorHost || !IsAxisZVertical(snap.Placement.AxisZ))
                    args.Placement3D = WithVerticalWorldZ(args.Placement3D);
            }

            var created = model.CreateObject(args);
            if (created == null)
            {
                var lastErr = ReadLastError(app);
                // Retries once with a vertical Z built from the unmodified placement, but only
                // when the platform's last error text matches LooksLikeNonVerticalZ. This applies
                // to non-hosted objects too.
                if (LooksLikeNonVerticalZ(lastErr))
                {
                    args.Placement3D = WithVerticalWorldZ(
                        item.HasPlacementOverride ? item.PlacementOverride : BuildPlacement(snap));
                    created = model.CreateObject(args);
                    lastErr = created == null ? ReadLastError(app) : null;
                }

                if (created == null)
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(lastErr)
                        ? $"CreateObject вернул null вместо {snap.ObjectId}."
                        : $"CreateObject вернул null вместо {snap.ObjectId}: {lastErr}");
            }

            // Applied only after creation succeeds, with the same type and style used to create
            // the object.
            ApplyStyleParameter(created, targetType, targetStyleId);

            return created;
        }

        /// <summary>
        /// Rebuilds a creation placement from the snapshot with the same origin and axes.
        /// </summary>
        private static Placement3D BuildPlacement(ObjectSnapshot snap)
        {
            return new Placement3D
            {
                Origin = snap.Placement.Origin,
                xAxis = snap.Placement.AxisX,
                zAxis = snap.Placement.AxisZ
            };
        }

        /// <summary>
        /// Normalizes Z and requires both horizontal components below 1e-6. For example, (0, 0, -2)
        /// is vertical, while (0.001, 0, 1) gives nx ≈ 0.001 and is not. A zero-length vector is
        /// never vertical.
        /// </summary>
        internal static bool IsAxisZVertical(Vector3D z)
        {
            var len = Math.Sqrt(z.X * z.X + z.Y * z.Y + z.Z * z.Z);
            if (len < 1e-9)
                return false;

            var nx = z.X / len;
            var ny = z.Y / len;
            return Math.Abs(nx) < 1e-6 && Math.Abs(ny) < 1e-6;
        }

        /// <summary>
        /// Case-insensitive substring test on the platform's last error text. Null or empty text
        /// gives false.
        /// </summary>
        internal static bool LooksLikeNonVerticalZ(string lastError)
        {
            return !string.IsNullOrEmpty(lastError)
                && lastError.IndexOf("non vertical Z", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Replaces Z with straight up or down and keeps the sign of the old Z component. If Z is
        /// zero-length or horizontal, it points Z down. X is flattened to the plan and normalized,
        /// or set to (1, 0, 0) when it was vertical. For example, Z (0.6, 0, 0.8) becomes (0, 0,
        /// 1), and X (3, 4, 5) becomes (0.6, 0.8, 0).
        /// </summary>
        internal static Placement3D WithVerticalWorldZ(Placement3D p)
        {
            var z = p.zAxis;
            var zLen = Math.Sqrt(z.X * z.X + z.Y * z.Y + z.Z * z.Z);
            double sign;
            if (zLen < 1e-9 || Math.Abs(z.Z / zLen) < 1e-6)
            {
                sign = -1.0;
            }
            else
            {
                sign = z.Z < 0 ? -1.0 : 1.0;
            }

            var x = p.xAxis;
            var xLen = Math.Sqrt(x.X * x.X + x.Y * x.Y);
            var horizontalX = xLen < 1e-9
                ? new Vector3D { X = 1.0, Y = 0.0, Z = 0.0 }
                : new Vector3D { X = x.X / xLen, Y = x.Y / xLen, Z = 0.0 };

            var origin = p.Origin;
            return new Placement3D
            {
                Origin = new Point3D { X = origin.X, Y = origin.Y, Z = origin.Z },
                xAxis = horizontalX,
                zAxis = new Vector3D { X = 0.0, Y = 0.0, Z = sign }
            };
        }

        /// <summary>
        /// True only when the id resolves to a Floor object. Missing models, non-positive ids and
        /// lookup exceptions all give false.
        /// </summary>
        private static bool IsFloorHost(IModel model, int hostObjectId)
        {
            if (model == null || hostObjectId <= 0)
                return false;

            try
            {
                var host = model.GetObjects()?.GetById(hostObjectId);
                return host != null && host.ObjectType == EntityTypes.Floor;
            }
            catch
            {
                return false;
            }
        }
    }
}
