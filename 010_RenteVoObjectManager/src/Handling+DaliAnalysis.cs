/*
 * Part of Handling that copies numbering values from route meshes onto their electrical lines, and
 * answers selection questions for the DALI device↔control pair tool and the BAM type picker. Both
 * the numbering copy and the pair tool read properties through the synonym table
 * `sinonims.similary`, so one logical field can match several property names. The pair logic runs
 * in two stages. BuildAnalysisPairAction decides whether the selection is a pure device set or a
 * pure control set and picks the button label. ResolveAnalysisPairTargets then collects the
 * opposite side through link pairs. When the requested ids equal `currentIds`, the shared
 * `selectedMeshes` cache is reused instead of querying `import` again.
 */
using Velveren.Common;
using Velveren.Geometry;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using RenteVo.ObjectManager.Model;
using RenteVo.ObjectManager.Services;

namespace RenteVo.ObjectManager
{
    public partial class Handling
    {
        /// <summary>
        /// Копирует значения свойств нумерации с трасс на все проводники электросети.
        /// Если список id не задан или пуст — обрабатываются все зарегистрированные объекты.
        /// </summary>
        /// <returns>
        /// Item1 — проводников обновлено,
        /// Item2 — трасс без проводников электросети,
        /// Item3 — трасс без значений нумерации.
        /// </returns>
        public (int updated, int noElectricalLines, int noNumberingValues) CopyNumberingFromRoutesToElectricalLines(List<int> ids)
        {
            logger.Info("Запущен перенос нумерации с трасс на проводники электросети");

            // Tells an empty list apart from null. An empty list is swapped for `currentIds` below
            // but still counts as explicit, so those ids are passed to the query. Null is passed
            // through to `GetMeshesWithParamById` as null.
            bool hasExplicitIds = ids != null;
            ids = ids != null && ids.Count == 0 ? currentIds.ToList() : ids;

            int updated = 0;
            int noElectricalLines = 0;
            int noNumberingValues = 0;

            try
            {
                // Only meshes whose type is exactly "route" act as sources; any other ids in the
                // list are dropped here.
                List<Mesh> routes = import.GetMeshesWithParamById(hasExplicitIds ? ids : null, true)
                    .Where(m => m.type == "route")
                    .ToList();

                // Writes are collected per line id and applied in one batch after the loop, not
                // one call per line.
                Dictionary<int, Dictionary<Guid, object>> patches = new Dictionary<int, Dictionary<Guid, object>>();

                foreach (Mesh route in routes)
                {
                    if (route.properties == null)
                    {
                        // A route with no property list is counted in the same tally as routes
                        // with no linked lines, not as a route without numbering values.
                        noElectricalLines++;
                        continue;
                    }

                    // Each lookup takes the first property whose name is in that synonym group. A
                    // miss is detected through a null Name instead of a null result.
                    Property cabProp = route.properties.FirstOrDefault(p => sinonims.similary["cab"].Contains(p.Name));
                    Property linProp = route.properties.FirstOrDefault(p => sinonims.similary["lin"].Contains(p.Name));
                    Property devProp = route.properties.FirstOrDefault(p => sinonims.similary["dev"].Contains(p.Name));

                    // A value counts only if it is non-null and its string form is not empty. A
                    // whitespace-only string still counts.
                    bool hasCab = cabProp.Name != null && cabProp.Value != null && cabProp.Value.ToString() != "";
                    bool hasLin = linProp.Name != null && linProp.Value != null && linProp.Value.ToString() != "";
                    bool hasDev = devProp.Name != null && devProp.Value != null && devProp.Value.ToString() != "";

                    // A route is skipped only when all three values are missing. If any one is
                    // present, only the present ones are copied.
                    if (!hasCab && !hasLin && !hasDev)
                    {
                        noNumberingValues++;
                        continue;
                    }

                    IReadOnlyList<int> electricalLineIds = import.GetElectricalLineIdsForRoute(route.id);
                    if (electricalLineIds.Count == 0)
                    {
                        noElectricalLines++;
                        continue;
                    }

                    // Target lines are loaded with their parameters so the matching destination
                    // property ids can be found on each line.
                    List<Mesh> electricalLines = import.GetMeshesWithParamById(electricalLineIds.ToList(), true);
                    foreach (Mesh line in electricalLines)
                    {
                        if (line.properties == null)
                            continue;

                        Dictionary<Guid, object> lineParams = new Dictionary<Guid, object>();

                        if (hasCab)
                        {
                            // The destination is looked up through the same synonym group on the
                            // line. If the line has no such property, that field is left out
                            // rather than added.
                            Property cabDest = line.properties.FirstOrDefault(p => sinonims.similary["cab"].Contains(p.Name));
                            if (cabDest.Name != null)
                                lineParams[cabDest.Id] = NormalizeIntValue(cabProp.Value);
                        }

                        if (hasLin)
                        {
                            Property linDest = line.properties.FirstOrDefault(p => sinonims.similary["lin"].Contains(p.Name));
                            if (linDest.Name != null)
                                lineParams[linDest.Id] = NormalizeIntValue(linProp.Value);
                        }

                        if (hasDev)
                        {
                            Property devDest = line.properties.FirstOrDefault(p => sinonims.similary["dev"].Contains(p.Name));
                            if (devDest.Name != null)
                                lineParams[devDest.Id] = NormalizeIntValue(devProp.Value);
                        }

                        // A line that has none of the destination properties gets no patch and
                        // does not raise `updated`.
                        if (lineParams.Count == 0)
                            continue;

                        // The indexer overwrites, so a line reached from two routes keeps only the
                        // last route's patch. `updated` is still incremented once per route that
                        // reached it.
                        patches[line.id] = lineParams;
                        updated++;
                    }
                }

                // No write happens when nothing matched. If an exception is thrown before this
                // point, nothing is written, yet the counts gathered so far are still returned.
                if (patches.Count > 0)
                    import.SetMeshesPropertyValues(patches, false);

                logger.Info($"Перенос нумерации завершён: обновлено {updated} проводников, пропущено {noElectricalLines} трасс, без значений {noNumberingValues} трасс");
            }
            catch (System.Exception e)
            {
                // Exceptions are logged and swallowed, so callers see only the partial counts and
                // never an error.
                logger.Error(e, "Ошибка переноса нумерации с трасс на проводники электросети");
            }

            return (updated, noElectricalLines, noNumberingValues);
        }

