/*
 * Builds the style option lists and the per-object preview state for replacing model objects with
 * objects of another style, and carries out the replacement itself. Style options come from the
 * project's style collections, and system style options also come from routes already placed in
 * the model. FillSingleHopState reads one object's ports, works out a target port layout,
 * auto-maps the ports and records warnings on a UI state object. Replace checks every item and
 * snapshots the objects and their connection edges before changing anything. It then deletes and
 * recreates the objects inside one undoable operation, and copies data, reconnects edges and
 * selects the new objects only after that operation is applied.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Velveren.Geometry;
using NLog;
using Renga;
namespace RenteVo.Generator.Features;

internal static partial class ObjectReplaceService
{
    /// <summary>
    /// Collects system style options from three sources in turn: ids from the style manager, the
    /// SystemStyles collection read through dynamic binding, and styles referenced by placed
    /// routes. The shared seen set means the first source that reports an id fixes its name and
    /// category. Each source has its own empty catch, so a failure in one source still lets the
    /// others add options.
    /// </summary>
    private static List<object> ListSystemStyleOptions(IProject project)
    {
        var result = new List<object>();
        var seen = new HashSet<int>();
        if (project == null)
        {
            return result;
        }

        try
        {
            var manager = project.SystemStyleManager;
            var ids = manager?.GetIds();
            if (ids != null)
            {
                foreach (var rawId in ids)
                {
                    var id = Convert.ToInt32(rawId);
                    var style = manager.GetSystemStyle(id);
                    if (style == null)
                    {
                        continue;
                    }

                    AddSystemStyleOption(style.Id, style.Name, style.SystemCategory, seen, result);
                }
            }
        }
        catch
        {
        }

        try
        {
            // This pass uses late binding, and each index has its own try. A single unreadable
            // entry is skipped without ending the loop.
            dynamic styles = project.SystemStyles;
            if (styles != null)
            {
                for (var i = 0; i < (int)styles.Count; i++)
                {
                    try
                    {
                        dynamic style = styles.GetByIndex(i);
                        AddSystemStyleOption(
                            (int)style.Id,
                            (string)style.Name,
                            (SystemCategory)style.SystemCategory,
                            seen,
                            result);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        // Стили из уже размещённых трасс (Style из трассы в UI).
        try
        {
            var objects = project.Model?.GetObjects();
            if (objects != null)
            {
                for (var i = 0; i < objects.Count; i++)
                {
                    if (objects.GetByIndex(i) is not IRouteParams route)
                    {
                        continue;
                    }

                    // If reading the id throws, styleId stays 0, and the check below skips the
                    // route.
                    var styleId = 0;
                    try
                    {
                        styleId = route.SystemStyleId;
                    }
                    catch
                    {
                        // Некоторым трассам SystemStyleId недоступен.
                    }

                    // Checking seen here skips the category lookup for styles that are already
                    // listed. AddSystemStyleOption would reject the duplicate anyway.
                    if (styleId <= 0 || seen.Contains(styleId))
                    {
                        continue;
                    }

                    // The lookup's boolean result is not used, so the option gets whatever
                    // category the out parameter holds after the call.
                    var category = SystemCategory.OtherSystems;
                    EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, styleId, out category);
                    // A route gives no style name, so the option is labelled with its numeric id.
                    AddSystemStyleOption(styleId, $"Стиль системы {styleId}", category, seen, result);
                }
            }
        }
        catch
        {
        }

        // The items are anonymous objects held as object, so dynamic reads their category and
        // name. An entry whose category can't be read sorts last (int.MaxValue). An entry whose
        // name can't be read sorts first among its category (empty string). For example, options
        // with categories 3 and 1 come out in the order 1, 3.
        return result
            .OrderBy(static s =>
            {
                try
                {
                    return (int)((dynamic)s).category;
                }
                catch
                {
                    return int.MaxValue;
                }
            })
            .ThenBy(static s =>
            {
                try
                {
                    return (string)((dynamic)s).name;
                }
                catch
                {
                    return string.Empty;
                }
            }, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Ignores non-positive ids and ids already in seen. Because HashSet.Add returns false for a
    /// duplicate, the test and the insert happen in one step. A null name becomes a label built
    /// from the id.
    /// </summary>
    private static void AddSystemStyleOption(
        int styleId,
        string name,
        SystemCategory category,
        HashSet<int> seen,
        List<object> result)
    {
        if (styleId <= 0 || !seen.Add(styleId))
        {
            return;
        }

        result.Add(new
        {
            id = styleId,
            name = name ?? $"Стиль {styleId}",
            category
        });
    }

    /// <summary>
    /// Lists the styles of one object type. Each option carries the type Guid as a string, so a
    /// chosen id can be matched to the collection it came from. An entry that is null or throws
    /// while being read is skipped.
    /// </summary>
    private static List<object> ListStyleOptions(IProject project, Guid objectType)
    {
        var list = new List<object>();
        if (!TryGetStyleCollection(project, objectType, out var collection) || collection == null)
        {
            return list;
        }

        for (var i = 0; i < collection.Count; i++)
        {
            try
            {
                var entity = collection.GetByIndex(i);
                if (entity == null)
                {
                    continue;
                }

                list.Add(new
                {
                    id = entity.Id,
                    name = entity.Name ?? $"Стиль {entity.Id}",
                    typeId = objectType.ToString()
                });
            }
            catch
            {
            }
        }

        return list;
    }

    /// <summary>
    /// Lists styles from every type that CompatibleTargetTypes allows. When there is more than one
    /// type, each name is prefixed with its type label, for example "label · name", so styles with
    /// the same name in different collections can be told apart. An empty type label leaves the
    /// plain name.
    /// </summary>
    private static List<object> ListCompatibleStyleOptions(IProject project, Guid sourceType)
    {
        var types = CompatibleTargetTypes(sourceType);
        var useGroups = types.Length > 1;
        var list = new List<object>();
        foreach (var objectType in types)
        {
            TryGetTypeMeta(objectType, out var typeLabel, out _);
            if (!TryGetStyleCollection(project, objectType, out var collection) || collection == null)
            {
                continue;
            }

            for (var i = 0; i < collection.Count; i++)
            {
                try
                {
                    var entity = collection.GetByIndex(i);
                    if (entity == null)
                    {
                        continue;
                    }

                    var baseName = entity.Name ?? $"Стиль {entity.Id}";
                    var label = useGroups && !string.IsNullOrEmpty(typeLabel)
                        ? typeLabel + " · " + baseName
                        : baseName;
                    list.Add(new
                    {
                        id = entity.Id,
                        name = label,
                        typeId = objectType.ToString()
                    });
                }
                catch
                {
                }
            }
        }

        return list;
    }

    /// <summary>
    /// The source type always comes first. A non-electrical type maps only to itself. An electrical
    /// type adds the other two electrical types without repeating itself, so WiringAccessory gives
    /// WiringAccessory, LightingFixture, ElectricDistributionBoard.
    /// </summary>
    private static Guid[] CompatibleTargetTypes(Guid sourceType)
    {
        if (!IsElectrical(sourceType))
        {
            return new[] { sourceType };
        }

        var types = new List<Guid> { sourceType };
        foreach (var t in new[]
                 {
                     EntityTypes.LightingFixture,
                     EntityTypes.WiringAccessory,
                     EntityTypes.ElectricDistributionBoard
                 })
        {
            if (t != sourceType)
            {
                types.Add(t);
            }
        }

        return types.ToArray();
    }

    private static bool IsElectrical(Guid objectType)
    {
        return objectType == EntityTypes.LightingFixture
               || objectType == EntityTypes.WiringAccessory
               || objectType == EntityTypes.ElectricDistributionBoard;
    }

    /// <summary>
    /// An empty target means the type is kept, which counts as compatible. Otherwise the types must
    /// be equal or both electrical.
    /// </summary>
    private static bool IsCompatibleReplace(Guid sourceType, Guid targetType)
    {
        if (targetType == Guid.Empty || sourceType == targetType)
        {
            return true;
        }

        return IsElectrical(sourceType) && IsElectrical(targetType);
    }

    /// <summary>
    /// Fills the preview for one object. Each early return sets state.error and skips everything
    /// after it, including the canReplace assignment at the end.
    /// </summary>
    private static void FillSingleHopState(ObjectReplaceUiState state, IProject project, IModelObjectCollection objects, int objectId,
        int hopTargetStyleId, Guid hopTargetObjectType, IReadOnlyDictionary<int, int> routeTargets)
    {
        var obj = objects.GetById(objectId);
        if (obj == null)
        {
            state.error = "Объект не найден.";
            return;
        }

        var objectType = obj.ObjectType;
        if (!TryGetTypeMeta(objectType, out var typeLabel, out _))
        {
            state.error = "Этот тип нельзя заменить.";
            return;
        }

        state.typeLabel = typeLabel;
        state.objectType = objectType.ToString();
        state.styleId = ReadStyleId(obj);
        state.styleName = ResolveStyleName(project, objectType, state.styleId) ?? $"Стиль {state.styleId}";
        state.styles = ListCompatibleStyleOptions(project, objectType);
        if (state.styles.Count == 0)
        {
            state.error = "В проекте нет стилей этого типа.";
            return;
        }

        var sourcePorts = ReadPorts(objects, objectId, project);
        var targetId = hopTargetStyleId;
        // An empty hop type means the target keeps the object's own type.
        var targetTypeId = hopTargetObjectType != Guid.Empty ? hopTargetObjectType : objectType;
        state.targetStyleId = targetId;
        List<PortInfo> targetPorts;
        // With no target style chosen, the target list is empty. The loop below then maps free
        // ports to their own index and occupied ports to -1.
        if (targetId <= 0)
        {
            targetPorts = new List<PortInfo>();
        }
        else if (targetId == state.styleId && targetTypeId == objectType)
        {
            targetPorts = sourcePorts; // to self — порты совпадают по построению
        }
        else
        {
            // If the target style reports no ports, the source layout is cloned, so the mapping
            // and the target list still have ports to work with.
            targetPorts = ReadPortsFromStyle(project, targetTypeId, targetId);
            if (targetPorts.Count == 0)
            {
                targetPorts = ClonePortLayout(sourcePorts);
            }
        }

        var autoMap = AutoMatchPorts(sourcePorts, targetPorts);
        foreach (var port in sourcePorts)
        {
            autoMap.TryGetValue(port.Index, out var mappedTo);
            // An empty target list overrides the auto-map result: an occupied port gets -1 and a
            // free port keeps its index.
            if (targetPorts.Count == 0)
            {
                mappedTo = port.Occupied ? -1 : port.Index;
            }
            string? mappingWarn = null;
            // Warnings apply only to occupied ports when a target is chosen. An unmapped port
            // means its route is lost. A mapped port gets a preflight check that uses the category
            // of its route.
            if (port.Occupied && targetId > 0)
            {
                if (mappedTo < 0)
                {
                    mappingWarn = "порт не сопоставлен — трасса не восстановится";
                    state.warnings.Add($"Порт «{port.Name}»: {mappingWarn}.");
                }
                else
                {
                    mappingWarn = BuildHopPreflightWarning(objects, port, mappedTo, targetPorts, objectId, project,
                        ResolveRouteCategory(project, port, routeTargets));
                    if (!string.IsNullOrEmpty(mappingWarn))
                    {
                        state.warnings.Add(mappingWarn);
                    }
                }
            }

            // Each source port becomes an anonymous row for the UI. Free ports get an empty
            // category label.
            state.sourcePorts.Add(new
            {
                index = port.Index,
                name = port.Name,
                direction = EngineeringRouteTwoPortHelper.ToPortDirectionLabel(port.Direction),
                occupied = port.Occupied,
                otherObjectId = port.OtherObjectId,
                otherPortIndex = port.OtherPortIndex,
                categoryLabel = port.Occupied ? FormatCategory(port.Category) : "",
                mappedTo = mappedTo,
                mappingWarning = mappingWarn
            });
        }

        foreach (var port in targetPorts)
        {
            state.targetPorts.Add(new
            {
                index = port.Index,
                name = port.Name,
                direction = EngineeringRouteTwoPortHelper.ToPortDirectionLabel(port.Direction)
            });
        }

        state.lineStyles = ReadLineStyles(project, objectType, sourcePorts);

        // Only when no line style is set yet, the first occupied port whose route resolves to
        // IRouteParams with a positive line style id supplies the default.
        if (state.lineStyleId <= 0)
        {
            foreach (var port in sourcePorts)
            {
                if (!port.Occupied || port.RouteId <= 0)
                {
                    continue;
                }

                if (objects.GetById(port.RouteId) is not IRouteParams route)
                {
                    continue;
                }

                var styleId = ReadRouteLineStyleId(objects, route);
                if (styleId > 0)
                {
                    state.lineStyleId = styleId;
                    break;
                }
            }
        }

        // Warnings do not block replacement; only a missing target or a recorded error does.
        state.canReplace = targetId > 0 && string.IsNullOrEmpty(state.error);
    }

    /// <summary>
    /// Checks all input, snapshots the state and collects edges before any change is made, so every
    /// validation failure returns Fail with the model untouched. Deletion and creation run inside
    /// one undoable operation that is rolled back on any exception. Data copy, reconnection and
    /// selection follow only after that operation is applied.
    /// </summary>
    internal static ObjectReplaceResult Replace(IApplication? app, IReadOnlyList<ObjectReplaceItem> items)
    {
        var warnings = new List<string>();
        if (app == null)
        {
            return Fail("Нет приложения Renga.", null);
        }

        var project = app.Project;
        var model = project?.Model;
        if (project == null || model == null)
        {
            return Fail("Нет открытого проекта.", null);
        }

        // The method opens its own undo operation below, so it refuses to start while the project
        // reports one already active.
        if (project.HasActiveOperation())
        {
            return Fail("В проекте уже есть активная операция. Завершите её и повторите замену.", null);
        }

        if (items == null || items.Count == 0)
        {
            return Fail("Нет объектов для замены.", null);
        }

        Logger.Info("Object replace start count={0}", items.Count);

        var objects = model.GetObjects();
        var snapshots = new List<ObjectSnapshot>();
        var edges = new List<GraphEdge>();
        var seenEdges = new HashSet<string>(StringComparer.Ordinal);
        var stateBySource = new Dictionary<int, ObjectReplaceItem>();
        var routeTargetStyleIds = new Dictionary<int, int>();

        // Any invalid item aborts the whole replace before anything is deleted. For a repeated
        // ObjectId, the first item wins and later ones are skipped.
        foreach (var item in items)
        {
            if (item is not { ObjectId: > 0 } || item.TargetStyleId <= 0)
            {
                return Fail("Не задан объект или целевой стиль.", null);
            }

            if (stateBySource.ContainsKey(item.ObjectId))
            {
                continue;
            }

            var obj = objects?.GetById(item.ObjectId);
            if (obj == null)
            {
                return Fail($"Объект {item.ObjectId} не найден.", null);
            }

            var sourceType = obj.ObjectType;
            if (!TryGetTypeMeta(sourceType, out _, out var supportsStyle))
            {
                return Fail($"Тип объекта {item.ObjectId} нельзя заменить.", null);
            }

            // An empty TargetObjectType keeps the source type.
            var targetType = item.TargetObjectType != Guid.Empty ? item.TargetObjectType : sourceType;
            if (!IsCompatibleReplace(sourceType, targetType)
                || !TryGetTypeMeta(targetType, out _, out _))
            {
                return Fail($"Объект {item.ObjectId}: этот тип нельзя заменить на выбранный стиль.", null);
            }

            // The snapshot has to be taken now, because the object is deleted inside the operation
            // below.
            if (!TrySnapshotObject(project, model, objects, obj, supportsStyle, item, out var snapshot, out var snapError))
            {
                return Fail(snapError, null);
            }

            snapshots.Add(snapshot);
            stateBySource[item.ObjectId] = item;

            // Non-positive route ids are ignored. When several items map the same route, the later
            // item's style id overwrites the earlier one.
            if (!item.SkipReconnect && item.RouteStyleMap != null)
            {
                foreach (var kv in item.RouteStyleMap)
                {
                    if (kv.Key > 0)
                    {
                        routeTargetStyleIds[kv.Key] = kv.Value;
                    }
                }
            }
        }

        var portsBySource = new Dictionary<int, List<PortInfo>>();
        // Edges and ports are read only for items that reconnect. They must be read here, while
        // the objects and their routes still exist.
        if (stateBySource.Values.Any(static i => !i.SkipReconnect))
        {
            foreach (var snap in snapshots)
            {
                if (!stateBySource.TryGetValue(snap.ObjectId, out var item) || item.SkipReconnect)
                {
                    continue;
                }

                CollectEdges(objects, snap.ObjectId, edges, seenEdges, project);
                portsBySource[snap.ObjectId] = ReadPorts(objects, snap.ObjectId, project);
            }
        }

        // Routes listed in the style map are deleted below, so their edges are recorded now. The
        // same seenEdges set is passed to both collectors.
        foreach (var routeId in routeTargetStyleIds.Keys)
        {
            CollectEdgeForRoute(objects, routeId, edges, seenEdges, project);
        }

        Logger.Info(
            "Object replace reconnect snapshot objects={0} edges={1} routeMap={2}",
            snapshots.Count,
            edges.Count,
            routeTargetStyleIds.Count);

        var compatible = new Dictionary<int, int>();
        var createdIds = new List<int>();
        // If no undo operation can be created, the method fails before any deletion.
        var operation = project.CreateOperationWithUndo(model.Id);
        if (operation == null)
        {
            return Fail("Не удалось создать операцию с откатом.", null);
        }

        operation.Start();
        var fullyCommitted = false;
        try
        {
            // Mapped routes are deleted first, and only if they still exist; the source objects
            // are deleted after them.
            foreach (var routeId in routeTargetStyleIds.Keys)
            {
                var existing = objects?.GetById(routeId);
                if (existing != null)
                {
                    model.DeleteObjectById(routeId);
                }
            }

            foreach (var snapshot in snapshots)
            {
                model.DeleteObjectById(snapshot.ObjectId);
            }

            // The collection is re-read so it reflects the deletions before objects are created.
            objects = model.GetObjects();

            foreach (var snapshot in snapshots)
            {
                var item = stateBySource[snapshot.ObjectId];
                // A failed creation throws, which leaves fullyCommitted false, so the finally
                // block rolls the operation back.
                var created = CreateReplacement(app, model, snapshot, item, warnings);
                if (created == null || created.Id <= 0)
                {
                    throw new InvalidOperationException($"Не удалось создать объект вместо {snapshot.ObjectId}.");
                }

                // Maps each old object id to its replacement id. Data copy and reconnection use
                // this map to find new objects from recorded edges.
                compatible[snapshot.ObjectId] = created.Id;
                createdIds.Add(created.Id);
            }

            operation.Apply();
            fullyCommitted = true;
        }
        catch (Exception ex)
        {
            // The finally block runs before this result is returned, so the operation has already
            // been rolled back. An exception thrown by Rollback itself is swallowed.
            Logger.Error(ex, "Object replace delete/create failed");
            return Fail("Ошибка замены: " + ex.Message, warnings);
        }
        finally
        {
            if (!fullyCommitted)
            {
                try
                {
                    operation.Rollback();
                }
                catch
                {
                }
            }
        }

        if (!fullyCommitted)
        {
            return Fail("Операция замены не применена.", warnings);
        }

        // The steps from here on run after the operation has been applied, so a failure in them
        // does not roll back the replaced objects.
        objects = model.GetObjects();
        CopyCarriedData(project, model, snapshots, compatible, warnings);

        if (stateBySource.Values.Any(static i => !i.SkipReconnect))
        {
            // Reconnection runs if at least one item did not set SkipReconnect. The returned count
            // is only logged.
            var reconnected = ReconnectEdges(
                app,
                project,
                model,
                objects!,
                edges,
                stateBySource,
                routeTargetStyleIds,
                compatible,
                portsBySource,
                warnings,
                stateBySource.Values.FirstOrDefault(),
                null);

            Logger.Info(
                "Object replace reconnect result edges={0} created={1} warnings={2}",
                edges.Count,
                reconnected,
                warnings.Count);
        }

        try
        {
            // A failure to select the new objects is logged at debug level and does not fail the
            // replacement.
            app.Selection?.SetSelectedObjects(createdIds.ToArray());
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Object replace select new ids failed");
        }

        // AffectedCount counts the created objects, one for each distinct source object id.
        return new ObjectReplaceResult
        {
            Success = true,
            NewObjectIds = createdIds.ToArray(),
            AffectedCount = createdIds.Count,
            Warnings = warnings
        };
    }
}
