/*
 * Backs viewport overlays: pinning, style codes, visibility subscriptions, and the property stamp,
 * which reads, searches and writes one property across objects. Stamp values travel as normalized
 * strings. ReadStampValue turns a property into text, StampOverlaySelectionMatches compares texts
 * by property type name, and WriteStampValue parses text back according to the property's type.
 * Writes go through ApplyPropertyStamp inside one project operation, and each object's outcome is
 * sorted into the applied, skipped or failed list, with unresolved unique ids listed as pending.
 * Enumeration labels are cached per property GUID under a lock until they are invalidated.
 */
using Renga;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Члены App для оверлеев вида (014): закрепление, стили выделения, подписка на видимость и
    /// штамп свойства - значение свойства у выделения и у объектов по уникальным id, поиск объектов
    /// по значению, назначение свойства категориям выделения
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Every read and write of this cache locks on the dictionary itself.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> stampEnumLabels = new Dictionary<Guid, List<string>>();

        public bool IsProjectOperationActive() => HasProject() && renga.Project.HasActiveOperation();

        /// <summary>
        /// Разные коды стилей выделенных объектов (коды - как в GetObjectVisualStyleState)
        /// </summary>
        public List<byte> GetUniqueObjectVisualStyles(List<int> ids) =>
            GetObjectVisualStyleState(ids).Values.Distinct().OrderBy(b => b).ToList();

        /// <summary>
        /// Закрепляет одни объекты и открепляет другие (одной операцией)
        /// </summary>
        public void SetObjectsPinnedBatch(List<int> idsToPin, List<int> idsToUnpin)
        {
            var objects = GetProject()?.Model?.GetObjects();
            if (objects == null) return;
            // One operation covers all pin changes, so they are applied together.
            var operation = renga.Project.CreateOperation();
            operation.Start();
            // Null lists count as empty and unknown ids are skipped. An id in both lists ends up
            // unpinned, because unpinning runs second.
            foreach (var id in idsToPin ?? new List<int>()) { var o = objects.GetById(id); if (o != null) o.Pinned = true; }
            foreach (var id in idsToUnpin ?? new List<int>()) { var o = objects.GetById(id); if (o != null) o.Pinned = false; }
            operation.Apply();
        }

        public ModelViewVisibilityChangedSubscription SubscribeModelViewVisibilityChanged(Action<int[], int[]> visibilityChanged,
            Action<string> projectClosedCallback, Action resubscribeCallback) =>
            new ModelViewVisibilityChangedSubscription(renga, visibilityChanged, projectClosedCallback, resubscribeCallback);

        #region Штамп свойства

        /// <summary>
        /// Null becomes an empty string, and surrounding whitespace is removed.
        /// </summary>
        public static string NormalizeStampValue(string value) => (value ?? string.Empty).Trim();

        /// <summary>
        /// Trims the id and ignores case before comparing it with the built-in id; null never
        /// matches.
        /// </summary>
        public static bool IsBuiltInWorksetPropertyId(string propertyId) =>
            string.Equals(propertyId?.Trim(), BuiltInWorksetPropertyId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Метка набора в написании встроенного списка ("общий" - "Общий")
        /// </summary>
        public static string NormalizeBuiltInWorksetLabel(string label)
        {
            // The trimmed input is matched case-insensitively against the default labels, so "
            // ОБЩИЙ " yields the list's own spelling. An unknown label comes back only trimmed.
            var s = NormalizeStampValue(label);
            return BuiltInWorksetDefaultLabels.FirstOrDefault(l => string.Equals(l, s, StringComparison.OrdinalIgnoreCase)) ?? s;
        }

        /// <summary>
        /// Ключ уникального id: GUID в виде "d" строчными буквами, иначе строка без пробелов по краям
        /// </summary>
        public static string NormalizeUniqueIdKey(string uniqueId)
        {
            var s = (uniqueId ?? string.Empty).Trim();
            // Braced, uppercase and bare forms of the same GUID all give one lowercase hyphenated
            // key. Non-GUID text is lowercased so that the key still ignores case.
            return Guid.TryParse(s, out var g) ? g.ToString("D") : s.ToLowerInvariant();
        }

        /// <summary>
        /// Совпадает ли значение у выделения со значением штампа: числа - по величине, перечисление -
        /// без учета регистра, остальное - точно
        /// </summary>
        public static bool StampOverlaySelectionMatches(string display, string selected, string propertyType, List<string> enumerationValues)
        {
            display = NormalizeStampValue(display);
            selected = NormalizeStampValue(selected);
            // Type names are PropertyType names without the "PropertyType_" prefix, built the same
            // way as in TryGetPropertyStampDescriptor.
            if (propertyType == "Enumeration")
                return string.Equals(display, selected, StringComparison.OrdinalIgnoreCase);
            // Any type except String first tries a numeric comparison in invariant culture, so
            // "1.50" and "1.5" match. If either side fails to parse, the ordinal comparison below
            // decides, so "1,5" never equals "1.5".
            if (propertyType != "String" && double.TryParse(display, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a)
                && double.TryParse(selected, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b))
                return Math.Abs(a - b) < 1e-9;
            return string.Equals(display, selected, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false with both counts at 0 when there is no project; otherwise it counts
        /// registered properties and all model objects.
        /// </summary>
        public bool TryGetPropertyStampModelCounts(out int propertyCount, out int objectCount)
        {
            propertyCount = 0;
            objectCount = 0;
            var project = GetProject();
            if (project == null) return false;
            propertyCount = project.PropertyManager.PropertyCount;
            objectCount = project.Model.GetObjects().Count;
            return true;
        }

        /// <summary>
        /// Linear scan of registered ids, ignoring case.
        /// </summary>
        private bool IsPropertyRegistered(IPropertyManager pm, string propertyId)
        {
            for (int i = 0; i < pm.PropertyCount; i++)
                if (string.Equals(pm.GetPropertyIdS(i), propertyId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Описание свойства проекта; null, если такого свойства нет
        /// </summary>
        public PropertyStampDescriptor TryGetPropertyStampDescriptor(string propertyId)
        {
            var pm = GetProject()?.PropertyManager;
            // Requires both a parsable GUID and a registered property; if either is missing, the
            // result is null.
            if (pm == null || !Guid.TryParse(propertyId, out var guid) || !IsPropertyRegistered(pm, propertyId)) return null;
            // Drops the prefix, so PropertyType_Enumeration becomes "Enumeration".
            var type = pm.GetPropertyTypeS(propertyId).ToString().Replace("PropertyType_", "");
            var descriptor = new PropertyStampDescriptor { PropertyId = propertyId, Name = pm.GetPropertyNameS(propertyId), PropertyType = type };
            if (type == "Enumeration")
            {
                lock (stampEnumLabels)
                {
                    // Labels are read from the property description only on a cache miss. A
                    // missing description or item list caches an empty list, which stays until
                    // InvalidateStampEnumLabelsCache.
                    if (!stampEnumLabels.TryGetValue(guid, out var labels))
                        stampEnumLabels[guid] = labels = (pm.GetPropertyDescription2S(propertyId)?.GetEnumerationItems()?.Cast<object>()
                            .Select(o => o?.ToString()).ToList() ?? new List<string>());
                    // Callers get a copy, so they cannot change the cached list.
                    descriptor.EnumerationValues = labels.ToList();
                }
            }
            return descriptor;
        }

        public void InvalidateStampEnumLabelsCache(Guid propertyId)
        {
            // The key is the parsed GUID, so this clears the same entry whatever casing the id
            // string had.
            lock (stampEnumLabels) stampEnumLabels.Remove(propertyId);
        }

        /// <summary>
        /// Значение свойства объекта строкой; null - у объекта нет свойства
        /// </summary>
        private static string ReadStampValue(IModelObject obj, string propertyId)
        {
            var property = obj?.GetProperties()?.GetS(propertyId);
            // A missing property gives null, while a null value becomes an empty string below.
            if (property == null) return null;
            var value = Helper.GetValueByPropertyType(property);
            // Doubles use invariant culture, so 2.5 gives "2.5" in every locale; other values are
            // trimmed.
            return value is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : NormalizeStampValue(value?.ToString());
        }

        /// <summary>
        /// Значение свойства у выделенных объектов: пусто, одно значение или разные
        /// </summary>
        public PropertyStampSelectionState TryReadStampValueForSelection(string propertyId)
        {
            var ids = GetSelectedObjects();
            // An empty selection gives a default state with HasSelection left unset.
            if (ids.Count == 0) return new PropertyStampSelectionState();
            var objects = GetProject().Model.GetObjects();
            // Objects without the property and empty values are dropped before counting. Distinct
            // values are compared ordinally, so "A" and "a" count as two. A selection holding A, A
            // and an empty value gives the single value "A" with kind Value.
            var values = ids.Select(id => ReadStampValue(objects.GetById(id), propertyId))
                .Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.Ordinal).ToList();
            return new PropertyStampSelectionState
            {
                HasSelection = true,
                DistinctValues = values,
                Display = values.Count == 1 ? values[0] : values.Count > 1 ? "<разные>" : string.Empty,
                DisplayKind = values.Count == 0 ? PropertyStampSelectionDisplayKind.Empty
                    : values.Count == 1 ? PropertyStampSelectionDisplayKind.Value : PropertyStampSelectionDisplayKind.Mixed,
            };
        }

        /// <summary>
        /// Объекты модели, у которых свойство равно значению, и их видимость и закрепление
        /// </summary>
        public StampEnumerationMatchResult TryGetObjectIdsByStampValue(string propertyId, string value)
        {
            var project = GetProject();
            if (project == null) return null;
            // The type string is built the same way as in the descriptor, so
            // StampOverlaySelectionMatches sees the same names.
            var type = project.PropertyManager.GetPropertyTypeS(propertyId).ToString().Replace("PropertyType_", "");
            var objects = project.Model.GetObjects();
            var view = ActiveModelView;
            var result = new StampEnumerationMatchResult();
            for (int i = 0; i < objects.Count; i++)
            {
                var o = objects.GetByIndex(i);
                var v = ReadStampValue(o, propertyId);
                // Objects lacking the property are not counted. No enumeration labels are passed,
                // so matching works on the texts alone.
                if (v == null || !StampOverlaySelectionMatches(v, value, type, null)) continue;
                result.ObjectIds.Add(o.Id);
                // With no active model view, every match counts as visible. Both flags of a pair
                // end up true when matches differ.
                if (view == null || view.IsObjectVisible(o.Id)) result.AnyVisible = true; else result.AnyHidden = true;
                if (o.Pinned) result.AnyPinned = true; else result.AnyUnpinned = true;
            }
            return result;
        }

        public StampEnumerationMatchResult TryGetStampNavFlagsByStampValue(string propertyId, string value) =>
            TryGetObjectIdsByStampValue(propertyId, value);

        /// <summary>
        /// Пишет значение в свойство по его типу (строка, перечисление, числа, логическое)
        /// </summary>
        private static void WriteStampValue(IProperty property, string value)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // Numbers are parsed in invariant culture. Text that does not parse throws, and
            // ApplyPropertyStamp records that object as failed. Types without a case here are
            // written as strings.
            switch (property.Type)
            {
                case PropertyType.PropertyType_Enumeration: property.SetEnumerationValue(value); break;
                case PropertyType.PropertyType_Integer: property.SetIntegerValue(int.Parse(value, culture)); break;
                case PropertyType.PropertyType_Double: property.SetDoubleValue(double.Parse(value, culture)); break;
                case PropertyType.PropertyType_Boolean: property.SetBooleanValue(bool.Parse(value)); break;
                default: property.SetStringValue(value); break;
            }
        }

        /// <summary>
        /// Пишет значение выделенным объектам (одной операцией); у кого нет свойства - пропущены
        /// </summary>
        public PropertyStampBatchResult ApplyPropertyStampToSelectionBatch(IReadOnlyList<int> ids, string propertyId, string value)
        {
            // Ids not in the model are dropped and appear in none of the result lists. The result
            // keys are the objects' unique ids as strings, and existing values are overwritten.
            var objects = GetProject().Model.GetObjects();
            return ApplyPropertyStamp(ids.Select(id => objects.GetById(id)).Where(o => o != null).Select(o => (o.UniqueId.ToString(), o)).ToList(),
                propertyId, value, false);
        }

        /// <summary>
        /// Пишет значение объектам по уникальным id; не найденные в модели - Pending, с
        /// onlyIfEmpty объекты, у которых значение уже есть, пропускаются
        /// </summary>
        public PropertyStampBatchResult ApplyPropertyStampBatch(List<string> uniqueIds, string propertyId, string value, bool onlyIfEmpty)
        {
            var result = new PropertyStampBatchResult();
            var targets = new List<(string, IModelObject)>();
            foreach (var uid in uniqueIds)
            {
                // Each id is resolved by a full scan of the model, so the cost grows with the
                // number of ids times the number of objects. Ids that are not GUIDs, or not in the
                // model, go to Pending and are not written.
                if (TryResolveModelObjectIdFromUniqueId(uid, out var id)) targets.Add((uid, GetProject().Model.GetObjects().GetById(id)));
                else result.PendingUniqueIds.Add(uid);
            }
            // The inner result's lists are copied next to the Pending list, so every input id
            // lands in exactly one list.
            var applied = ApplyPropertyStamp(targets, propertyId, value, onlyIfEmpty);
            result.AppliedUniqueIds.AddRange(applied.AppliedUniqueIds);
            result.SkippedUniqueIds.AddRange(applied.SkippedUniqueIds);
            result.FailedUniqueIds.AddRange(applied.FailedUniqueIds);
            return result;
        }

        private PropertyStampBatchResult ApplyPropertyStamp(List<(string UniqueId, IModelObject Object)> targets, string propertyId, string value, bool onlyIfEmpty)
        {
            var result = new PropertyStampBatchResult();
            // An empty target list returns before any operation is started.
            if (targets.Count == 0) return result;
            var operation = renga.Project.CreateOperation();
            // All writes share one operation, which is applied after the loop even when some
            // objects failed.
            operation.Start();
            foreach (var (uid, obj) in targets)
            {
                try
                {
                    var property = obj.GetProperties().GetS(propertyId);
                    // An object is skipped when it lacks the property or, with onlyIfEmpty,
                    // already holds a non-empty value.
                    if (property == null || (onlyIfEmpty && !string.IsNullOrEmpty(ReadStampValue(obj, propertyId))))
                    {
                        result.SkippedUniqueIds.Add(uid);
                        continue;
                    }
                    WriteStampValue(property, value);
                    result.AppliedUniqueIds.Add(uid);
                }
                catch (Exception ex)
                {
                    // A failing object is logged and listed as failed, and the loop continues with
                    // the rest.
                    logger.Warn(ex, "Штамп: значение не записано объекту " + uid);
                    result.FailedUniqueIds.Add(uid);
                }
            }
            operation.Apply();
            return result;
        }

        /// <summary>
        /// Назначает свойство категориям (типам) выделенных объектов, у которых его нет; встроенное
        /// свойство "Набор" сначала регистрируется в проекте
        /// </summary>
        public bool TryAssignStampPropertyToSelectionCategories(string propertyId, out string message)
        {
            var project = GetProject();
            if (project == null || string.IsNullOrWhiteSpace(propertyId))
            {
                message = "Нет проекта или свойства";
                return false;
            }
            var pm = project.PropertyManager;
            if (!IsPropertyRegistered(pm, propertyId))
            {
                // Only the built-in property can be created on the fly.
                // TryEnsureBuiltInWorksetProperty can replace propertyId with an existing property
                // of the same name, and the rest of the method uses that id.
                if (!IsBuiltInWorksetPropertyId(propertyId) || !TryEnsureBuiltInWorksetProperty(ref propertyId))
                {
                    message = "Свойство не найдено в проекте";
                    return false;
                }
            }
            var objects = project.Model.GetObjects();
            // Collects the type ids of the selection, each once, keeping only types that do not
            // carry the property yet.
            var types = GetSelectedObjects().Select(id => objects.GetById(id)).Where(o => o != null)
                .Select(o => o.ObjectType.ToString()).Distinct()
                .Where(t => !pm.IsPropertyAssignedToTypeS(propertyId, t)).ToList();
            // Having nothing to assign is reported as false with its own message.
            if (types.Count == 0)
            {
                message = "Свойство уже назначено категориям выделения";
                return false;
            }
            // All type assignments share one operation.
            var operation = project.CreateOperation();
            operation.Start();
            foreach (var t in types) pm.AssignPropertyToTypeS(propertyId, t);
            operation.Apply();
            // The count is of newly assigned types only.
            message = $"Свойство назначено категориям: {types.Count}";
            return true;
        }

        #endregion
    }
}