        /// <summary>Значение свойства по синониму (addr, объём и т.д.).</summary>
        public string GetMeshPropertyBySynonym(Mesh mesh, string synonymKey)
        {
            // Returns "" for a null mesh, an unknown synonym key, no matching property, or a null
            // value. A missing property therefore cannot be told apart from a blank one.
            if (mesh?.properties == null)
                return "";

            if (!sinonims.similary.TryGet(synonymKey, out string[] synonyms) || synonyms == null)
                return "";

            // When several property names match the synonym group, the first in the mesh's
            // property order wins.
            Property prop = mesh.properties.FirstOrDefault(pp => synonyms.Contains(pp.Name));
            if (prop.Name == null || prop.Value == null)
                return "";

            return prop.Value.ToString().Trim();
        }

        /// <summary>
        /// Сводное значение для строки бригады: «(разные)», если в наборе нет обязательного единого значения.
        /// </summary>
        public static string AggregateStringDisplay(IEnumerable<string> values)
        {
            // Blank entries are ignored, and the rest are trimmed and deduplicated
            // case-insensitively. Example: [" A", "a", "", null] gives one entry "A", which is
            // shown as is. ["A", "B"] gives "(разные)". Null or all-blank input gives "—".
            List<string> distinct = values?
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            if (distinct.Count == 0)
                return "—";
            if (distinct.Count == 1)
                return distinct[0];
            return "(разные)";
        }

