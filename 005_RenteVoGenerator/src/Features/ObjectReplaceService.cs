/*
 * Builds the state for the object-replacement UI from the current Renga selection. BuildUiState
 * sorts selected objects into buckets keyed by object type and style. For each bucket it reads the
 * port layout and current connections, and it adds a target port pairing when a group target is
 * supplied. Selected routes, plus routes reached through the ports of bucketed objects, are
 * grouped by system style in BuildRouteGroups. A single replaceable object is passed to
 * FillSingleHopState; otherwise line styles are gathered across buckets. Several model reads are
 * wrapped so that a failure skips an object or returns an early, mostly empty state instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using RenteVo.Generator.Features;
using NLog;
using Renga;

namespace RenteVo.Generator.Features;

internal static partial class ObjectReplaceService
{
    private const double CenteringToleranceMm = 0.001;

    /// <summary>
    /// Convenience overload that passes no group or route targets, so no group gets a target style
    /// and every route group gets target 0.
    /// </summary>
    internal static ObjectReplaceUiState BuildUiState(IApplication app, IReadOnlyList<int>? selectedIds, int hopTargetStyleId, System.Guid hopTargetObjectType = default)
        => BuildUiState(app, selectedIds, hopTargetStyleId, hopTargetObjectType, null, null);

    internal static ObjectReplaceUiState BuildUiState(IApplication app, IReadOnlyList<int>? selectedIds, int hopTargetStyleId, System.Guid hopTargetObjectType,
        IReadOnlyDictionary<string, (int StyleId, System.Guid ObjectType)>? groupTargets, IReadOnlyDictionary<int, int>? routeTargets)
    {
        var ui = new ObjectReplaceUiState();
        var project = app?.Project;
        var model = project?.Model;
        if (project == null || model == null)
        {
            ui.error = "Нет открытого проекта.";
            return ui;
        }

        try
        {
            // While the project has an active operation, or if the check itself throws, an empty
            // state with no error text is returned, so the UI shows nothing rather than an error.
            if (project.HasActiveOperation())
                return ui;
        }
        catch
        {
            return ui;
        }

        IModelObjectCollection? objects;
        try
        {
            objects = model.GetObjects();
        }
        catch (System.Exception ex)
        {
            // A GetObjects failure is only logged at debug level and handled like the
            // active-operation case: an empty state with no error.
            Logger.Debug(ex, "BuildUiState GetObjects skipped");
            return ui;
        }

        if (objects == null)
        {
            ui.error = "Нет модели.";
            return ui;
        }

        // A null selection is treated as empty, which later produces the "select engineering
        // objects" error.
        var ids = selectedIds ?? Array.Empty<int>();
        var sw = Stopwatch.StartNew();
        var buckets = new Dictionary<(System.Guid Type, int StyleId), List<int>>();
        var selectedRouteIds = new HashSet<int>();
        var skipped = 0;
        var seen = new HashSet<int>();
        foreach (var id in ids)
        {
            // Non-positive ids and repeats are dropped without being counted as skipped; for
            // example [5, 5, 0, 7] visits only 5 and 7.
            if (id <= 0 || !seen.Add(id))
                continue;
            IModelObject? obj;
            try
            {
                obj = objects.GetById(id);
            }
            catch
            {
                obj = null;
            }
            if (obj == null)
            {
                skipped++;
                continue;
            }

            // Routes are collected separately and counted neither in selectionCount nor as
            // skipped.
            if (obj is IRouteParams)
            {
                selectedRouteIds.Add(id);
                continue;
            }

            // Ids that cannot be resolved and objects whose type has no metadata both raise the
            // skipped count.
            if (!TryGetTypeMeta(obj.ObjectType, out _, out _))
            {
                skipped++;
                continue;
            }

            // Style id is part of the key, so two objects of one type with different styles end up
            // in separate groups.
            var key = (obj.ObjectType, StyleId: ReadStyleId(obj));
            if (!buckets.TryGetValue(key, out var list))
            {
                list = new List<int>();
                buckets[key] = list;
            }
            list.Add(id);
        }

        ui.skippedCount = skipped;
        if (skipped > 0)
            ui.warnings.Add(skipped == 1 ? "1 объект пропущен (тип нельзя заменить)." : $"{skipped} объектов пропущены (тип нельзя заменить).");

        // The error is set only when nothing usable is selected; its text depends on whether any
        // id was passed at all.
        if (buckets.Count == 0 && selectedRouteIds.Count == 0)
        {
            ui.error = ids.Count == 0 ? "Выделите инженерные объекты." : "Выделенные объекты нельзя заменить.";
            return ui;
        }

        // Compatible style options are cached per object type, because several buckets can share
        // one type with different styles.
        var styleCache = new Dictionary<Guid, List<object>>();
        // Groups are listed in TypeSortKey order and then by style id; the same ordered list later
        // feeds the line-style lookup.
        var orderedBuckets = buckets
            .OrderBy(b => TypeSortKey(b.Key.Type))
            .ThenBy(b => b.Key.StyleId)
            .ToList();

        foreach (var bucket in orderedBuckets)
        {
            TryGetTypeMeta(bucket.Key.Type, out var typeName, out _);
            if (!styleCache.TryGetValue(bucket.Key.Type, out var styleOptions))
            {
                styleOptions = ListCompatibleStyleOptions(project, bucket.Key.Type);
                styleCache[bucket.Key.Type] = styleOptions;
            }

            // groupTargets keys must follow this "Type|StyleId" form. A target whose ObjectType is
            // Guid.Empty keeps the source type.
            var bucketKey = $"{bucket.Key.Type}|{bucket.Key.StyleId}";
            var targetStyleId = 0;
            var targetObjectType = bucket.Key.Type;
            if (groupTargets != null && groupTargets.TryGetValue(bucketKey, out var target))
            {
                targetStyleId = target.StyleId;
                if (target.ObjectType != System.Guid.Empty)
                    targetObjectType = target.ObjectType;
            }

            // The layout comes from the style. If the style yields no ports, the ports of the
            // bucket's first object are used, with their connection fields cleared so that the
            // layout describes the ports only.
            var layout = ReadPortsFromStyle(project, bucket.Key.Type, bucket.Key.StyleId);
            if (layout.Count == 0 && bucket.Value.Count > 0)
            {
                layout = ReadPorts(objects, bucket.Value[0], project);
                foreach (var layoutPort in layout)
                {
                    layoutPort.Occupied = false;
                    layoutPort.RouteId = 0;
                    layoutPort.OtherObjectId = 0;
                    layoutPort.OtherPortIndex = -1;
                }
            }

            // conflictByPort counts how many objects in the bucket have each port index occupied,
            // and connectionByPort keeps the first connection seen. For example, with 3 objects
            // and port 1 occupied on two of them, conflictCount is 2 and totalCount is 3.
            var conflictByPort = new Dictionary<int, int>();
            var connectionByPort = new Dictionary<int, (int OtherObjectId, string Name)>();
            if (layout.Count > 0)
            {
                foreach (var styleObjectId in bucket.Value)
                {
                    foreach (var port in ReadPorts(objects, styleObjectId, project))
                    {
                        if (!port.Occupied)
                            continue;
                        conflictByPort.TryGetValue(port.Index, out var conflicts);
                        conflictByPort[port.Index] = conflicts + 1;
                        if (!connectionByPort.ContainsKey(port.Index))
                            connectionByPort[port.Index] = (port.OtherObjectId, port.Occupied ? FormatCategory(port.Category) : "");
                    }
                }
            }

            var portRows = new List<object>();
            foreach (var port in layout)
            {
                // Ports with no occupied instance get 0 and a default connection, which appears as
                // otherObjectId 0 and an empty name.
                conflictByPort.TryGetValue(port.Index, out var conflict);
                connectionByPort.TryGetValue(port.Index, out var connection);
                portRows.Add(new
                {
                    index = port.Index,
                    name = port.Name,
                    direction = EngineeringRouteTwoPortHelper.ToPortDirectionLabel(port.Direction),
                    conflict = conflict > 0,
                    conflictCount = conflict,
                    totalCount = bucket.Value.Count,
                    otherObjectId = connection.OtherObjectId,
                    otherObjectName = connection.Name ?? ""
                });
            }

            var targetOptions = new List<object>();
            var autoPairs = new List<object>();
            var targetName = "";
            // Target ports and automatic pairs are built only when this group has a positive
            // target style.
            if (targetStyleId > 0)
            {
                targetName = targetObjectType.ToString();
                var targetLayout = ReadPortsFromStyle(project, targetObjectType, targetStyleId);
                // If the target style reports no ports, a clone of the source layout is used, so
                // the target options mirror the source ports.
                if (targetLayout.Count == 0)
                    targetLayout = ClonePortLayout(layout);
                foreach (var targetPort in targetLayout)
                {
                    targetOptions.Add(new
                    {
                        index = targetPort.Index,
                        name = targetPort.Name,
                        direction = EngineeringRouteTwoPortHelper.ToPortDirectionLabel(targetPort.Direction)
                    });
                }
                // AutoMatchPorts maps source port index to target index. A source port it leaves
                // unmatched gets 0 through the TryGetValue default.
                var auto = AutoMatchPorts(layout, targetLayout);
                foreach (var port in layout)
                {
                    auto.TryGetValue(port.Index, out var targetIndex);
                    if (targetLayout.Count == 0)
                        targetIndex = port.Index;
                    autoPairs.Add(new
                    {
                        sourceIndex = port.Index,
                        targetIndex
                    });
                }
            }

            ui.groups.Add(new
            {
                objectType = bucket.Key.Type.ToString(),
                objectTypeName = typeName,
                styleId = bucket.Key.StyleId,
                styleName = ResolveStyleName(project, bucket.Key.Type, bucket.Key.StyleId) ?? $"Стиль {bucket.Key.StyleId}",
                count = bucket.Value.Count,
                ids = bucket.Value.ToArray(),
                targetStyleId,
                targetObjectType = targetName,
                targetOptions = styleOptions,
                autoMatch = autoPairs,
                ports = portRows,
                layoutTargetPorts = targetOptions
            });
        }

        // selectionCount counts bucketed objects only; routes are counted separately in
        // routeCount.
        ui.selectionCount = buckets.Sum(b => b.Value.Count);
        // BuildRouteGroups also returns, through routeIds, the full set of selected and connected
        // routes used below.
        ui.routeGroups = BuildRouteGroups(project, objects, buckets, selectedRouteIds, routeTargets, out var routeIds);
        ui.systemStyles = ListSystemStyleOptions(project);
        ui.routeCount = routeIds.Count;

        var firstId = buckets.Count > 0 ? buckets.Values.First()[0] : 0;
        ui.objectId = ui.selectionCount == 1 ? firstId : 0;
        // Exactly one replaceable object switches to the single-object state. Any other positive
        // count enables batch replacement.
        if (ui.selectionCount == 1)
        {
            FillSingleHopState(ui, project, objects, firstId, hopTargetStyleId, hopTargetObjectType, routeTargets);
        }
        else
        {
            ui.canReplace = ui.selectionCount > 0;
            ui.lineStyles = ReadLineStylesForBuckets(project, orderedBuckets, objects);
            // If no line style was chosen yet, the ports of bucketed objects are scanned in group
            // order for the first connected route with a positive line style; the three breaks end
            // every loop at the first hit.
            if (ui.lineStyleId <= 0)
            {
                foreach (var bucket in orderedBuckets)
                {
                    foreach (var objectId in bucket.Value)
                    {
                        foreach (var port in ReadPorts(objects, objectId, project))
                        {
                            if (!port.Occupied || port.RouteId <= 0)
                                continue;
                            if (objects.GetById(port.RouteId) is IRouteParams route)
                            {
                                var ls = ReadRouteLineStyleId(objects, route);
                                if (ls > 0)
                                {
                                    ui.lineStyleId = ls;
                                    break;
                                }
                            }
                        }
                        if (ui.lineStyleId > 0)
                            break;
                    }
                    if (ui.lineStyleId > 0)
                        break;
                }
            }
        }

        // When any route is involved, the line styles are replaced with those of the route groups.
        // lineStyleId is then overwritten by the first route with a positive line style; if none
        // has one, it keeps the last value read.
        if (ui.routeCount > 0)
        {
            ui.lineStyles = ReadLineStylesForRouteGroups(project, ui.routeGroups);
            foreach (var routeId in routeIds)
            {
                if (objects.GetById(routeId) is IRouteParams route)
                {
                    ui.lineStyleId = ReadRouteLineStyleId(objects, route);
                    if (ui.lineStyleId > 0)
                        break;
                }
            }
        }
        // Logs the input size, the group and route counts, the hop target and the elapsed
        // milliseconds.
        Logger.Info("ObjectReplace BuildUiState ids={0} groups={1} routes={2} hop={3} ms={4}", ids.Count, ui.groups.Count, ui.routeCount, hopTargetStyleId, sw.ElapsedMilliseconds);
        return ui;
    }

    /// <summary>
    /// Fixes the display order of the listed equipment types. All other types share key 9 and are
    /// then ordered only by style id.
    /// </summary>
    private static int TypeSortKey(System.Guid objectType)
    {
        if (objectType == Renga.EntityTypes.LightingFixture) return 0;
        if (objectType == Renga.EntityTypes.WiringAccessory) return 1;
        if (objectType == Renga.EntityTypes.ElectricDistributionBoard) return 2;
        if (objectType == Renga.EntityTypes.Equipment) return 3;
        if (objectType == Renga.EntityTypes.PlumbingFixture) return 4;
        if (objectType == Renga.EntityTypes.MechanicalEquipment) return 5;
        return 9;
    }

    private static List<object> BuildRouteGroups(IProject project, IModelObjectCollection? objects,
        Dictionary<(System.Guid Type, int StyleId), List<int>> buckets, HashSet<int> selectedRouteIds,
        IReadOnlyDictionary<int, int>? routeTargets, out HashSet<int> routeIds)
    {
        // Starts from a copy of the selected routes and adds every route attached to a port of a
        // bucketed object. The set stores a route that is both selected and connected only once.
        routeIds = new HashSet<int>(selectedRouteIds ?? new HashSet<int>());
        if (buckets != null)
        {
            foreach (var list in buckets.Values)
            {
                foreach (var id in list)
                {
                    foreach (var port in ReadPorts(objects, id, project))
                    {
                        if (port.RouteId > 0)
                            routeIds.Add(port.RouteId);
                    }
                }
            }
        }

        // Style names are read dynamically from the option objects' id and name members; any
        // option that fails that conversion is ignored.
        var systemStyleOptions = ListSystemStyleOptions(project);
        var systemStyleNames = new Dictionary<int, string>();
        foreach (var option in systemStyleOptions)
        {
            try
            {
                dynamic d = option;
                systemStyleNames[(int)d.id] = (string)d.name;
            }
            catch
            {
            }
        }

        var groups = new Dictionary<int, RouteGroup>();
        foreach (var routeId in routeIds)
        {
            if (objects?.GetById(routeId) is not IRouteParams route)
                continue;
            // A failed system style read leaves 0, so such routes fall into the "without system
            // style" group.
            var styleId = 0;
            try
            {
                styleId = route.SystemStyleId;
            }
            catch
            {
            }
            if (!groups.TryGetValue(styleId, out var group))
            {
                // Routes with style 0 keep this fixed fallback category. For the others, the
                // category is whatever TryGetSystemStyleCategory writes.
                var category = (SystemCategory)20;
                if (styleId > 0)
                    EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, styleId, out category);
                // The style name is the known option name if there is one, else "system style N"
                // for a positive id, else "without system style".
                group = new RouteGroup
                {
                    SystemStyleId = styleId,
                    Category = (int)category,
                    CategoryName = FormatCategory(category),
                    StyleName = systemStyleNames.TryGetValue(styleId, out var name) ? name : styleId > 0 ? $"Стиль системы {styleId}" : "Без стиля системы"
                };
                groups.Add(styleId, group);
            }
            group.RouteIds.Add(routeId);
        }

        // Groups are ordered by numeric category, then by style name using the current culture.
        return groups
            .Values
            .OrderBy(g => g.Category)
            .ThenBy(g => g.StyleName, StringComparer.CurrentCulture)
            .Select(g =>
            {
                // The group's target is taken from the first of its routes, in insertion order,
                // that appears in routeTargets. Other routes in that group with different targets
                // do not affect it.
                var targetStyleId = 0;
                if (routeTargets != null)
                {
                    foreach (var id in g.RouteIds)
                    {
                        if (routeTargets.TryGetValue(id, out var tid))
                        {
                            targetStyleId = tid;
                            break;
                        }
                    }
                }
                return (object)new
                {
                    // Route ids are emitted in ascending order regardless of the order in which
                    // they were collected.
                    systemStyleId = g.SystemStyleId,
                    styleName = g.StyleName,
                    category = g.Category,
                    categoryName = g.CategoryName,
                    count = g.RouteIds.Count,
                    ids = g.RouteIds.OrderBy(id => id).ToArray(),
                    targetSystemStyleId = targetStyleId
                };
            })
            .ToList();
    }
}
