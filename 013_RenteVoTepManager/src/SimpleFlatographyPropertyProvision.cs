/*
 * Works out which project properties and Renga parameters a flatography settings object refers to,
 * checks each one against a Renga property manager or stored JSON definitions, and builds or trims
 * the JSON property definitions used to create the missing ones. CollectReferencedFields is the
 * shared source: it turns settings into role, field id and assign-target records that Evaluate,
 * CollectPropertyGuids and BuildDefinitionsSnapshot all consume. Evaluate runs EvaluateField on
 * each record and on formula dependencies found in the definitions, then derives BlocksActions and
 * the counts from the status strings. The snapshot and expansion methods walk formula references
 * breadth-first with a queue and a seen set, so a property reached twice is emitted once.
 * Throughout, "ok", "unsupportedParameter" and "nameMismatch" are the statuses that do not block
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Import.Renga;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Stateless helper: every method works only on its arguments, and the two parameter GUIDs
    /// below are the only shared values.
    /// </summary>
    internal static class SimpleFlatographyPropertyProvision
    {
        /// <summary>
        /// Matched in ResolveParameterDisplayName, which shows the floor label for this parameter
        /// instead of the generic "Параметр Renga:" text.
        /// </summary>
        private static readonly Guid RengaLevelIdParameterGuid =
            Guid.Parse("8cdf2e5b-03f7-4101-9b43-93b9da18f411");
        /// <summary>
        /// Matched in ResolveParameterDisplayName, which shows the room-number label for this
        /// parameter.
        /// </summary>
        private static readonly Guid RengaRoomNumberParameterGuid =
            Guid.Parse("b44d9acd-bd51-4ca4-96a8-2a3f92a685b5");

        /// <summary>
        /// Lazy iterator producing one record per non-blank configured id, with the id trimmed, in
        /// a fixed order: single fields, section, read fields, write fields, then export ids. The
        /// same id under two roles yields two records; consumers such as CollectPropertyGuids and
        /// BuildDefinitionsSnapshot remove duplicates themselves.
        /// </summary>
        public static IEnumerable<SimpleFlatographyReferencedField> CollectReferencedFields(SimpleFlatographySettings settings)
        {
            // Because this is an iterator, the null check runs when enumeration starts, not at the
            // call; null settings give an empty sequence.
            if (settings == null) yield break;

            foreach (var field in YieldIfSet("filter", settings.FilterPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("group", settings.GroupPropertyId))
                yield return field;
            // The group path property is checked and assigned on the "level" object type rather
            // than on rooms.
            foreach (var field in YieldIfSet("groupPath", settings.GroupPathPropertyId, "level"))
                yield return field;
            foreach (var field in YieldIfSet("floorNumber", settings.FloorNumberPropertyId))
                yield return field;

            // Blank CubeObjectType becomes "element"; any other value is used trimmed.
            string cubeAssign = ResolveCubeAssignTarget(settings.CubeObjectType);
            foreach (var field in YieldIfSet("section", settings.SectionPropertyId))
                yield return field;
            // The section property gets a second record on the cube target unless that target is
            // room, which the first record already covers. Example: a blank cube type gives
            // "element", so two records: section/room and sectionCube/element; a cube type of
            // "Room" gives only the first, because the comparison ignores case.
            if (!string.IsNullOrWhiteSpace(settings.SectionPropertyId)
                && !string.Equals(cubeAssign, "room", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var field in YieldIfSet("sectionCube", settings.SectionPropertyId, cubeAssign))
                    yield return field;
            }

            foreach (var field in YieldIfSet("readLiving", settings.ReadLivingAreaPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("readFull", settings.ReadFullAreaPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("readTotal", settings.ReadTotalAreaPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("readSummer", settings.ReadSummerAreaPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("readSummerCoeff", settings.ReadSummerAreaWithCoeffPropertyId))
                yield return field;

            foreach (var field in YieldIfSet("writeLiving", settings.WriteLivingAreaPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("writeFull", settings.WriteFullAreaPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("writeTotal", settings.WriteTotalAreaPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("writeSummer", settings.WriteSummerAreaPropertyId))
                yield return field;
            foreach (var field in YieldIfSet("writeSummerCoeff", settings.WriteSummerAreaWithCoeffPropertyId))
                yield return field;
            // The per-level totals are written on the cube object type, not on rooms.
            foreach (var field in YieldIfSet("writeLevelLiving", settings.WriteLevelLivingAreaPropertyId, cubeAssign))
                yield return field;
            foreach (var field in YieldIfSet("writeLevelFull", settings.WriteLevelFullAreaPropertyId, cubeAssign))
                yield return field;
            foreach (var field in YieldIfSet("writeLevelTotal", settings.WriteLevelTotalAreaPropertyId, cubeAssign))
                yield return field;
            foreach (var field in YieldIfSet("writeRoomUsage", settings.WriteRoomUsagePropertyId))
                yield return field;
            foreach (var field in YieldIfSet("writeApartmentType", settings.WriteApartmentTypePropertyId))
                yield return field;

            // exportSeen holds the explicit export ids, compared case-insensitively, so column
            // keys that repeat them are skipped; exportIndex numbers the roles across both loops.
            var exportSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int exportIndex = 0;
            if (settings.ExportPropertyIds != null)
            {
                foreach (var id in settings.ExportPropertyIds)
                {
                    // The result of Add is ignored here, so an id repeated inside
                    // ExportPropertyIds still yields one record each time; only column keys are
                    // filtered against the set.
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    string fid = id.Trim();
                    exportSeen.Add(fid);
                    yield return new SimpleFlatographyReferencedField
                    {
                        Role = "export:" + exportIndex,
                        FieldId = fid,
                        AssignTarget = "room",
                    };
                    // The index advances only when a record is yielded, so roles run export:0,
                    // export:1, … without gaps.
                    exportIndex++;
                }
            }

            // Example: ExportPropertyIds ["A"] and ExportColumnOrder ["a", "B"], both valid field
            // refs, yield export:0 for A and export:1 for B; "a" is dropped as already seen.
            foreach (var fieldId in EnumerateExportColumnFieldIds(settings))
            {
                if (!exportSeen.Add(fieldId))
                    continue;
                yield return new SimpleFlatographyReferencedField
                {
                    Role = "export:" + exportIndex,
                    FieldId = fieldId,
                    AssignTarget = "room",
                };
                exportIndex++;
            }
        }

        /// <summary>
        /// Gathers candidate field ids from four settings collections in order: the column order
        /// list, then the keys of the names, enabled and aggregation dictionaries. One key can come
        /// out several times; the caller removes repeats.
        /// </summary>
        private static IEnumerable<string> EnumerateExportColumnFieldIds(SimpleFlatographySettings settings)
        {
            if (settings == null)
                yield break;

            if (settings.ExportColumnOrder != null)
            {
                foreach (var key in settings.ExportColumnOrder)
                {
                    if (TryExportColumnFieldId(key, out var fieldId))
                        yield return fieldId;
                }
            }

            if (settings.ExportColumnNames != null)
            {
                foreach (var key in settings.ExportColumnNames.Keys)
                {
                    if (TryExportColumnFieldId(key, out var fieldId))
                        yield return fieldId;
                }
            }

            if (settings.ExportColumnEnabled != null)
            {
                foreach (var key in settings.ExportColumnEnabled.Keys)
                {
                    if (TryExportColumnFieldId(key, out var fieldId))
                        yield return fieldId;
                }
            }

            if (settings.ExportColumnAggregation != null)
            {
                foreach (var key in settings.ExportColumnAggregation.Keys)
                {
                    if (TryExportColumnFieldId(key, out var fieldId))
                        yield return fieldId;
                }
            }
        }

        /// <summary>
        /// Accepts a key only if it parses as a field reference, so other column keys are dropped;
        /// on success it returns the trimmed key text, not the parsed form.
        /// </summary>
        private static bool TryExportColumnFieldId(string key, out string fieldId)
        {
            fieldId = null;
            if (string.IsNullOrWhiteSpace(key))
                return false;

            string trimmed = key.Trim();
            if (!SimpleFlatographyFieldRef.TryParse(trimmed, out _))
                return false;

            fieldId = trimmed;
            return true;
        }

        /// <summary>Все GUID проектных свойств из ссылок (для загрузки metadata JSON).</summary>
        public static IEnumerable<string> CollectPropertyGuids(SimpleFlatographySettings settings)
        {
            // Parameter fields and non-property references are skipped; each GUID comes out once,
            // in first-seen order, in Guid.ToString() form.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in CollectReferencedFields(settings))
            {
                if (SimpleFlatographyFieldRef.IsParameterField(field.FieldId))
                    continue;
                if (!SimpleFlatographyFieldRef.TryParse(field.FieldId, out var r)
                    || r.Kind != SimpleFlatographyFieldKind.Property)
                    continue;
                string guid = r.Guid.ToString();
                if (!seen.Add(guid))
                    continue;
                yield return guid;
            }
        }

        /// <summary>Есть ли в проверке свойств пункты, блокирующие действия.</summary>
        public static bool BlocksActionsFromItems(IEnumerable<SimpleFlatographyPropertyHealthItem> items)
        {
            // Null items and blank statuses are skipped; the first status outside the three
            // non-blocking ones returns true. Example: statuses ["ok", "missingAssignment"] give
            // true, ["ok", "nameMismatch"] give false.
            if (items == null) return false;
            foreach (var item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Status))
                    continue;
                if (item.Status == "ok" || item.Status == "unsupportedParameter"
                    || item.Status == "nameMismatch")
                    continue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// With a null manager, EvaluateField decides from the definitions alone: properties that
        /// have a stored definition become "missingRegistration" and creatable, the rest
        /// "noMetadata".
        /// </summary>
        public static SimpleFlatographyPropertyHealthReport EvaluateWithoutProject(SimpleFlatographySettings settings, IList<JObject> propertyDefinitions)
        {
            return Evaluate(null, settings, propertyDefinitions);
        }

        public static SimpleFlatographyPropertyHealthReport Evaluate(IPropertyManager propertyManager, SimpleFlatographySettings settings, IList<JObject> propertyDefinitions)
        {
            // HasDefinitions is false for both a null and an empty definition list.
            var report = new SimpleFlatographyPropertyHealthReport { HasDefinitions = propertyDefinitions != null && propertyDefinitions.Count > 0 };
            var defsByGuid = IndexDefinitions(propertyDefinitions);
            var seeds = CollectReferencedFields(settings).ToList();

            // GUIDs of property fields evaluated in the first pass, so the formula-dependency pass
            // does not report them a second time.
            var coveredGuids = new HashSet<Guid>();
            foreach (var field in seeds)
            {
                var item = EvaluateField(propertyManager, field, defsByGuid);
                report.Items.Add(item);

                if (SimpleFlatographyFieldRef.TryParse(field.FieldId, out var r)
                    && r.Kind == SimpleFlatographyFieldKind.Property)
                {
                    coveredGuids.Add(r.Guid);
                }
            }

            // Dependencies come from the formulas of every supplied definition and are reported
            // with role "formulaDep" and a room target.
            foreach (var dep in CollectFormulaDependencyFields(propertyDefinitions, coveredGuids))
                report.Items.Add(EvaluateField(propertyManager, dep, defsByGuid));

            report.BlocksActions = BlocksActionsFromItems(report.Items);
            // Counts items with the same rule BlocksActionsFromItems applies, so a report that
            // blocks actions has MissingCount of at least one.
            report.MissingCount = report.Items.Count(i => i.Status != "ok" && i.Status != "unsupportedParameter" && i.Status != "nameMismatch");
            report.NameMismatchCount = report.Items.Count(i => i.Status == "nameMismatch");
            report.CanCreateAny = report.Items.Any(i => i.CanCreate);

            // The hint is set only when no definitions were supplied and some item still reports
            // missing metadata or registration.
            if (!report.HasDefinitions)
            {
                bool hasResolved = report.Items.Any(i => i.Status == "noMetadata" || i.Status == "missingRegistration");
                if (hasResolved)
                {
                    report.LegacyHint = "В шаблоне нет метаданных свойств. Пересохраните шаблон в проекте, где эти свойства уже есть.";
                }
            }

            return report;
        }

        /// <summary>
        /// Builds a JSON array of definitions for the referenced properties and their formula
        /// dependencies. For each GUID it prefers a description read from the live project and
        /// falls back to a deep copy of the stored definition; either way, categories.ObjectTypes
        /// is rebuilt for the collected assign targets. A null project gives a null manager, so
        /// only stored definitions are used.
        /// </summary>
        public static JArray BuildDefinitionsSnapshot(IProject project, SimpleFlatographySettings settings, IList<JObject> existingDefinitions = null)
        {
            var array = new JArray();
            var defsByGuid = IndexDefinitions(existingDefinitions);
            IPropertyManager pm = project?.PropertyManager;

            var seen = new HashSet<Guid>();
            // Merges assign targets per GUID. Example: a property used as both section (room) and
            // sectionCube (element) ends up with the set {room, element}; a null target counts as
            // room.
            var assignByGuid = new Dictionary<Guid, HashSet<string>>();
            foreach (var field in CollectReferencedFields(settings))
            {
                if (SimpleFlatographyFieldRef.IsParameterField(field.FieldId))
                    continue;
                if (!SimpleFlatographyFieldRef.TryParse(field.FieldId, out var r))
                    continue;
                if (r.Kind != SimpleFlatographyFieldKind.Property)
                    continue;
                if (!assignByGuid.TryGetValue(r.Guid, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    assignByGuid[r.Guid] = set;
                }
                set.Add(field.AssignTarget ?? "room");
            }

            var queue = new Queue<Guid>(assignByGuid.Keys);
            // safety counts only definitions actually added, so the loop stops after 64 of them
            // and leaves the rest of the queue unprocessed; GUIDs that yield no definition do not
            // count.
            int safety = 0;
            while (queue.Count > 0 && safety < 64)
            {
                var guid = queue.Dequeue();
                if (!seen.Add(guid))
                    continue;

                // GUIDs added by EnqueueFormulaDependencies already have a {room} set; this
                // fallback covers any GUID that still lacks a target.
                if (!assignByGuid.TryGetValue(guid, out var targets) || targets == null || targets.Count == 0)
                {
                    targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "room" };
                    assignByGuid[guid] = targets;
                }

                JObject existing = null;
                // The stored ObjectTypes map, if any, is handed to the category builder along with
                // the targets.
                if (defsByGuid.TryGetValue(guid, out var indexed))
                    existing = indexed?["categories"]?["ObjectTypes"] as JObject;

                JObject def = null;
                if (TryBuildDefinitionFromProject(pm, guid, targets, settings, existing, out var fromProject))
                {
                    def = fromProject;
                }
                else if (defsByGuid.TryGetValue(guid, out var fromCache))
                {
                    def = (JObject)fromCache.DeepClone();
                }

                // Categories are replaced even for cached copies, so the emitted map matches the
                // current assign targets rather than the ones saved earlier.
                if (def != null)
                {
                    def["categories"] = new JObject
                    {
                        ["ObjectTypes"] = RengaPropertyExpressionHelper.BuildObjectTypesCategoryMap(
                            pm, guid, targets, existing, overrideExisting: true)
                    };
                    array.Add(def);
                    safety++;
                    // Dependencies are read from the freshly built categories, so the formulas
                    // just generated decide which further properties are walked.
                    EnqueueFormulaDependencies(def, guid, pm, defsByGuid, seen, assignByGuid, queue);
                }
            }

            return array;
        }

        /// <summary>
        /// Дополняет определения свойств из шаблона теми свойствами каталога,
        /// на которые ссылаются их формулы (рекурсивно).
        /// </summary>
        internal static JArray ExpandDefinitionsWithFormulaDependencies(IList<JObject> seedDefinitions, IList<JObject> catalogDefinitions = null)
        {
            // Emits deep copies of the seed definitions and then, breadth-first, of every
            // definition their formulas reference. Lookups use the catalog when one is given and
            // the seeds otherwise. Self-references, already-seen GUIDs and GUIDs absent from the
            // lookup are skipped, and output stops after 64 definitions.
            var array = new JArray();
            var byGuid = IndexDefinitions(catalogDefinitions ?? seedDefinitions);
            var seen = new HashSet<Guid>();
            var queue = new Queue<Guid>();

            if (seedDefinitions != null)
            {
                foreach (var seed in seedDefinitions)
                {
                    // Seeds without a parseable "guid" are neither emitted nor searched for
                    // dependencies.
                    if (seed?["guid"] == null || !Guid.TryParse(seed["guid"].ToString(), out var guid))
                        continue;
                    queue.Enqueue(guid);
                    // A catalog entry wins over a seed with the same GUID, so the emitted copy is
                    // the catalog version; a seed is added only when the catalog lacks it.
                    if (!byGuid.ContainsKey(guid))
                        byGuid[guid] = seed;
                }
            }

            int safety = 0;
            while (queue.Count > 0 && safety < 64)
            {
                var guid = queue.Dequeue();
                if (!seen.Add(guid))
                    continue;
                if (!byGuid.TryGetValue(guid, out var def) || def == null)
                    continue;

                var copy = (JObject)def.DeepClone();
                array.Add(copy);
                safety++;

                var oMap = copy["categories"]?["ObjectTypes"] as JObject;
                if (oMap == null)
                    continue;
                foreach (var prop in oMap.Properties())
                {
                    foreach (var depGuid in RengaPropertyExpressionHelper.CollectReferencedPropertyGuids(prop.Value?.ToString()))
                    {
                        if (depGuid == guid || seen.Contains(depGuid))
                            continue;
                        if (!byGuid.ContainsKey(depGuid))
                            continue;
                        queue.Enqueue(depGuid);
                    }
                }
            }

            return array;
        }

        /// <summary>
        /// Adds to the queue every GUID the owner's ObjectTypes formulas reference that is
        /// available: registered in the project when a manager exists, otherwise present in the
        /// stored definitions. A new dependency gets a {room} target set; target sets that came
        /// from settings are left as they are. One GUID may be queued more than once; the caller's
        /// seen check drops the repeats.
        /// </summary>
        private static void EnqueueFormulaDependencies(
            JObject def,
            Guid ownerGuid,
            IPropertyManager pm,
            Dictionary<Guid, JObject> existing,
            HashSet<Guid> seen,
            Dictionary<Guid, HashSet<string>> assignByGuid,
            Queue<Guid> queue)
        {
            var oMap = def?["categories"]?["ObjectTypes"] as JObject;
            if (oMap == null)
                return;

            foreach (var prop in oMap.Properties())
            {
                var expr = prop.Value?.ToString();
                foreach (var depGuid in RengaPropertyExpressionHelper.CollectReferencedPropertyGuids(expr))
                {
                    if (depGuid == ownerGuid || seen.Contains(depGuid))
                        continue;

                    bool available = pm != null
                        ? IsPropertyRegistered(pm, depGuid, out _)
                        : existing != null && existing.ContainsKey(depGuid);
                    if (!available)
                        continue;

                    if (!assignByGuid.ContainsKey(depGuid))
                        assignByGuid[depGuid] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "room" };
                    queue.Enqueue(depGuid);
                }
            }
        }

        /// <summary>Свойства из каталога, которые нужны формулам выбранных свойств (рекурсивно).</summary>
        private static IEnumerable<SimpleFlatographyReferencedField> CollectFormulaDependencyFields(
            IList<JObject> propertyDefinitions,
            HashSet<Guid> alreadyCovered)
        {
            // The queue is seeded from the formulas of every definition in the list, not only from
            // those of referenced fields; a dependency is yielded only when it has its own
            // definition and is neither covered nor already yielded.
            if (propertyDefinitions == null || propertyDefinitions.Count == 0)
                yield break;

            // A null set is treated as empty.
            if (alreadyCovered == null)
                alreadyCovered = new HashSet<Guid>();

            // A copy, so the caller's covered set is not changed by this walk.
            var seen = new HashSet<Guid>(alreadyCovered);
            var defsByGuid = IndexDefinitions(propertyDefinitions);
            var queue = new Queue<Guid>();

            foreach (var def in propertyDefinitions)
            {
                var map = def?["categories"]?["ObjectTypes"] as JObject;
                if (map == null)
                    continue;
                foreach (var prop in map.Properties())
                {
                    foreach (var depGuid in RengaPropertyExpressionHelper.CollectReferencedPropertyGuids(prop.Value?.ToString()))
                    {
                        if (!seen.Contains(depGuid))
                            queue.Enqueue(depGuid);
                    }
                }
            }

            // No cap is needed here: every dequeued GUID enters seen, including those without a
            // definition, so each GUID is processed at most once.
            while (queue.Count > 0)
            {
                var guid = queue.Dequeue();
                if (!seen.Add(guid))
                    continue;
                if (!defsByGuid.ContainsKey(guid))
                    continue;

                yield return new SimpleFlatographyReferencedField
                {
                    Role = "formulaDep",
                    FieldId = guid.ToString(),
                    AssignTarget = "room"
                };

                var def = defsByGuid[guid];
                var map = def?["categories"]?["ObjectTypes"] as JObject;
                if (map == null)
                    continue;
                foreach (var prop in map.Properties())
                {
                    foreach (var depGuid in RengaPropertyExpressionHelper.CollectReferencedPropertyGuids(prop.Value?.ToString()))
                    {
                        if (!seen.Contains(depGuid))
                            queue.Enqueue(depGuid);
                    }
                }
            }
        }

        /// <summary>Оставляет в шаблоне только свойства, которые нужно было добавить (отсутствовали в проекте).</summary>
        public static JArray FilterDefinitionsForCreate(IList<JObject> propertyDefinitions, IEnumerable<SimpleFlatographyPropertyHealthItem> healthItems)
        {
            // Keeps the definitions whose GUID matches the Id of an item marked CanCreate.
            // Parameter items never qualify, because EvaluateField sets CanCreate to false for
            // them, and items whose Id is not a GUID are ignored. The result holds deep copies in
            // input order; it is empty when nothing is creatable.
            var needGuids = new HashSet<Guid>();
            if (healthItems != null)
            {
                foreach (var item in healthItems)
                {
                    if (item == null || !item.CanCreate) continue;
                    if (Guid.TryParse(item.Id, out var guid))
                        needGuids.Add(guid);
                }
            }

            var array = new JArray();
            if (propertyDefinitions == null || needGuids.Count == 0)
                return array;

            foreach (var def in propertyDefinitions)
            {
                if (def?["guid"] == null || !Guid.TryParse(def["guid"].ToString(), out var guid))
                    continue;
                if (!needGuids.Contains(guid))
                    continue;
                array.Add((JObject)def.DeepClone());
            }

            return array;
        }

        /// <summary>
        /// Null entries are dropped, and deep clones let callers edit the list without touching the
        /// source objects.
        /// </summary>
        public static List<JObject> CloneDefinitions(IEnumerable<JObject> source)
        {
            var list = new List<JObject>();
            if (source == null) return list;
            foreach (var item in source)
            {
                if (item != null) list.Add((JObject)item.DeepClone());
            }
            return list;
        }

        /// <summary>
        /// Accepts an array, skipping non-object entries, or a single object; null and any other
        /// token give an empty list. The returned objects are the same instances as in the token,
        /// not copies.
        /// </summary>
        public static List<JObject> ParseDefinitions(JToken token)
        {
            var list = new List<JObject>();
            if (token == null || token.Type == JTokenType.Null)
                return list;

            if (token is JArray array)
            {
                foreach (var item in array)
                {
                    if (item is JObject obj)
                        list.Add(obj);
                }
                return list;
            }

            if (token is JObject single)
                list.Add(single);
            return list;
        }

        public static JObject ToHealthPayload(SimpleFlatographyPropertyHealthReport report)
        {
            // A null report is serialized as a default, empty report.
            return JObject.FromObject(report ?? new SimpleFlatographyPropertyHealthReport());
        }

        /// <summary>
        /// Blank ids produce nothing; otherwise one record with the trimmed id and the given
        /// target, room by default.
        /// </summary>
        private static IEnumerable<SimpleFlatographyReferencedField> YieldIfSet(string role, string fieldId, string assignTarget = "room")
        {
            if (string.IsNullOrWhiteSpace(fieldId)) yield break;
            yield return new SimpleFlatographyReferencedField
            {
                Role = role,
                FieldId = fieldId.Trim(),
                AssignTarget = assignTarget,
            };
        }

        /// <summary>
        /// storageId appears only in the generic label for parameters other than the two known
        /// ones.
        /// </summary>
        private static string ResolveParameterDisplayName(Guid parameterGuid, string storageId)
        {
            if (parameterGuid == RengaLevelIdParameterGuid)
                return "Этаж";
            if (parameterGuid == RengaRoomNumberParameterGuid)
                return "Номер помещения (параметр Renga)";
            return "Параметр Renga: " + storageId;
        }

        /// <summary>
        /// Entries with no "guid" or an unparseable one are skipped; a later definition with the
        /// same GUID replaces an earlier one.
        /// </summary>
        private static Dictionary<Guid, JObject> IndexDefinitions(IList<JObject> definitions)
        {
            var map = new Dictionary<Guid, JObject>();
            if (definitions == null) return map;
            foreach (var def in definitions)
            {
                if (def?["guid"] == null) continue;
                if (!Guid.TryParse(def["guid"].ToString(), out var guid)) continue;
                map[guid] = def;
            }
            return map;
        }

        /// <summary>
        /// Decides a status in order: parameters are "ok" or "noMetadata" and never creatable;
        /// properties are "noMetadata" or "missingRegistration" when the manager is absent or lacks
        /// them, "missingAssignment" when not assigned to the target type, "nameMismatch" when the
        /// stored and project names differ, else "ok". Example: stored name "A", project name "B",
        /// assigned to rooms → "nameMismatch", creatable, shown as "A".
        /// </summary>
        private static SimpleFlatographyPropertyHealthItem EvaluateField(IPropertyManager pm, SimpleFlatographyReferencedField field, Dictionary<Guid, JObject> defsByGuid)
        {
            var item = new SimpleFlatographyPropertyHealthItem
            {
                FieldKey = field.Role,
                Id = field.FieldId,
                Role = field.Role,
                AssignTarget = field.AssignTarget,
                DisplayName = field.FieldId,
                Status = "ok",
            };

            // Parameters are handled first, so they never reach the property registration lookup.
            if (SimpleFlatographyFieldRef.IsParameterField(field.FieldId))
            {
                if (!SimpleFlatographyFieldRef.TryParse(field.FieldId, out var paramRef)
                    || paramRef.Kind != SimpleFlatographyFieldKind.Parameter)
                {
                    item.Status = "noMetadata";
                    item.DisplayName = field.FieldId;
                    item.CanCreate = false;
                    return item;
                }

                item.Id = paramRef.StorageId;
                item.DisplayName = ResolveParameterDisplayName(paramRef.Guid, paramRef.StorageId);
                item.Status = "ok";
                item.CanCreate = false;
                return item;
            }

            if (!SimpleFlatographyFieldRef.TryParse(field.FieldId, out var propRef)
                || propRef.Kind != SimpleFlatographyFieldKind.Property)
            {
                item.Status = "noMetadata";
                item.CanCreate = false;
                return item;
            }

            // Id is rewritten to Guid.ToString() form, which FilterDefinitionsForCreate and
            // CollectCanCreateAssignTargets later parse back with Guid.TryParse.
            item.Id = propRef.Guid.ToString();
            bool metaInSettings = defsByGuid.TryGetValue(propRef.Guid, out var def);
            if (metaInSettings && def?["name"] != null)
                item.DisplayName = def["name"].ToString();

            // Without a project only the stored definitions decide: a property with metadata can
            // be created, one without cannot.
            if (pm == null)
            {
                item.Status = metaInSettings ? "missingRegistration" : "noMetadata";
                item.CanCreate = metaInSettings;
                return item;
            }

            if (!IsPropertyRegistered(pm, propRef.Guid, out var projectName))
            {
                item.Status = metaInSettings ? "missingRegistration" : "noMetadata";
                if (metaInSettings && def?["name"] != null)
                    item.DisplayName = def["name"].ToString();
                item.CanCreate = metaInSettings;
                return item;
            }

            // The project name takes over the display name; only the nameMismatch branch switches
            // back to the stored name.
            if (!string.IsNullOrWhiteSpace(projectName))
                item.DisplayName = projectName;

            // The target becomes an object type GUID: room for blank or "room", otherwise whatever
            // the importer resolves, falling back to element.
            Guid targetTypeGuid = ResolveAssignTargetTypeGuid(field.AssignTarget);
            if (!IsAssignedToType(pm, propRef.Guid, targetTypeGuid))
            {
                item.Status = "missingAssignment";
                // CanCreate ends up true in both branches, so a registered but unassigned property
                // always counts as fixable.
                item.CanCreate = metaInSettings;
                if (!metaInSettings)
                    item.CanCreate = true; // только назначить свойство типу объекта
                // Differing names are recorded here too, but the status stays "missingAssignment".
                if (metaInSettings && def?["name"] != null && !string.IsNullOrWhiteSpace(projectName)
                    && !string.Equals(def?["name"].ToString(), projectName, StringComparison.OrdinalIgnoreCase))
                {
                    item.PresetName = def["name"].ToString();
                    item.ProjectName = projectName;
                }
                return item;
            }

            if (metaInSettings && def?["name"] != null && !string.IsNullOrWhiteSpace(projectName)
                && !string.Equals(def?["name"].ToString(), projectName, StringComparison.OrdinalIgnoreCase))
            {
                item.Status = "nameMismatch";
                item.PresetName = def["name"].ToString();
                item.ProjectName = projectName;
                item.DisplayName = item.PresetName;
                item.CanCreate = true;
                return item;
            }

            item.Status = "ok";
            item.CanCreate = false;
            return item;
        }

        /// <summary>
        /// Scans the manager's properties by index and compares parsed GUIDs, so the text format of
        /// the stored ids does not matter; ids that do not parse are skipped, and any exception
        /// ends in false with a null name.
        /// </summary>
        private static bool IsPropertyRegistered(IPropertyManager pm, Guid propertyGuid, out string name)
        {
            name = null;
            try
            {
                for (int i = 0; i < pm.PropertyCount; i++)
                {
                    string idS = pm.GetPropertyIdS(i);
                    if (!Guid.TryParse(idS, out var guid))
                        continue;
                    if (guid != propertyGuid)
                        continue;
                    name = pm.GetPropertyNameS(idS);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Two checks: the direct assignment query, then whether an expression exists for this
        /// property and type pair. An exception in the first falls through to the second, and any
        /// non-null expression counts as assigned.
        /// </summary>
        private static bool IsAssignedToType(IPropertyManager pm, Guid propertyGuid, Guid objectTypeGuid)
        {
            try
            {
                if (pm.IsPropertyAssignedToTypeS(propertyGuid.ToString(), objectTypeGuid.ToString()))
                    return true;
            }
            catch
            {
            }

            try
            {
                var expr = pm.GetExpressionS(propertyGuid.ToString(), objectTypeGuid.ToString());
                return expr != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the property description, trying the GUID overload before the string one, and
        /// builds a definition with name, integer PropertyType, enum items and an ObjectTypes map
        /// for the given targets. The name falls back to the GUID text; "enum" is an empty string
        /// except for enumeration properties. Any exception returns false with definition still
        /// null, since it is set only at the end.
        /// </summary>
        private static bool TryBuildDefinitionFromProject(IPropertyManager pm, Guid guid, HashSet<string> assignTargets, SimpleFlatographySettings settings,
            JObject existingObjectTypes, out JObject definition)
        {
            definition = null;
            if (pm == null) return false;

            try
            {
                dynamic description = null;
                try { description = pm.GetPropertyDescription2(guid); }
                catch { }
                if (description == null)
                {
                    try { description = pm.GetPropertyDescription2S(guid.ToString()); }
                    catch { }
                }
                if (description == null) return false;

                string name = description.Name?.ToString() ?? guid.ToString();
                int type = (int)(Renga.PropertyType)description.Type;
                JToken enums = "";
                if (type == (int)Renga.PropertyType.PropertyType_Enumeration)
                {
                    var enumList = new List<string>();
                    try
                    {
                        string[] items = description.GetEnumerationItems();
                        if (items != null)
                        {
                            enumList.AddRange(items.Where(x => !string.IsNullOrWhiteSpace(x)));
                        }
                    }
                    catch
                    {
                    }

                    // For the apartment-type property, configured values are appended when
                    // missing, trimmed and compared case-insensitively. Example: project items
                    // ["1k", "2k"] and settings ["2K", " 3k"] give ["1k", "2k", "3k"].
                    if (guid.ToString().Equals(settings?.WriteApartmentTypePropertyId, StringComparison.OrdinalIgnoreCase)
                        && settings?.ApartmentTypeEnumValues != null)
                    {
                        foreach (var v in settings.ApartmentTypeEnumValues)
                        {
                            if (!string.IsNullOrWhiteSpace(v)
                                && !enumList.Any(l => string.Equals(l, v.Trim(), StringComparison.OrdinalIgnoreCase)))
                            {
                                enumList.Add(v.Trim());
                            }
                        }
                    }
                    enums = new JArray(enumList);
                }

                var catMap = RengaPropertyExpressionHelper.BuildObjectTypesCategoryMap(
                    pm, guid, assignTargets, existingObjectTypes, overrideExisting: true);

                definition = new JObject
                {
                    ["guid"] = guid.ToString(),
                    ["name"] = name,
                    ["type"] = type,
                    ["enum"] = enums,
                    ["categories"] = new JObject { ["ObjectTypes"] = catMap }
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Минимальное определение для ExportProperties (имя/тип из проекта).</summary>
        public static JObject BuildAssignOnlyDefinition(IPropertyManager pm, Guid guid, string assignTarget)
        {
            // No settings and no existing map are passed, so no apartment-type values are merged;
            // the result is null when there is no manager or no description.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { assignTarget ?? "room" };
            if (TryBuildDefinitionFromProject(pm, guid, set, null, null, out var fromProject))
                return fromProject;
            return null;
        }

        /// <summary>Типы назначения для свойств, которые можно создать или назначить.</summary>
        public static Dictionary<Guid, HashSet<string>> CollectCanCreateAssignTargets(IEnumerable<SimpleFlatographyPropertyHealthItem> healthItems)
        {
            // Groups creatable items by GUID with trimmed targets, blank meaning room. Example:
            // two items for one GUID with targets "room" and " element" give one entry {room,
            // element}.
            var result = new Dictionary<Guid, HashSet<string>>();
            if (healthItems == null)
                return result;

            foreach (var item in healthItems)
            {
                if (item == null || !item.CanCreate)
                    continue;
                if (string.IsNullOrWhiteSpace(item.Id) || !Guid.TryParse(item.Id, out var guid))
                    continue;
                if (!result.TryGetValue(guid, out var targets))
                {
                    targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    result[guid] = targets;
                }

                targets.Add(string.IsNullOrWhiteSpace(item.AssignTarget) ? "room" : item.AssignTarget.Trim());
            }

            return result;
        }

        /// <summary>Оставляет в ObjectTypes только те объектные типы, под которые назначается свойство.</summary>
        public static void AlignDefinitionCategoriesToAssignTarget(JObject definition, string assignTarget)
        {
            // A blank target becomes "room".
            AlignDefinitionCategoriesToAssignTargets(definition, new[] { string.IsNullOrWhiteSpace(assignTarget) ? "room" : assignTarget.Trim() });
        }

        /// <summary>
        /// Rebuilds categories.ObjectTypes offline, without a property manager, for the
        /// de-duplicated, trimmed targets, using room when none remain.
        /// </summary>
        public static void AlignDefinitionCategoriesToAssignTargets(JObject definition, IEnumerable<string> assignTargets)
        {
            if (definition == null)
                return;

            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (assignTargets != null)
            {
                foreach (var t in assignTargets)
                {
                    if (!string.IsNullOrWhiteSpace(t))
                        targets.Add(t.Trim());
                }
            }
            if (targets.Count == 0)
                targets.Add("room");

            // The parse result is ignored, so a missing or unparseable "guid" passes Guid.Empty on
            // to the builder.
            Guid.TryParse(definition["guid"]?.ToString(), out Guid g);
            var existing = definition["categories"]?["ObjectTypes"] as JObject;
            definition["categories"] = new JObject
            {
                ["ObjectTypes"] = RengaPropertyExpressionHelper.BuildObjectTypesCategoryMapOffline(
                    g, targets, existing, overrideExisting: true)
            };
        }

        private static string ResolveCubeAssignTarget(string cubeObjectType)
        {
            // Cube fields default to the "element" target when no cube object type is configured.
            if (string.IsNullOrWhiteSpace(cubeObjectType))
                return "element";

            return cubeObjectType.Trim();
        }

        private static Guid ResolveAssignTargetTypeGuid(string assignTarget)
        {
            if (string.IsNullOrWhiteSpace(assignTarget) || string.Equals(assignTarget, "room", StringComparison.OrdinalIgnoreCase))
                return RengaProjectPropertiesImporter.ObjectTypeRoom;

            // Any name the importer resolves to a non-empty type GUID is used; anything else falls
            // back to the element type.
            if (RengaProjectPropertiesImporter.TryResolveObjectType(assignTarget, out _, out Guid typeGuid) && typeGuid != Guid.Empty)
                return typeGuid;

            return RengaProjectPropertiesImporter.ObjectTypeElement;
        }
    }
}