        public bool MeshIsControl(Mesh mesh)
        {
            // A control is any mesh whose label-synonym property equals "Контрол" exactly. The
            // comparison is ordinal and case-sensitive, so any extra spaces or a different case
            // fail the match.
            return mesh?.properties != null && mesh.properties.Any(y =>
                sinonims.similary["label"].Contains(y.Name)
                && y.Value != null
                && string.Equals(y.Value.ToString(), "Контрол", System.StringComparison.Ordinal));
        }

        public bool MeshIsDaliDevice(Mesh mesh)
        {
            return mesh?.properties != null && mesh.properties.Any(y =>
                sinonims.similary["label"].Contains(y.Name)
                && y.Value != null
                && string.Equals(y.Value.ToString(), "Устройство DALI", System.StringComparison.Ordinal));
        }

        internal AnalysisPairAction BuildAnalysisPairAction(IReadOnlyList<int> selectedIds)
        {
            // An empty result has Enabled false, which ResolveAnalysisPairTargets treats as
            // "stop".
            if (selectedIds == null || selectedIds.Count == 0)
                return new AnalysisPairAction();

            // Сначала текущий выбранный набор в селекторе (если id совпадают), затем запрос по id.
            if (SelectionIdsMatchCurrent(selectedIds) && selectedMeshes.Count > 0)
                return BuildAnalysisPairActionFromMeshes(selectedMeshes.ToList());

            // Slow path: TryGetPairSelectionContext loads the meshes and returns false for mixed
            // or unrelated selections, so only a pure device or pure control set reaches the label
            // builder.
            if (!TryGetPairSelectionContext(selectedIds, out _, out bool anyDevice, out bool anyControl))
                return new AnalysisPairAction();

            return BuildAnalysisPairActionFromMeshes(anyDevice, anyControl);
        }

        /// <summary>
        /// Overload for callers that have already checked the flags. It always enables the action
        /// and trusts that the flags are not both true or both false.
        /// </summary>
        private static AnalysisPairAction BuildAnalysisPairActionFromMeshes(bool anyDevice, bool anyControl)
        {
            AnalysisPairAction result = new AnalysisPairAction();

            result.Enabled = true;
            // Подпись кнопки должна соответствовать именно тому, что нужно вывести из выделения:
            // если есть устройство DALI -> "Выделить контрол", если есть контрол -> "Выделить устройство".
            result.Label = anyDevice
                ? "Выделить контрол"
                : "Выделить устройство";

            return result;
        }

        private AnalysisPairAction BuildAnalysisPairActionFromMeshes(List<Mesh> meshes)
        {
            AnalysisPairAction result = new AnalysisPairAction();
            if (meshes == null || meshes.Count == 0)
                return result;

            // Same classification as TryGetPairSelectionContext. A mix of devices and controls, or
            // neither, leaves the action disabled.
            bool anyControl = meshes.Any(MeshIsControl);
            bool anyDevice = meshes.Any(MeshIsDaliDevice);
            if (anyControl && anyDevice)
                return result;

            if (!anyControl && !anyDevice)
                return result;

            result.Enabled = true;
            // A device selection offers to select the controls; otherwise the selection is all
            // controls and the button offers the devices.
            result.Label = anyDevice
                ? "Выделить контрол"
                : "Выделить устройство";

            return result;
        }

        private bool SelectionIdsMatchCurrent(IReadOnlyList<int> ids)
        {
            if (ids == null || currentIds == null)
                return false;

            // Compares the two lists as sets of positive ids, ignoring duplicates and order.
            // Example: [3, 1, 1, 0] matches currentIds [1, 3]. A selection with no positive ids
            // never matches.
            List<int> normalizedSelection = ids
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList();
            if (normalizedSelection.Count == 0)
                return false;

            List<int> normalizedCurrent = currentIds
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList();

            return normalizedSelection.Count == normalizedCurrent.Count
                && normalizedSelection.SequenceEqual(normalizedCurrent);
        }

