/*
 * Builds the level and Z data for an electrical route preview from the objects of a Renga model.
 * FinalizeEngineeringRoutePreview turns a preview object into a JObject and stamps each point with
 * a level id and Z in two modes. Direct mode reads the object's own level, while host mode first
 * follows the parent or host of lighting fixtures and wiring accessories. Segment endpoints then
 * take their Z from a per-object cache that the points fill. The geometry is then snapped to a
 * working Z, and the "planes" and "planesDirect" lists are rebuilt from the final Z values.
 * Throughout, a Z within 1e-6 of zero, or a level id of zero or less, means "not resolved".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Renga;
using static Velveren.Common.EngineeringRouteConnectorSelection;
using RenteVo.Generator.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace RenteVo.Generator
{
    /// <summary>
    /// Каноническая геометрия preview электротрассы из Renga IModelObjectCollection.
    /// </summary>
    internal static class EngineeringRoutePreviewGeometry
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Параметр, в котором вложенный объект хранит идентификатор своего уровня.
        /// </summary>
        private static readonly Guid LevelIdHostedParameterGuid =
            new Guid("8cdf2e5b-03f7-4101-9b43-93b9da18f411");

        /// <summary>GUID параметра «Родительский объект» — UniqueId родительского объекта.</summary>
        private static readonly Guid ParentObjectUniqueIdGuid =
            new Guid("0d915b9f-2c28-4c3a-9d9f-4055fb7de95a");

        /// <summary>
        /// Maps the model object Id of each ILevel with a positive Id to its Elevation. These Ids
        /// are the values that level lookups return, so other methods can go from a level id to a
        /// height. A null collection gives an empty map, and an empty map turns off all level
        /// snapping later on.
        /// </summary>
        public static Dictionary<int, double> BuildLevelElevationMap(IModelObjectCollection objects)
        {
            var map = new Dictionary<int, double>();
            if (objects == null)
            {
                return map;
            }

            for (int i = 0; i < objects.Count; i++)
            {
                var raw = objects.GetByIndex(i);
                if (raw is ILevel level && raw.Id > 0)
                {
                    map[raw.Id] = level.Elevation;
                }
            }

            return map;
        }

        /// <summary>
        /// Uses the same keys as BuildLevelElevationMap, but leaves out levels whose name is blank
        /// and trims the others. A level can therefore have an elevation but no name, and
        /// BuildPreviewPlanes then labels its plane with "Z=" and the height.
        /// </summary>
        public static Dictionary<int, string> BuildLevelNameMap(IModelObjectCollection objects)
        {
            var map = new Dictionary<int, string>();
            if (objects == null)
            {
                return map;
            }

            for (int i = 0; i < objects.Count; i++)
            {
                var raw = objects.GetByIndex(i);
                if (raw is ILevel level && raw.Id > 0)
                {
                    var name = level.LevelName;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        map[raw.Id] = name.Trim();
                    }
                }
            }

            return map;
        }

        /// <summary>
        /// Lighting fixtures and wiring accessories try the level of their parent or host first,
        /// then their own level. Every other object uses only its own level. A false result leaves
        /// levelId at 0, and a null raw returns false straight away.
        /// </summary>
        public static bool TryGetObjectLevelIdHostMode(
            object raw,
            IModelObjectCollection modelObjects,
            IModel model,
            out int levelId)
        {
            levelId = 0;
            if (raw == null)
            {
                return false;
            }

            if (!IsHostedPreviewLevelSubject(raw))
            {
                return TryGetDirectObjectLevelId(raw, out levelId);
            }

            if (TryResolveHostedParentLevelId(raw, modelObjects, model, out levelId))
            {
                return true;
            }

            return TryGetDirectObjectLevelId(raw, out levelId);
        }

        /// <summary>
        /// Gives the same result as TryGetObjectLevelIdHostMode for the same arguments, because it
        /// only forwards to it.
        /// </summary>
        public static bool TryGetObjectLevelId(
            object raw,
            IModelObjectCollection modelObjects,
            IModel model,
            out int levelId)
        {
            return TryGetObjectLevelIdHostMode(raw, modelObjects, model, out levelId);
        }

        /// <summary>
        /// Decides which objects go through parent/host resolution in host mode. Only these two
        /// entity types do, so adding a type here changes both the Z and the level grouping of its
        /// preview points.
        /// </summary>
        private static bool IsHostedPreviewLevelSubject(object raw)
        {
            var mo = raw as IModelObject;
            if (mo == null)
            {
                return false;
            }

            return mo.ObjectType == EntityTypes.LightingFixture
                || mo.ObjectType == EntityTypes.WiringAccessory;
        }

        /// <summary>
        /// Tries three sources in turn and returns the first positive id: the typed ILevelObject
        /// cast, then ILevelObject fetched by name through a dynamic binding, then the integer
        /// level parameter. An exception in any source is swallowed and the next source is tried.
        /// Values of zero or less are skipped in the same way.
        /// </summary>
        private static bool TryGetDirectObjectLevelId(object raw, out int levelId)
        {
            levelId = 0;
            if (raw == null)
            {
                return false;
            }

            try
            {
                if (raw is ILevelObject levelObj && levelObj.LevelId > 0)
                {
                    levelId = levelObj.LevelId;
                    return true;
                }
            }
            catch
            {
                // ignored
            }

            // The fallbacks below need IModelObject. A raw object that failed the typed cast and
            // is not an IModelObject returns false.
            var mo = raw as IModelObject;
            if (mo != null)
            {
                try
                {
                    dynamic loItf = mo.GetInterfaceByName("ILevelObject");
                    if (loItf != null)
                    {
                        int loLevelId = loItf.LevelId;
                        if (loLevelId > 0)
                        {
                            levelId = loLevelId;
                            return true;
                        }
                    }
                }
                catch
                {
                    // ignored
                }

                // GetParameters may be null, and the null-conditional call then gives a null
                // parameter, so this step is skipped without an exception.
                try
                {
                    var paramLi = mo.GetParameters()?.Get(LevelIdHostedParameterGuid);
                    if (paramLi != null)
                    {
                        int li = paramLi.GetIntValue();
                        if (li > 0)
                        {
                            levelId = li;
                            return true;
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves at most one hop. The parent or host is read with TryGetDirectObjectLevelId, not
        /// with host mode, so a parent that is itself hosted is not followed further. A null
        /// modelObjects rejects both sources. A null model skips only the parent-UniqueId source,
        /// and the host-id source is still tried.
        /// </summary>
        private static bool TryResolveHostedParentLevelId(
            object raw,
            IModelObjectCollection modelObjects,
            IModel model,
            out int levelId)
        {
            levelId = 0;
            var node = raw as IModelObject;
            if (node == null || modelObjects == null)
            {
                return false;
            }

            // First source: the parent UniqueId string in the parameter is turned into a model Id
            // through GetIdFromUniqueIdS. The parent's own level then counts only if it is
            // positive. Any exception along this path falls through to the host-id source.
            try
            {
                var parentUid = Infrastructure.RengaPropertyHelper.TryGetParameterAsString(
                    node.GetParameters()?.Get(ParentObjectUniqueIdGuid));
                if (!string.IsNullOrWhiteSpace(parentUid) && model != null)
                {
                    var parentId = model.GetIdFromUniqueIdS(parentUid);
                    if (parentId > 0 && TryGetDirectObjectLevelId(modelObjects.GetById(parentId), out levelId) && levelId > 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            // Second source: the HostObjectId property is read reflectively. A result of zero or
            // less skips this source.
            var hostId = ReadDynamicHostObjectId(raw);
            if (hostId > 0)
            {
                try
                {
                    if (TryGetDirectObjectLevelId(modelObjects.GetById(hostId), out levelId) && levelId > 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return false;
        }

        /// <summary>
        /// Returns 0 when the object is null or the property cannot be read. Only the dynamic path
        /// filters out values of zero or less. A reflected int is returned whatever its sign, and
        /// callers accept only positive values.
        /// </summary>
        private static int ReadDynamicHostObjectId(object modelObject)
        {
            if (modelObject == null)
            {
                return 0;
            }

            try
            {
                // Dynamic binding on a COM object or plain object that has no HostObjectId throws,
                // and the exception is caught. Control then moves on to the reflection attempt.
                dynamic dyn = modelObject;
                int id = dyn.HostObjectId;
                if (id > 0)
                {
                    return id;
                }
            }
            catch
            {
                // ignored
            }

            // Reflection fallback: GetProperty is invoked by name. An int result is returned as it
            // is, and any other non-null result is turned into a string and parsed as an
            // invariant-culture integer.
            try
            {
                var flags = BindingFlags.GetProperty;
                var prop = modelObject.GetType().InvokeMember("HostObjectId", flags, null, modelObject, null, CultureInfo.InvariantCulture);
                if (prop is int intProp)
                {
                    return intProp;
                }

                if (prop != null
                    && int.TryParse(Convert.ToString(prop, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
            }
            catch
            {
                // ignored
            }

            return 0;
        }

        /// <summary>
        /// Host-mode Z, which is the value used for "z" and "zHost" in the preview. See
        /// ResolveObjectElevationZForMode for the order of fallbacks.
        /// </summary>
        public static double ResolveObjectElevationZ(
            object raw,
            IReadOnlyDictionary<int, double> levelElevMap,
            IModelObjectCollection modelObjects,
            IModel model)
        {
            return ResolveObjectElevationZForMode(raw, levelElevMap, modelObjects, model, hostMode: true);
        }

        /// <summary>
        /// Direct-mode Z, which is the value used for "zDirect". It never consults the parent or
        /// host.
        /// </summary>
        public static double ResolveObjectElevationZDirect(
            object raw,
            IReadOnlyDictionary<int, double> levelElevMap,
            IModelObjectCollection modelObjects,
            IModel model)
        {
            return ResolveObjectElevationZForMode(raw, levelElevMap, modelObjects, model, hostMode: false);
        }

        /// <summary>
        /// Fallback order: the elevation of the resolved level if the map has it, else the world
        /// placement origin Z snapped to the nearest level within 1500, else the origin Z itself if
        /// it is non-zero, else 0. For example, with levels {0, 3000}, an origin Z of 3200 gives
        /// 3000, and an origin Z of 7000 gives 7000. With a null or empty map, only the first step
        /// can succeed, and the result is 0 even when the origin Z is known.
        /// </summary>
        private static double ResolveObjectElevationZForMode(
            object raw,
            IReadOnlyDictionary<int, double> levelElevMap,
            IModelObjectCollection modelObjects,
            IModel model,
            bool hostMode)
        {
            // The same out variable takes the level from either resolver, so the map lookup below
            // works the same way in both modes.
            var resolveLevelId = hostMode
                ? TryGetObjectLevelIdHostMode(raw, modelObjects, model, out var levelIdHost)
                : TryGetDirectObjectLevelId(raw, out levelIdHost);
            if (resolveLevelId
                && levelElevMap != null
                && levelElevMap.TryGetValue(levelIdHost, out var elevMm))
            {
                return elevMm;
            }

            // Item3 is the Z part of the resolved world origin. A non-finite Z skips every
            // origin-based fallback and ends in 0.
            var originZ = RengaPlacementHelper.TryResolveWorldPlacementOrigin(raw).Item3;
            if (double.IsFinite(originZ)
                && levelElevMap != null
                && levelElevMap.Count > 0)
            {
                var (nearestLevelId, elevFromOrigin) = ResolveNearestLevelIdByElevation(
                    originZ,
                    levelElevMap,
                    toleranceMm: 1500.0);
                if (nearestLevelId > 0)
                {
                    return elevFromOrigin;
                }

                // Reached only when no level lies within 1500. The raw origin Z is then kept, so
                // the point floats at its real height rather than dropping to 0.
                if (Math.Abs(originZ) > 1e-6)
                {
                    return originZ;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Linear scan for the level whose elevation is closest to elevationMm. Ties keep the first
        /// entry met, because only strictly smaller deltas replace the best. For example, with
        /// levels {1:0, 2:3000} and 2800, the deltas are 2800 and 200, so the result is (2, 3000).
        /// With 5000, the best delta is 2000, which is above 1500, so the result is (0, 0.0).
        /// </summary>
        private static (int levelId, double elevMm) ResolveNearestLevelIdByElevation(
            double elevationMm,
            IReadOnlyDictionary<int, double> levelElevMap,
            double toleranceMm)
        {
            var bestLevelId = 0;
            var bestElev = 0.0;
            var bestDelta = double.MaxValue;

            foreach (var kv in levelElevMap)
            {
                var delta = Math.Abs(kv.Value - elevationMm);
                if (delta >= bestDelta)
                {
                    continue;
                }

                bestDelta = delta;
                bestLevelId = kv.Key;
                bestElev = kv.Value;
            }

            // The negated comparison also rejects an empty map, where bestDelta stays at MaxValue,
            // and a NaN elevation, where every comparison is false.
            if (!(bestDelta <= toleranceMm))
            {
                return (0, 0.0);
            }

            return (bestLevelId, bestElev);
        }

        /// <summary>
        /// Works on a JObject copy of the preview and returns that copy, so the caller gets a new
        /// tree, not the object it passed in. The order of steps matters. Points are registered
        /// first so that their Z fills the per-object caches. Segment endpoints then read those
        /// caches. The 3D segments are attached before ApplyRouteSegments3dZ fills the remaining
        /// zero Z values from them. Planes are built last, from the finished Z values. A null
        /// preview returns null.
        /// </summary>
        public static object FinalizeEngineeringRoutePreview(
            object preview,
            IModelObjectCollection modelObjects,
            IModel model,
            IReadOnlyDictionary<int, double> levelElevMap,
            IReadOnlyDictionary<int, string> levelNameMap,
            IReadOnlyDictionary<int, List<RouteSegment3D>> route3DSegmentsByRouteId)
        {
            if (preview == null)
            {
                return null;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var payload = JObject.FromObject(preview);

            // Per-object Z caches, keyed by objectId and written by RegisterPoint. When several
            // points share one objectId, the last one registered wins. ResolveSegmentEndpointZ
            // checks these caches before going to the model.
            var objectZByIdHost = new Dictionary<int, double>();
            var objectZByIdDirect = new Dictionary<int, double>();

            // Stamps a point JObject that has x and y with levelIdDirect, levelIdHost, zDirect and
            // zHost. "levelId" and "z" copy the host values. Tokens that are not objects, or that
            // lack x or y, are left untouched.
            void RegisterPoint(JToken token, int objectIdHint = 0)
            {
                if (token is not JObject pt || !pt.ContainsKey("x") || !pt.ContainsKey("y"))
                {
                    return;
                }

                // If the point has no objectId or the lookup fails, raw stays null. Every level
                // and Z field is then written as 0, which later steps treat as unresolved.
                var objectId = pt["objectId"]?.Value<int>() ?? objectIdHint;
                object raw = null;
                if (objectId > 0 && modelObjects != null)
                {
                    try
                    {
                        raw = modelObjects.GetById(objectId);
                    }
                    catch
                    {
                        // ignored
                    }
                }

                var levelIdDirect = 0;
                var levelIdHost = 0;
                var zDirect = 0.0;
                var zHost = 0.0;
                if (raw != null)
                {
                    TryGetDirectObjectLevelId(raw, out levelIdDirect);
                    TryGetObjectLevelIdHostMode(raw, modelObjects, model, out levelIdHost);
                    zDirect = ResolveObjectElevationZDirect(raw, levelElevMap, modelObjects, model);
                    zHost = ResolveObjectElevationZ(raw, levelElevMap, modelObjects, model);

                    // ResolveObjectElevationZ* can return a snapped elevation without saying which
                    // level it belongs to. A non-zero Z with no level id is therefore matched back
                    // to the nearest level within 1500 to recover the id, so that planes and
                    // chain-level detection can group the point. Without such a match, the Z and a
                    // zero id stay as they are.
                    if (levelIdDirect <= 0 && Math.Abs(zDirect) > 1e-6 && levelElevMap != null && levelElevMap.Count > 0)
                    {
                        var (nearId, nearElev) = ResolveNearestLevelIdByElevation(zDirect, levelElevMap, toleranceMm: 1500.0);
                        if (nearId > 0)
                        {
                            levelIdDirect = nearId;
                            zDirect = nearElev;
                        }
                    }

                    if (levelIdHost <= 0 && Math.Abs(zHost) > 1e-6 && levelElevMap != null && levelElevMap.Count > 0)
                    {
                        var (nearId, nearElev) = ResolveNearestLevelIdByElevation(zHost, levelElevMap, toleranceMm: 1500.0);
                        if (nearId > 0)
                        {
                            levelIdHost = nearId;
                            zHost = nearElev;
                        }
                    }
                }

                pt["levelIdDirect"] = levelIdDirect;
                pt["levelIdHost"] = levelIdHost;
                pt["levelId"] = levelIdHost;
                pt["zDirect"] = zDirect;
                pt["zHost"] = zHost;
                pt["z"] = zHost;

                // Points without a positive objectId are stamped but not cached, so segments
                // cannot take a Z from them.
                if (objectId > 0)
                {
                    objectZByIdDirect[objectId] = zDirect;
                    objectZByIdHost[objectId] = zHost;
                }

                var category = pt["category"]?.Value<string>();
                // Logs only cabinets whose two modes disagree, which happens when their host or
                // parent level differs from their own.
                if (string.Equals(category, "cabinet", StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(zDirect - zHost) > 1e-6)
                {
                    Logger.Debug(
                        "EngineeringRoutePreview.Cabinet id={0} zDirect={1} zHost={2} levelDirect={3} levelHost={4}",
                        objectId,
                        zDirect,
                        zHost,
                        levelIdDirect,
                        levelIdHost);
                }
            }

            // Only these four named points and the two arrays below are stamped. Any other
            // point-like keys in the payload get no level or Z fields.
            RegisterPoint(payload["sourcePoint"]);
            RegisterPoint(payload["targetPoint"]);
            RegisterPoint(payload["cabinetPoint"]);
            RegisterPoint(payload["feedPoint"]);

            if (payload["selectedObjectPoints"] is JArray selPts)
            {
                foreach (var token in selPts)
                {
                    RegisterPoint(token);
                }
            }

            if (payload["plannedSpliceNodes"] is JArray spliceNodes)
            {
                foreach (var token in spliceNodes)
                {
                    RegisterPoint(token);
                }
            }

            // Segments whose z1 and z2 are both already non-zero keep their values. The host
            // fields are preferred over plain z1/z2. If either end is missing or zero, both ends
            // are recomputed in both modes from the source and target object ids.
            void RegisterSegmentEndpointsArray(JToken arrayToken)
            {
                if (arrayToken is not JArray segArr)
                {
                    return;
                }

                foreach (var token in segArr)
                {
                    if (token is not JObject seg)
                    {
                        continue;
                    }

                    var z1 = seg["z1Host"]?.Value<double?>() ?? seg["z1"]?.Value<double?>();
                    var z2 = seg["z2Host"]?.Value<double?>() ?? seg["z2"]?.Value<double?>();
                    if (z1.HasValue && z2.HasValue
                        && Math.Abs(z1.Value) > 1e-6
                        && Math.Abs(z2.Value) > 1e-6)
                    {
                        continue;
                    }

                    // An end without an object id resolves to 0 and is left for
                    // ApplyRouteSegments3dZ or the snapping steps to fill.
                    var sourceId = seg["sourceObjectId"]?.Value<int>() ?? 0;
                    var targetId = seg["targetObjectId"]?.Value<int>() ?? 0;
                    var z1Direct = ResolveSegmentEndpointZ(sourceId, objectZByIdDirect, modelObjects, model, levelElevMap, hostMode: false);
                    var z2Direct = ResolveSegmentEndpointZ(targetId, objectZByIdDirect, modelObjects, model, levelElevMap, hostMode: false);
                    var z1Host = ResolveSegmentEndpointZ(sourceId, objectZByIdHost, modelObjects, model, levelElevMap, hostMode: true);
                    var z2Host = ResolveSegmentEndpointZ(targetId, objectZByIdHost, modelObjects, model, levelElevMap, hostMode: true);

                    seg["z1Direct"] = z1Direct;
                    seg["z2Direct"] = z2Direct;
                    seg["z1Host"] = z1Host;
                    seg["z2Host"] = z2Host;
                    seg["z1"] = z1Host;
                    seg["z2"] = z2Host;
                }
            }

            void RegisterSegmentEndpoints(string arrayKey)
            {
                RegisterSegmentEndpointsArray(payload[arrayKey]);
            }

            // The same six segment array keys are listed in ApplyRouteSegments3dZ,
            // PickRouteWorkingZ, SnapPreviewGeometryPerLevel and
            // SnapPreviewGeometryToRouteWorkingZ. A new segment array must be added to all of
            // these lists to get the same Z handling.
            foreach (var segKey in new[]
                     {
                         "routeSegments",
                         "highlightRouteSegments",
                         "existingTrunkSegments",
                         "existingRouteSegments",
                         "plannedRouteSegments",
                         "plannedDirectionSegments"
                     })
            {
                RegisterSegmentEndpoints(segKey);
            }

            // Replaces any routeSegments3d in the payload only when 3D segments were passed in.
            // Otherwise the existing array, if any, is kept. Routes are written in ascending
            // routeId order, and each route keeps its own list order, so the output is the same
            // from run to run.
            if (route3DSegmentsByRouteId != null && route3DSegmentsByRouteId.Count > 0)
            {
                var seg3d = new JArray();
                foreach (var kv in route3DSegmentsByRouteId.OrderBy(p => p.Key))
                {
                    foreach (var s in kv.Value)
                    {
                        seg3d.Add(new JObject
                        {
                            ["routeId"] = kv.Key,
                            ["x1"] = s.X1,
                            ["y1"] = s.Y1,
                            ["z1"] = s.Z1,
                            ["x2"] = s.X2,
                            ["y2"] = s.Y2,
                            ["z2"] = s.Z2,
                            ["segmentIndex"] = s.SegmentIndex
                        });
                    }
                }

                payload["routeSegments3d"] = seg3d;
            }

            // Fills any remaining zero Z on the 2D segments from the 3D segments. The points' own
            // "z" values are set before this step, so only selected points that are still
            // unresolved take a Z from the patched segments.
            ApplyRouteSegments3dZ(payload, objectZByIdHost, objectZByIdDirect);
            SnapCabinetPreviewToChainLevel(payload);

            // These planes are the final ones only when SnapPreviewGeometryToRouteWorkingZ returns
            // early because it finds no working Z. Every other path through it rebuilds both
            // lists.
            payload["planes"] = JArray.FromObject(
                BuildPreviewPlanes(payload, levelElevMap, levelNameMap, useHostZ: true));
            payload["planesDirect"] = JArray.FromObject(
                BuildPreviewPlanes(payload, levelElevMap, levelNameMap, useHostZ: false));

            SnapPreviewGeometryToRouteWorkingZ(payload, levelElevMap, levelNameMap);

            sw.Stop();
            // The 3D count comes from the input dictionary, not from the payload. The warning
            // flags the case where 3D geometry exists but no point ended with a usable level or Z.
            var seg3dCount = route3DSegmentsByRouteId?.Values.Sum(v => v.Count) ?? 0;
            var planeCount = ((JArray)payload["planes"]).Count;
            Logger.Debug(
                "EngineeringRoutePreview.Finalize planes={0} seg3d={1} ms={2}",
                planeCount,
                seg3dCount,
                sw.ElapsedMilliseconds);
            if (planeCount == 0 && seg3dCount > 0)
            {
                Logger.Warn(
                    "EngineeringRoutePreview.Finalize planes=0 with seg3d={0} — check levelId/elevation on selected objects",
                    seg3dCount);
            }

            return payload;
        }

        /// <summary>
        /// Does nothing unless routeSegments3d is a non-empty array. In that case it first patches
        /// the 2D segment arrays, then gives selected points that are still without a Z the Z of a
        /// segment end attached to their object.
        /// </summary>
        private static void ApplyRouteSegments3dZ(
            JObject preview,
            IReadOnlyDictionary<int, double> objectZByIdHost,
            IReadOnlyDictionary<int, double> objectZByIdDirect)
        {
            if (preview["routeSegments3d"] is not JArray segs3d || segs3d.Count == 0)
            {
                return;
            }

            void PatchSegmentArray(string key)
            {
                if (preview[key] is not JArray arr || arr.Count == 0)
                {
                    return;
                }

                // Fallback Z: the first non-zero z1 or z2 across the 3D segments, in array order.
                // It can be negative. A 2D segment uses it only when no 3D segment shares its
                // segmentIndex.
                double? anyPositiveEndpointZ = null;
                foreach (var o in segs3d.OfType<JObject>())
                {
                    var z1 = o["z1"]?.Value<double>() ?? 0.0;
                    var z2 = o["z2"]?.Value<double>() ?? 0.0;
                    if (Math.Abs(z1) > 1e-6)
                    {
                        anyPositiveEndpointZ = z1;
                        break;
                    }

                    if (Math.Abs(z2) > 1e-6)
                    {
                        anyPositiveEndpointZ = z2;
                        break;
                    }
                }

                foreach (var token in arr)
                {
                    if (token is not JObject so)
                    {
                        continue;
                    }

                    var z1h = so["z1Host"]?.Value<double?>() ?? so["z1"]?.Value<double?>();
                    var z2h = so["z2Host"]?.Value<double?>() ?? so["z2"]?.Value<double?>();
                    var z1d = so["z1Direct"]?.Value<double?>();
                    var z2d = so["z2Direct"]?.Value<double?>();

                    // A segment is patched if any of its four Z fields is missing or exactly zero.
                    // Only those fields are replaced, so resolved values survive. For example, a
                    // segment with index 2, z1Host 3000 and z2Host 0, matched to a 3D segment 2
                    // with z1 2900 and z2 3100, gets z2Host and z2 set to 3100, while z1Host stays
                    // 3000.
                    if ((!z1h.HasValue || z1h.Value == 0.0)
                        || (!z2h.HasValue || z2h.Value == 0.0)
                        || (!z1d.HasValue || z1d.Value == 0.0)
                        || (!z2d.HasValue || z2d.Value == 0.0))
                    {
                        // A segment without segmentIndex uses -1, which matches only 3D entries
                        // that also carry -1. The first match in array order is taken, so when
                        // several routes reuse the same index, the lowest routeId wins. A matched
                        // 3D segment's z values are copied even if they are zero.
                        var segIdxVal = so["segmentIndex"]?.Value<int>() ?? -1;
                        double sameSegZ1 = 0.0, sameSegZ2 = 0.0;
                        var found = false;
                        foreach (var o3 in segs3d.OfType<JObject>())
                        {
                            var csi = o3["segmentIndex"]?.Value<int>();
                            if (csi.HasValue && csi.Value == segIdxVal)
                            {
                                sameSegZ1 = o3["z1"]?.Value<double>() ?? 0.0;
                                sameSegZ2 = o3["z2"]?.Value<double>() ?? 0.0;
                                found = true;
                                break;
                            }
                        }

                        // If there is neither a match nor a non-zero fallback, sameSegZ1 and
                        // sameSegZ2 stay 0, and the zero fields are rewritten as 0.
                        if (!found && anyPositiveEndpointZ.HasValue)
                        {
                            sameSegZ1 = sameSegZ2 = anyPositiveEndpointZ.Value;
                        }

                        if (!z1h.HasValue || z1h.Value == 0.0)
                        {
                            so["z1Host"] = sameSegZ1;
                            so["z1"] = sameSegZ1;
                        }

                        if (!z2h.HasValue || z2h.Value == 0.0)
                        {
                            so["z2Host"] = sameSegZ2;
                            so["z2"] = sameSegZ2;
                        }

                        if (!z1d.HasValue || z1d.Value == 0.0)
                        {
                            so["z1Direct"] = sameSegZ1;
                        }

                        if (!z2d.HasValue || z2d.Value == 0.0)
                        {
                            so["z2Direct"] = sameSegZ2;
                        }
                    }
                }
            }

            foreach (var segKey in new[]
                     {
                         "routeSegments",
                         "highlightRouteSegments",
                         "existingTrunkSegments",
                         "existingRouteSegments",
                         "plannedRouteSegments",
                         "plannedDirectionSegments"
                     })
            {
                PatchSegmentArray(segKey);
            }

            // Only selected points with no host level, no level and a zero Z are handled. A point
            // that has an objectId is matched against segment ends that carry that id, and it
            // takes the first non-zero z1Host or z2Host found.
            if (preview["selectedObjectPoints"] is JArray selArr)
            {
                foreach (var pt in selArr.OfType<JObject>())
                {
                    var levelHost = pt["levelIdHost"]?.Value<int>() ?? 0;
                    var levelId = pt["levelId"]?.Value<int>() ?? 0;
                    // zHost is preferred, and "z" is used only when zHost is absent.
                    var z = pt["zHost"]?.Value<double?>() ?? pt["z"]?.Value<double?>() ?? 0.0;
                    if (levelHost > 0 || levelId > 0 || Math.Abs(z) > 1e-6)
                    {
                        continue;
                    }

                    var objId = pt["objectId"]?.Value<int>() ?? 0;
                    if (objId <= 0)
                    {
                        continue;
                    }

                    // Arrays are searched in this order. Within an array, the first matching end
                    // with a non-zero host Z wins. Only z1Host and z2Host are read here, so a
                    // segment that has only plain z1/z2 is never used as a source.
                    foreach (var key in new[]
                             {
                                 "routeSegments",
                                 "highlightRouteSegments",
                                 "existingTrunkSegments",
                                 "existingRouteSegments",
                                 "plannedRouteSegments",
                                 "plannedDirectionSegments",
                                 "routeSegments3d"
                             })
                    {
                        if (preview[key] is not JArray arr)
                        {
                            continue;
                        }

                        foreach (var seg in arr.OfType<JObject>())
                        {
                            if (seg["sourceObjectId"]?.Value<int>() == objId)
                            {
                                // zDirect is filled only if it is still zero. It falls back to the
                                // host Z when the segment has no direct value.
                                var zh = seg["z1Host"]?.Value<double?>();
                                if (zh.HasValue && Math.Abs(zh.Value) > 1e-6)
                                {
                                    pt["zHost"] = zh.Value;
                                    pt["z"] = zh.Value;
                                    if (Math.Abs(pt["zDirect"]?.Value<double?>() ?? 0.0) < 1e-6)
                                    {
                                        pt["zDirect"] = seg["z1Direct"]?.Value<double?>() ?? zh.Value;
                                    }

                                    break;
                                }
                            }

                            if (seg["targetObjectId"]?.Value<int>() == objId)
                            {
                                var zh = seg["z2Host"]?.Value<double?>();
                                if (zh.HasValue && Math.Abs(zh.Value) > 1e-6)
                                {
                                    pt["zHost"] = zh.Value;
                                    pt["z"] = zh.Value;
                                    if (Math.Abs(pt["zDirect"]?.Value<double?>() ?? 0.0) < 1e-6)
                                    {
                                        pt["zDirect"] = seg["z2Direct"]?.Value<double?>() ?? zh.Value;
                                    }

                                    break;
                                }
                            }
                        }

                        // Stops searching further arrays once the point has a non-zero Z, so
                        // earlier arrays in the list take priority.
                        if (Math.Abs(pt["zHost"]?.Value<double?>() ?? pt["z"]?.Value<double?>() ?? 0.0) > 1e-6)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one plane per distinct elevation used by the source point, the target point, a
        /// non-remote cabinet point, the selected points and the planned splice nodes. The feed
        /// point is not counted. A point whose level is in the map contributes that level's
        /// elevation. Otherwise it contributes its own mode Z if that is finite and non-zero.
        /// Elevations are exact double keys, so 3000 and 3000.0001 give two planes.
        /// </summary>
        public static List<object> BuildPreviewPlanes(
            JObject preview,
            IReadOnlyDictionary<int, double> levelElevMap,
            IReadOnlyDictionary<int, string> levelNameMap,
            bool useHostZ = true)
        {
            // Host mode reads levelIdHost and direct mode reads levelIdDirect. "levelId" is read
            // only when that key is absent.
            string levelKey = useHostZ ? "levelIdHost" : "levelIdDirect";
            var byElevation = new Dictionary<double, int>();

            void RegisterPoint(JToken token)
            {
                if (token is not JObject pt)
                {
                    return;
                }

                int levelId = pt[levelKey]?.Value<int>() ?? pt["levelId"]?.Value<int>() ?? 0;
                if (levelId > 0 && levelElevMap != null && levelElevMap.TryGetValue(levelId, out var elevMm))
                {
                    if (!double.IsFinite(elevMm))
                    {
                        return;
                    }

                    // When points share an elevation, the last point with a positive level id
                    // decides the plane's level. A point with id 0 never replaces an id already
                    // set.
                    if (!byElevation.ContainsKey(elevMm))
                    {
                        byElevation[elevMm] = levelId;
                    }
                    else if (levelId > 0)
                    {
                        byElevation[elevMm] = levelId;
                    }

                    return;
                }

                // Reached when the level is missing, unknown to the map or zero. The plane still
                // appears at the raw Z, carrying the point's level id or 0.
                var ptKey = useHostZ ? "zHost" : "zDirect";
                var z = pt[ptKey]?.Value<double?>() ?? pt["z"]?.Value<double?>() ?? 0.0;
                if (Math.Abs(z) <= 1e-6)
                {
                    return;
                }

                if (!double.IsFinite(z))
                {
                    return;
                }

                if (!byElevation.ContainsKey(z))
                {
                    byElevation[z] = levelId;
                }
                else if (levelId > 0)
                {
                    byElevation[z] = levelId;
                }
            }

            RegisterPoint(preview["sourcePoint"]);
            RegisterPoint(preview["targetPoint"]);
            // A cabinet flagged "remote" adds no plane, so a remote cabinet's floor does not
            // appear unless another point sits on it.
            if (preview["cabinetPoint"] is JObject co
                && !(co["remote"]?.Value<bool>() == true))
            {
                RegisterPoint(co);
            }
            if (preview["selectedObjectPoints"] is JArray selectedPoints)
            {
                foreach (var token in selectedPoints)
                {
                    RegisterPoint(token);
                }
            }

            if (preview["plannedSpliceNodes"] is JArray plannedNodes)
            {
                foreach (var token in plannedNodes)
                {
                    RegisterPoint(token);
                }
            }

            // Planes are ordered by rising elevation and numbered from 1. The label is the level
            // name when the id is in the name map, otherwise "Z=" with up to three decimals in the
            // current culture. For example, an unnamed 3000.5 becomes "Z=3000.5".
            return byElevation
                .OrderBy(p => p.Key)
                .Select((p, i) =>
                {
                    var levelId = p.Value;
                    var label = levelId > 0
                        && levelNameMap != null
                        && levelNameMap.TryGetValue(levelId, out var levelName)
                        ? levelName
                        : $"Z={p.Key:0.###}";
                    return (object)new
                    {
                        index = i + 1,
                        levelId = levelId,
                        z = p.Key,
                        name = label
                    };
                })
                .ToList();
        }

        private static void SnapCabinetPreviewToChainLevel(JObject preview)
        {
        }

        /// <summary>
        /// Приводит геометрию preview к рабочему Z трассы: для цепи на нескольких уровнях —
        /// по уровням, для цепи на одном уровне — к одной рабочей высоте трассы (host).
        /// </summary>
        private static void SnapPreviewGeometryToRouteWorkingZ(
            JObject preview,
            IReadOnlyDictionary<int, double> levelElevMap,
            IReadOnlyDictionary<int, string> levelNameMap)
        {
            // The branch is chosen from the host level ids of the non-remote points. More than one
            // distinct level uses the per-level snap. One level, or none, uses a single working Z
            // for the whole route.
            if (preview == null)
            {
                return;
            }

            var chainLevelIds = CollectPreviewLevelIds(preview);
            if (chainLevelIds.Count > 1)
            {
                SnapPreviewGeometryPerLevel(preview, levelElevMap);
                RebuildLevelPlanes(preview, levelElevMap, levelNameMap);
                return;
            }

            // Цепь на одном уровне — один рабочий Z: наибольший по модулю Z среди всех сегментов.
            var routeZ = PickRouteWorkingZ();
            // Returns the non-zero Z with the largest absolute value among the 3D segment ends and
            // the six 2D segment arrays, preferring host fields. For example, ends of 2800, -3100
            // and 3000 give -3100. If every end is zero or missing, it returns 0.
            double PickRouteWorkingZ()
            {
                double best = 0.0;
                void Consider(double? z)
                {
                    if (!z.HasValue)
                    {
                        return;
                    }
                    var v = z.Value;
                    if (Math.Abs(v) <= 1e-6)
                    {
                        return;
                    }
                    if (Math.Abs(v) > Math.Abs(best))
                    {
                        best = v;
                    }
                }

                if (preview["routeSegments3d"] is JArray arrRaw)
                {
                    foreach (var sg in arrRaw.OfType<JObject>())
                    {
                        Consider(sg["z1"]?.Value<double?>());
                        Consider(sg["z2"]?.Value<double?>());
                    }
                }

                foreach (var key in new[]
                         {
                             "routeSegments",
                             "highlightRouteSegments",
                             "existingTrunkSegments",
                             "existingRouteSegments",
                             "plannedRouteSegments",
                             "plannedDirectionSegments"
                         })
                {
                    if (preview[key] is not JArray segArr)
                    {
                        continue;
                    }
                    foreach (var o in segArr.OfType<JObject>())
                    {
                        Consider(o["z1Host"]?.Value<double?>() ?? o["z1"]?.Value<double?>());
                        Consider(o["z2Host"]?.Value<double?>() ?? o["z2"]?.Value<double?>());
                    }
                }

                return best;
            }
            // With no working Z, nothing is snapped and the planes built in
            // FinalizeEngineeringRoutePreview stay as they are.
            if (Math.Abs(routeZ) < 1e-6)
            {
                return;
            }

            // Sets all three Z fields, so direct and host values become equal for every snapped
            // point.
            void SnapPoint(JObject pt)
            {
                if (pt == null)
                {
                    return;
                }
                pt["z"] = routeZ;
                pt["zHost"] = routeZ;
                pt["zDirect"] = routeZ;
            }

            void SnapSegArray(string key)
            {
                if (preview[key] is not JArray arr)
                {
                    return;
                }

                foreach (var token in arr.OfType<JObject>())
                {
                    token["z1"] = routeZ;
                    token["z2"] = routeZ;
                    token["z1Host"] = routeZ;
                    token["z2Host"] = routeZ;
                    token["z1Direct"] = routeZ;
                    token["z2Direct"] = routeZ;
                }
            }

            // A missing source point gives 0, which is far from any non-zero working Z and so
            // leads to the full snap below.
            var sourceZ = preview["sourcePoint"]?["zHost"]?.Value<double?>()
                ?? preview["sourcePoint"]?["z"]?.Value<double?>()
                ?? 0.0;
            // Only the first selected point is compared. An empty array, or one with no selected
            // points, falls back to sourceZ.
            var targetZ = preview["selectedObjectPoints"] is JArray selSnap
                ? selSnap.OfType<JObject>()
                    .Select(pt => pt["zHost"]?.Value<double?>() ?? pt["z"]?.Value<double?>() ?? 0.0)
                    .DefaultIfEmpty(sourceZ)
                    .FirstOrDefault()
                : sourceZ;

            // When the source and the first selected point already lie within 1.0 of the working
            // Z, existing Z values are kept. Only virtual splice nodes and planned segment ends
            // that still lack a Z receive the working Z.
            if (Math.Abs(sourceZ - routeZ) < 1.0 && Math.Abs(targetZ - routeZ) < 1.0)
            {
                SnapVirtualSpliceEndpointsToRouteZ(preview, routeZ);
                RebuildLevelPlanes(preview, levelElevMap, levelNameMap);
                return;
            }

            // Otherwise every point is forced to the working Z, except a remote cabinet. The 2D
            // segments below are forced too, but routeSegments3d keeps its own Z values.
            SnapPoint(preview["sourcePoint"] as JObject);
            SnapPoint(preview["targetPoint"] as JObject);
            SnapPoint(preview["feedPoint"] as JObject);

            if (preview["cabinetPoint"] is JObject cabSnap
                && !(cabSnap["remote"]?.Value<bool>() == true))
            {
                SnapPoint(cabSnap);
            }

            if (preview["selectedObjectPoints"] is JArray selPts)
            {
                foreach (var pt in selPts.OfType<JObject>())
                {
                    SnapPoint(pt);
                }
            }

            if (preview["plannedSpliceNodes"] is JArray plannedNodes)
            {
                foreach (var pt in plannedNodes.OfType<JObject>())
                {
                    SnapPoint(pt);
                }
            }

            SnapSegArray("routeSegments");
            SnapSegArray("plannedRouteSegments");
            SnapSegArray("plannedDirectionSegments");
            SnapSegArray("highlightRouteSegments");
            SnapSegArray("existingTrunkSegments");
            SnapSegArray("existingRouteSegments");

            // Run after every Z change so that "planes" and "planesDirect" match the snapped
            // geometry.
            RebuildLevelPlanes(preview, levelElevMap, levelNameMap);
        }

        /// <summary>
        /// Узлы и концы плановых сегментов без objectId и без Z получают рабочую высоту трассы.
        /// </summary>
        private static void SnapVirtualSpliceEndpointsToRouteZ(JObject preview, double routeZ)
        {
            // A zero working Z would be the same as "unresolved", so the method returns without
            // writing anything.
            if (preview == null || Math.Abs(routeZ) < 1e-6)
            {
                return;
            }

            if (preview["plannedSpliceNodes"] is JArray spliceNodes)
            {
                foreach (var pt in spliceNodes.OfType<JObject>())
                {
                    var z = pt["zHost"]?.Value<double?>() ?? pt["z"]?.Value<double?>() ?? 0.0;
                    // Splice nodes are filled on Z alone, whatever their objectId. A node is
                    // changed only when its host Z, or its plain Z if there is no host value, is
                    // zero or missing.
                    if (!(Math.Abs(z) > 1e-6))
                    {
                        pt["z"] = routeZ;
                        pt["zHost"] = routeZ;
                        pt["zDirect"] = routeZ;
                    }
                }
            }

            // Only the planned arrays are handled here. Existing and highlighted segments keep
            // their Z values.
            foreach (var key in new[] { "plannedRouteSegments", "plannedDirectionSegments" })
            {
                if (preview[key] is not JArray arr)
                {
                    continue;
                }

                foreach (var seg in arr.OfType<JObject>())
                {
                    SnapVirtualEnd(seg, "sourceObjectId", "z1", "z1Host", "z1Direct", routeZ);
                    SnapVirtualEnd(seg, "targetObjectId", "z2", "z2Host", "z2Direct", routeZ);
                }
            }
        }

        /// <summary>
        /// Fills one end of a segment with routeZ only if that end has no positive object id and
        /// its host Z, or its plain Z if there is no host value, is zero or missing. The z, host
        /// and direct fields are all set together.
        /// </summary>
        private static void SnapVirtualEnd(
            JObject seg,
            string idKey,
            string zKey,
            string zHostKey,
            string zDirectKey,
            double routeZ)
        {
            var id = seg[idKey]?.Value<int>() ?? 0;
            if (id > 0)
            {
                return;
            }

            var z = seg[zHostKey]?.Value<double?>() ?? seg[zKey]?.Value<double?>() ?? 0.0;
            if (Math.Abs(z) > 1e-6)
            {
                return;
            }

            seg[zKey] = routeZ;
            seg[zHostKey] = routeZ;
            seg[zDirectKey] = routeZ;
        }

        /// <summary>
        /// Collects the distinct positive level ids of all non-remote points, including the feed
        /// point and the cabinet. The caller uses the count to choose between per-level snapping
        /// and single-Z snapping.
        /// </summary>
        private static HashSet<int> CollectPreviewLevelIds(JObject preview)
        {
            var ids = new HashSet<int>();

            void AddFromPoint(JObject pt)
            {
                if (pt == null || pt["remote"]?.Value<bool>() == true)
                {
                    return;
                }

                // levelId is read only when levelIdHost is absent. A levelIdHost of 0 does not
                // fall back.
                var lid = pt["levelIdHost"]?.Value<int>()
                    ?? pt["levelId"]?.Value<int>()
                    ?? 0;
                if (lid > 0)
                {
                    ids.Add(lid);
                }
            }

            AddFromPoint(preview["sourcePoint"] as JObject);
            AddFromPoint(preview["targetPoint"] as JObject);
            AddFromPoint(preview["feedPoint"] as JObject);
            AddFromPoint(preview["cabinetPoint"] as JObject);

            if (preview["selectedObjectPoints"] is JArray selArr)
            {
                foreach (var pt in selArr.OfType<JObject>())
                {
                    AddFromPoint(pt);
                }
            }

            if (preview["plannedSpliceNodes"] is JArray spliceNodes)
            {
                foreach (var pt in spliceNodes.OfType<JObject>())
                {
                    AddFromPoint(pt);
                }
            }

            return ids;
        }

        /// <summary>
        /// Цепь с объектами на разных этажах: точки выравниваются по высоте своего этажа,
        /// концы сегментов берут Z своих объектов, поэтому сегменты между этажами сохраняют разные z1/z2.
        /// </summary>
        private static void SnapPreviewGeometryPerLevel(
            JObject preview,
            IReadOnlyDictionary<int, double> levelElevMap)
        {
            // Points are grouped by host level, so that each level gets its own working Z.
            // objectZById collects the Z chosen for each object so that the matching segment ends
            // can be synced afterwards.
            var pointsByLevel = new Dictionary<int, List<JObject>>();
            var objectZById = new Dictionary<int, double>();

            // Remote points and points without a positive level id are left out, so their Z stays
            // as it was.
            void Register(JObject pt)
            {
                if (pt == null || pt["remote"]?.Value<bool>() == true)
                {
                    return;
                }

                var lid = pt["levelIdHost"]?.Value<int>()
                    ?? pt["levelId"]?.Value<int>()
                    ?? 0;
                if (lid <= 0)
                {
                    return;
                }

                if (!pointsByLevel.TryGetValue(lid, out var list))
                {
                    list = new List<JObject>();
                    pointsByLevel[lid] = list;
                }

                list.Add(pt);
            }

            Register(preview["sourcePoint"] as JObject);
            Register(preview["targetPoint"] as JObject);
            Register(preview["feedPoint"] as JObject);
            Register(preview["cabinetPoint"] as JObject);

            if (preview["selectedObjectPoints"] is JArray selArr)
            {
                foreach (var pt in selArr.OfType<JObject>())
                {
                    Register(pt);
                }
            }

            if (preview["plannedSpliceNodes"] is JArray spliceNodes)
            {
                foreach (var pt in spliceNodes.OfType<JObject>())
                {
                    Register(pt);
                }
            }

            // If no point has a level, the method returns here and leaves all segments untouched.
            if (pointsByLevel.Count == 0)
            {
                return;
            }

            // routeSegments3d is searched when picking candidate Z values. It is not in the sync
            // list below, so its own Z values are never overwritten here.
            var allSegs = new List<JObject>();
            foreach (var segKey in new[]
                     {
                         "routeSegments",
                         "highlightRouteSegments",
                         "existingTrunkSegments",
                         "existingRouteSegments",
                         "plannedRouteSegments",
                         "plannedDirectionSegments",
                         "routeSegments3d"
                     })
            {
                if (preview[segKey] is JArray a)
                {
                    allSegs.AddRange(a.OfType<JObject>());
                }
            }

            // Collects the ends of every segment attached to these objects whose host Z lies
            // within 2000 of the level elevation, and returns the median. For an even count this
            // is the upper of the two middle values. For example, 2950, 3000, 3100 and 3200 give
            // 3100. With no candidates it returns the level elevation itself.
            double PickSameLevelEndpointZ(HashSet<int> objectIds, double levelElev)
            {
                var candidates = new List<double>();

                foreach (var seg in allSegs)
                {
                    var sid = seg["sourceObjectId"]?.Value<int>() ?? 0;
                    var tid = seg["targetObjectId"]?.Value<int>() ?? 0;

                    if (sid > 0 && objectIds.Contains(sid))
                    {
                        var z1 = seg["z1Host"]?.Value<double?>() ?? seg["z1"]?.Value<double?>();
                        if (z1.HasValue && Math.Abs(z1.Value - levelElev) <= 2000.0)
                        {
                            candidates.Add(z1.Value);
                        }
                    }

                    if (tid > 0 && objectIds.Contains(tid))
                    {
                        var z2 = seg["z2Host"]?.Value<double?>() ?? seg["z2"]?.Value<double?>();
                        if (z2.HasValue && Math.Abs(z2.Value - levelElev) <= 2000.0)
                        {
                            candidates.Add(z2.Value);
                        }
                    }
                }

                if (candidates.Count == 0)
                {
                    return levelElev;
                }

                candidates.Sort();
                return candidates[candidates.Count / 2];
            }

            // Gives each segment end whose object id was resolved above the object's final Z, in
            // all three fields. A segment that joins objects on two floors therefore keeps
            // different z1 and z2 values.
            void SyncSegFromObjects(string key)
            {
                if (preview[key] is not JArray arr)
                {
                    return;
                }

                foreach (var seg in arr.OfType<JObject>())
                {
                    var sid = seg["sourceObjectId"]?.Value<int>() ?? 0;
                    var tid = seg["targetObjectId"]?.Value<int>() ?? 0;

                    if (sid > 0 && objectZById.TryGetValue(sid, out var z1))
                    {
                        seg["z1"] = z1;
                        seg["z1Host"] = z1;
                        seg["z1Direct"] = z1;
                    }

                    if (tid > 0 && objectZById.TryGetValue(tid, out var z2))
                    {
                        seg["z2"] = z2;
                        seg["z2Host"] = z2;
                        seg["z2Direct"] = z2;
                    }
                }
            }

            foreach (var (levelId, pts) in pointsByLevel)
            {
                var objectIds = new HashSet<int>(
                    pts.Select(p => p["objectId"]?.Value<int>() ?? 0).Where(id => id > 0));

                // A level missing from the map counts as elevation 0, so the 2000 window is then
                // measured from 0.
                var levelElev = levelElevMap != null && levelElevMap.TryGetValue(levelId, out var elev)
                    ? elev
                    : 0.0;
                var bestEndpointZ = PickSameLevelEndpointZ(objectIds, levelElev);

                foreach (var pt in pts)
                {
                    var ptZ = pt["zHost"]?.Value<double?>() ?? pt["z"]?.Value<double?>();
                    // A point keeps its own host Z if that lies within 2000 of its level
                    // elevation. Otherwise it takes the level's best endpoint Z. zDirect is reset
                    // only when it is missing or outside the same window.
                    var resolvedZ = ptZ.HasValue && Math.Abs(ptZ.Value - levelElev) <= 2000.0
                        ? ptZ.Value
                        : bestEndpointZ;
                    pt["z"] = resolvedZ;
                    pt["zHost"] = resolvedZ;
                    var zd = pt["zDirect"]?.Value<double?>();
                    if (!zd.HasValue || Math.Abs(zd.Value - levelElev) > 2000.0)
                    {
                        pt["zDirect"] = resolvedZ;
                    }

                    // If two points share an objectId, the one processed last sets the Z that its
                    // segments receive.
                    var oid = pt["objectId"]?.Value<int>() ?? 0;
                    if (oid > 0)
                    {
                        objectZById[oid] = resolvedZ;
                    }
                }
            }

            // The sync runs after every level has been processed, so all object Z values are final
            // before any segment reads them.
            SyncSegFromObjects("routeSegments");
            SyncSegFromObjects("plannedRouteSegments");
            SyncSegFromObjects("plannedDirectionSegments");
            SyncSegFromObjects("highlightRouteSegments");
            SyncSegFromObjects("existingTrunkSegments");
            SyncSegFromObjects("existingRouteSegments");
        }

        /// <summary>
        /// Both lists are rebuilt from the current point data. A null preview does nothing.
        /// </summary>
        private static void RebuildLevelPlanes(
            JObject preview,
            IReadOnlyDictionary<int, double> levelElevMap,
            IReadOnlyDictionary<int, string> levelNameMap)
        {
            if (preview == null)
            {
                return;
            }

            preview["planes"] = JArray.FromObject(
                BuildPreviewPlanes(preview, levelElevMap, levelNameMap, useHostZ: true));
            preview["planesDirect"] = JArray.FromObject(
                BuildPreviewPlanes(preview, levelElevMap, levelNameMap, useHostZ: false));
        }

        /// <summary>
        /// Returns the cached point Z for the object when there is one. Otherwise it looks the
        /// object up in the model and resolves its Z in the chosen mode. An id of zero or less, a
        /// missing object or an exception gives 0, and a value resolved here is not added to the
        /// cache.
        /// </summary>
        private static double ResolveSegmentEndpointZ(
            int objectId,
            IReadOnlyDictionary<int, double> objectZById,
            IModelObjectCollection modelObjects,
            IModel model,
            IReadOnlyDictionary<int, double> levelElevMap,
            bool hostMode)
        {
            if (objectId > 0 && objectZById != null
                && objectZById.TryGetValue(objectId, out var cachedZ))
            {
                return cachedZ;
            }

            if (objectId > 0)
            {
                try
                {
                    var obj = modelObjects?.GetById(objectId);
                    if (obj != null)
                    {
                        return hostMode
                            ? ResolveObjectElevationZ(obj, levelElevMap, modelObjects, model)
                            : ResolveObjectElevationZDirect(obj, levelElevMap, modelObjects, model);
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return 0.0;
        }
    }
}