        /// <summary>
        /// Проверяет выделение сопоставителя устройство↔контрол.
        /// </summary>
        internal AnalysisPairAction ResolveAnalysisPairTargets(IReadOnlyList<int> selectedIds)
        {
            // The cheap check runs first. The mesh context and links are built only when the label
            // step enabled the action.
            AnalysisPairAction info = BuildAnalysisPairAction(selectedIds);
            if (!info.Enabled)
                return info;

            // The out variable shadows the `selectedMeshes` field for the rest of this method.
            if (!TryGetPairSelectionContext(selectedIds, out List<Mesh> selectedMeshes, out bool anyDevice, out bool anyControl))
                return new AnalysisPairAction();

            List<Mesh> pairLookupMeshes = BuildPairLookupScopeForSelection(selectedIds);
            // Each link is a (deviceId, controlId) pair. Only links inside the lookup scope built
            // from the selection are considered.
            List<(int deviceId, int controlId)> links = FindObjControlLinks(pairLookupMeshes);

            HashSet<int> targetIds = new HashSet<int>();
            // Only one branch can apply, because mixed selections were rejected above. Selected
            // devices map to linked controls, and selected controls map to linked devices.
            // Example: device 10 with links (10,20) and (11,21) gives targets [20].
            if (anyDevice)
            {
                HashSet<int> daliDeviceIds = new HashSet<int>(
                    selectedMeshes.Where(MeshIsDaliDevice).Select(m => m.id));
                foreach ((int deviceId, int controlId) in links)
                {
                    if (daliDeviceIds.Contains(deviceId))
                        targetIds.Add(controlId);
                }
            }
            else if (anyControl)
            {
                HashSet<int> controlIds = new HashSet<int>(
                    selectedMeshes.Where(MeshIsControl).Select(m => m.id));
                foreach ((int deviceId, int controlId) in links)
                {
                    if (controlIds.Contains(controlId))
                        targetIds.Add(deviceId);
                }
            }

            info.TargetIds = targetIds.ToList();

            // Enabled is recomputed, so a valid selection with no linked counterparts comes back
            // disabled but still carries its label.
            info.Enabled = targetIds.Count > 0;
            return info;
        }

        /// <summary>
        /// Все объекты, размещённые по трассам линий, к которым относятся выделенные объекты.
        /// </summary>
        private List<Mesh> BuildLineScopeMeshes(IReadOnlyList<int> seedIds)
        {
            if (seedIds == null || import == null)
                return new List<Mesh>();

            // Non-positive and repeated seeds are dropped, so each seed's line is collected once.
            List<int> normalizedSeeds = seedIds.Where(id => id > 0).Distinct().ToList();
            if (normalizedSeeds.Count == 0)
                return new List<Mesh>();

            HashSet<int> scopeIds = new HashSet<int>();
            // The full route list is fetched once and reused for every seed instead of being
            // fetched per seed.
            List<Route> allKnownRoutes = import.GetRoutes();
            foreach (int seedId in normalizedSeeds)
            {
                List<Route> lineRoutes = import.CollectRoutesForLineSelection(allKnownRoutes, seedId);
                foreach (Mesh route in import.GetMeshesByRoute(lineRoutes))
                {
                    if (route.id > 0)
                        scopeIds.Add(route.id);
                }
            }

            // When no positive mesh ids were found, the method returns early without querying
            // `import`.
            if (scopeIds.Count == 0)
                return new List<Mesh>();

            return import.GetMeshesWithParamById(scopeIds.ToList());
        }

        private bool TryGetPairSelectionContext(IReadOnlyList<int> selectedIds, out List<Mesh> selectedMeshes, out bool anyDevice, out bool anyControl)
        {
            // The out values are reset first, so every false return leaves an empty list and both
            // flags false.
            selectedMeshes = new List<Mesh>();
            anyDevice = false;
            anyControl = false;

            if (selectedIds == null || selectedIds.Count == 0 || import == null)
                return false;

            List<int> normalizedIds = selectedIds
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (normalizedIds.Count == 0)
                return false;

            // `this.` is required because the out parameter hides the cached field. The cache is
            // used only when the ids equal currentIds and the cache is non-empty.
            if (SelectionIdsMatchCurrent(normalizedIds) && this.selectedMeshes.Count > 0)
                selectedMeshes = this.selectedMeshes.ToList();
            else
                selectedMeshes = import.GetMeshesWithParamById(normalizedIds);

            if (selectedMeshes.Count == 0)
                return false;

            anyControl = selectedMeshes.Any(MeshIsControl);
            anyDevice = selectedMeshes.Any(MeshIsDaliDevice);

            // Если одновременно выделены контроль и устройство — анализ пары недоступен.
            if (anyControl && anyDevice)
                return false;

            // False when the selection has neither a device nor a control, as well as when it is
            // mixed.
            return anyControl || anyDevice;
        }

        internal bool TryResolveBamTypesForMeshes(List<Mesh> meshes, BamCatalogService catalog, out string[] allowedTypes)
        {
            allowedTypes = Array.Empty<string>();
            if (meshes == null || meshes.Count == 0 || catalog == null)
                return false;

            // Route meshes are excluded; only placed objects decide the type.
            List<Mesh> objectMeshes = meshes.Where(m => m.type != "route").ToList();
            if (objectMeshes.Count == 0)
                return false;

            List<string> typeOproValues = objectMeshes.Select(m => GetMeshPropertyBySynonym(m, "bam")).ToList();
            List<string> mountingValues = objectMeshes.Select(m => GetMeshPropertyBySynonym(m, "grp")).ToList();

            // Blank values come from missing properties and are ignored, so they do not block the
            // check. Example: ["X", "x", ""] counts as one value.
            List<string> typeOproDistinct = typeOproValues
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<string> mountingDistinct = mountingValues
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The catalog is consulted only when the non-blank objects agree on exactly one "bam"
            // value and exactly one "grp" value.
            if (typeOproDistinct.Count != 1 || mountingDistinct.Count != 1)
                return false;

            allowedTypes = catalog.ResolveBamTypes(typeOproDistinct[0], mountingDistinct[0]).ToArray();
            // An empty catalog answer returns false, with allowedTypes left as an empty array.
            return allowedTypes.Length > 0;
        }

        internal bool SetBamTypeForSelection(IReadOnlyList<int> objectIds, string value, IReadOnlyList<string> allowedTypes)
        {
            if (import == null || objectIds == null || objectIds.Count == 0 || string.IsNullOrWhiteSpace(value))
                return false;

            // A null or empty allowed list means no restriction. Otherwise the trimmed value must
            // match an entry, ignoring case.
            if (allowedTypes != null && allowedTypes.Count > 0
                && !allowedTypes.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                logger.Warn("SetBamType: value '{Value}' not in allowed catalog list", value);
                return false;
            }

            try
            {
                // The trimmed value is written to a fixed property id on every given object.
                // Success means at least one object was changed.
                int applied = import.ApplyPropertyStampToSelection(
                    objectIds.ToList(),
                    "fe29c7da-30c5-4e0b-bd24-4272a0047c3a",
                    value.Trim());
                return applied > 0;
            }
            catch (System.Exception ex)
            {
                // Failures are logged and reported as false rather than thrown.
                logger.Error(ex, "SetBamTypeForSelection failed");
                return false;
            }
        }

        private string GetMeshAddrForDisplay(Mesh mesh)
        {
            if (mesh?.properties == null)
                return "";

            // Returns "" when the "addr" synonym group does not exist, then reads the first
            // matching property and trims its value.
            if (!sinonims.similary.TryGet("addr", out string[] addrKeys))
                return "";

            Property addr = mesh.properties.FirstOrDefault(pp => sinonims.similary["addr"].Contains(pp.Name));
            if (addr.Name == null || addr.Value == null)
                return "";

            return addr.Value.ToString().Trim();
        }
    }
}
