/*
 * Finds model properties whose value was typed in by hand over a formula, and can reset the ones
 * where that makes no difference. BuildFormulaMap pairs each property with each entity type it is
 * assigned to, keeping only pairs with a formula expression. Its rows feed either
 * CollectHits/CollectMatches, which compare ready-made snapshot values, or Scan, which probes the
 * live model. Scan resets each property inside an operation, compares display strings before and
 * after, then rolls the operation back. Pairs that differ become hits; equal pairs are reset for
 * real afterwards through ApplyReset, in an operation of their own.
 */
using System.Globalization;
using Velveren.Import.Renga;
using Renga;
using NLog;

namespace RenteVo.Modules.Checks
{
    /// <summary>
    /// Enumerates object properties (type-level &amp; instance properties included),
    /// keeps only those whose expression resolves as an override
    /// (valueBefore != valueAfter and expression is an actual formula such as "[Property]").
    /// </summary>
    internal static class PropertyOverrideScanner
    {
        /// <summary>
        /// Debug records failures that are swallowed per item, Warn records setup steps that end a
        /// method early, and Error records a rollback or reset operation that failed.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// «Истинный» флаг или пустое выражение — обычное состояние. Всё остальное — формула.
        /// </summary>
        public static bool IsFormulaExpression(string expression)
        {
            // Null, empty and whitespace-only expressions all count as having no formula.
            if (string.IsNullOrWhiteSpace(expression))
                return false;

            // Example: " TRUE " trims to "TRUE", which matches ignoring case, so it returns false,
            // while "[Width]*2" returns true.
            return !string.Equals(expression.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: expression "[Length]", value before "1200" and after reset "1000" gives true,
        /// because the stored value differs from what the formula would yield.
        /// </summary>
        public static bool IsOverride(string expression, string valueBefore, string valueAfter)
        {
            return IsFormulaExpression(expression) && !ValuesEqual(valueBefore, valueAfter);
        }

        /// <summary>
        /// For a formula expression exactly one of IsOverride and IsMatching is true; for a
        /// non-formula expression both are false.
        /// </summary>
        public static bool IsMatching(string expression, string valueBefore, string valueAfter)
        {
            return IsFormulaExpression(expression) && ValuesEqual(valueBefore, valueAfter);
        }

        internal static bool ValuesEqual(string a, string b)
        {
            // Null is treated as empty, so null and "" are equal. The comparison is ordinal and
            // case-sensitive, so "1,5" and "1.5" differ.
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Works on snapshots: DisplayValue plays the value before the reset and ValueAfterReset
        /// the value after it, so no model operation is needed.
        /// </summary>
        public static List<PropertyOverrideHit> CollectHits(
            IEnumerable<FormulaPropertyAssignment> formulas,
            IEnumerable<ScanObjectSnapshot> objects,
            Guid? objectTypeFilter,
            Guid? propertyFilter)
        {
            var hits = new List<PropertyOverrideHit>();
            // Null inputs yield an empty list rather than an exception.
            if (formulas == null || objects == null)
                return hits;

            // Non-formula rows and rows outside the filters are dropped, then rows are grouped by
            // object type. Each object then only looks up the assignments for its own type.
            var byType = formulas
                .Where(f => f != null && IsFormulaExpression(f.Expression))
                .Where(f => !objectTypeFilter.HasValue || f.ObjectTypeId == objectTypeFilter.Value)
                .Where(f => !propertyFilter.HasValue || f.PropertyId == propertyFilter.Value)
                .GroupBy(f => f.ObjectTypeId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // When no assignment survives the filters, the objects are not walked at all.
            if (byType.Count == 0)
                return hits;

            foreach (var obj in objects)
            {
                if (obj == null)
                    continue;

                if (objectTypeFilter.HasValue && obj.ObjectTypeId != objectTypeFilter.Value)
                    continue;

                // Objects whose type has no formula assignment are skipped.
                if (!byType.TryGetValue(obj.ObjectTypeId, out var assignments))
                    continue;

                var map = obj.Properties;
                if (map == null)
                    continue;

                foreach (var formula in assignments)
                {
                    // A property that is absent from the snapshot's map cannot be compared and is
                    // skipped.
                    if (!map.TryGetValue(formula.PropertyId, out var prop))
                        continue;

                    if (!IsOverride(formula.Expression, prop.DisplayValue, prop.ValueAfterReset))
                        continue;

                    // The type name comes from the snapshot, then from the formula row, then falls
                    // back to empty. The property name falls back to the id as text.
                    hits.Add(new PropertyOverrideHit
                    {
                        ObjectId = obj.ObjectId,
                        ObjectTypeId = obj.ObjectTypeId,
                        ObjectTypeName = obj.ObjectTypeName ?? formula.ObjectTypeName ?? string.Empty,
                        PropertyId = formula.PropertyId,
                        PropertyName = formula.PropertyName ?? prop.PropertyId.ToString(),
                        Value = prop.DisplayValue ?? string.Empty
                    });
                }
            }

            return hits;
        }

        /// <summary>
        /// Uses the same selection as CollectHits but keeps the pairs whose values agree. It
        /// returns bare object and property ids, the shape ApplyReset takes.
        /// </summary>
        public static List<PropertyResetItem> CollectMatches(
            IEnumerable<FormulaPropertyAssignment> formulas,
            IEnumerable<ScanObjectSnapshot> objects,
            Guid? objectTypeFilter,
            Guid? propertyFilter)
        {
            var items = new List<PropertyResetItem>();
            if (formulas == null || objects == null)
                return items;

            var byType = formulas
                .Where(f => f != null && IsFormulaExpression(f.Expression))
                .Where(f => !objectTypeFilter.HasValue || f.ObjectTypeId == objectTypeFilter.Value)
                .Where(f => !propertyFilter.HasValue || f.PropertyId == propertyFilter.Value)
                .GroupBy(f => f.ObjectTypeId)
                .ToDictionary(g => g.Key, g => g.ToList());

            if (byType.Count == 0)
                return items;

            foreach (var obj in objects)
            {
                if (obj == null)
                    continue;

                if (objectTypeFilter.HasValue && obj.ObjectTypeId != objectTypeFilter.Value)
                    continue;

                if (!byType.TryGetValue(obj.ObjectTypeId, out var assignments))
                    continue;

                var map = obj.Properties;
                if (map == null)
                    continue;

                foreach (var formula in assignments)
                {
                    if (!map.TryGetValue(formula.PropertyId, out var prop))
                        continue;

                    // The stored value already equals what the formula gives, so a reset would
                    // change nothing visible.
                    if (IsMatching(formula.Expression, prop.DisplayValue, prop.ValueAfterReset))
                    {
                        items.Add(new PropertyResetItem
                        {
                            ObjectId = obj.ObjectId,
                            PropertyId = formula.PropertyId
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Entity types as returned by <see cref="Helper.EnumerateEntityTypeMembers"/>: clean Russian labels.
        /// </summary>
        public static IReadOnlyList<(Guid TypeId, string DisplayName)> EnumerateEntityTypes()
        {
            // Any failure logs at debug level and returns an empty list; BuildFormulaMap then
            // finds no types and produces no rows.
            try
            {
                // Item1 is the type id; Item2 is the member name, which is turned into a display
                // label.
                return Helper.EnumerateEntityTypeMembers()
                    .Select(t => (t.Item1, ResolveEntityTypeLabel(t.Item2)))
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "EnumerateEntityTypes failed");
                return Array.Empty<(Guid, string)>();
            }
        }

        /// <summary>
        /// Renga error messages are plain Russian — avoid raw enum names like Crane/Ductwork.
        /// </summary>
        internal static string ResolveEntityTypeLabel(string entityTypeMemberName)
        {
            // Null or blank names are returned unchanged.
            if (string.IsNullOrWhiteSpace(entityTypeMemberName))
                return entityTypeMemberName;

            // A result identical to the input is taken to mean there is no Russian label, and
            // Helper.GetDisplayName is used instead.
            var label = RengaEntityTypeLabels.ToRussian(entityTypeMemberName);
            if (!string.Equals(label, entityTypeMemberName, StringComparison.Ordinal))
                return label;

            return Helper.GetDisplayName(entityTypeMemberName);
        }

        /// <summary>
        /// Builds the cross product of properties and entity types. A row is added only where the
        /// property is assigned to the type and its expression for that type is a formula.
        /// </summary>
        public static List<FormulaPropertyAssignment> BuildFormulaMap(IPropertyManager propertyManager)
        {
            var rows = new List<FormulaPropertyAssignment>();
            if (propertyManager == null)
                return rows;

            // Types are enumerated once and reused for every property.
            var entityTypes = EnumerateEntityTypes();
            int propCount;
            try
            {
                // If the count cannot be read, the result is an empty list.
                propCount = propertyManager.PropertyCount;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "BuildFormulaMap: PropertyCount failed");
                return rows;
            }

            // Properties are walked by index; a failure at one index skips only that index.
            for (var p = 0; p < propCount; p++)
            {
                Guid propertyId;
                try
                {
                    propertyId = propertyManager.GetPropertyId(p);
                }
                catch
                {
                    continue;
                }

                // An empty id cannot identify a property and is skipped.
                if (propertyId == Guid.Empty)
                    continue;

                string propertyName;
                try
                {
                    propertyName = propertyManager.GetPropertyName(propertyId);
                }
                catch
                {
                    // If the name lookup throws, the id text is used as the name.
                    propertyName = propertyId.ToString();
                }

                foreach (var (typeId, typeName) in entityTypes)
                {
                    try
                    {
                        // An exception from the assignment check is treated as not assigned.
                        if (!propertyManager.IsPropertyAssignedToType(propertyId, typeId))
                            continue;
                    }
                    catch
                    {
                        continue;
                    }

                    if (!TryGetExpression(propertyManager, propertyId, typeId, out var expression))
                        continue;

                    // Assignments whose expression is "true" or blank are ordinary values, not
                    // formulas, and produce no row.
                    if (!IsFormulaExpression(expression))
                        continue;

                    // GetPropertyName may return null without throwing, hence the second fallback
                    // to the id text.
                    rows.Add(new FormulaPropertyAssignment
                    {
                        PropertyId = propertyId,
                        PropertyName = propertyName ?? propertyId.ToString(),
                        ObjectTypeId = typeId,
                        ObjectTypeName = typeName,
                        Expression = expression
                    });
                }
            }

            return rows;
        }

        /// <summary>
        /// Reference-style probe: for each formula assignment call ResetValue inside an operation,
        /// compare GetDisplayString before / after, then Rollback to avoid persistent changes.
        /// </summary>
        /// <param name="resetMatching">Сразу сбросить свойства, значение которых совпадает со значением после сброса.</param>
        public static PropertyOverrideScanResult Scan(
            IProject project,
            IEnumerable<int> objectIds,
            IReadOnlyList<FormulaPropertyAssignment> formulas,
            Guid? objectTypeFilter,
            Guid? propertyFilter,
            bool resetMatching = true)
        {
            var result = new PropertyOverrideScanResult();
            // With no model, no ids or no formulas there is nothing to probe, and an empty result
            // is returned.
            if (project?.Model == null || objectIds == null || formulas == null || formulas.Count == 0)
                return result;

            // Uses the same filtering and grouping as CollectHits, with each list exposed as
            // read-only.
            var byType = formulas
                .Where(f => f != null && IsFormulaExpression(f.Expression))
                .Where(f => !objectTypeFilter.HasValue || f.ObjectTypeId == objectTypeFilter.Value)
                .Where(f => !propertyFilter.HasValue || f.PropertyId == propertyFilter.Value)
                .GroupBy(f => f.ObjectTypeId)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<FormulaPropertyAssignment>)g.ToList());

            if (byType.Count == 0)
                return result;

            IModelObjectCollection modelObjects;
            try
            {
                // The collection is fetched once; objects are then looked up by id inside the
                // loop.
                modelObjects = project.Model.GetObjects();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Scan: GetObjects failed");
                return result;
            }

            if (modelObjects == null)
                return result;

            // An operation must be created and started before any ResetValue so that the probe can
            // be undone. Failure at any of these steps returns before the model is touched.
            IOperation operation;
            try
            {
                operation = project.CreateOperation();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Scan: CreateOperation failed");
                return result;
            }

            if (operation == null)
            {
                Logger.Warn("Scan: CreateOperation returned null");
                return result;
            }

            try
            {
                operation.Start();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Scan: operation.Start failed");
                return result;
            }

            // Matches are only collected here. They are applied after the rollback, which would
            // otherwise undo them.
            var toReset = new List<PropertyResetItem>();

            try
            {
                // The caller's ids drive the walk; ids that are missing or throw on lookup are
                // skipped.
                foreach (var objectId in objectIds)
                {
                    IModelObject modelObject;
                    try
                    {
                        modelObject = modelObjects.GetById(objectId);
                    }
                    catch
                    {
                        continue;
                    }

                    if (modelObject == null)
                        continue;

                    Guid typeId;
                    try
                    {
                        // The type is read from the live object, not taken from the formula rows.
                        typeId = modelObject.ObjectType;
                    }
                    catch
                    {
                        continue;
                    }

                    if (objectTypeFilter.HasValue && typeId != objectTypeFilter.Value)
                        continue;

                    if (!byType.TryGetValue(typeId, out var assignments))
                        continue;

                    IPropertyContainer container;
                    try
                    {
                        container = modelObject.GetProperties();
                    }
                    catch
                    {
                        continue;
                    }

                    if (container == null)
                        continue;

                    // Resolved once per object. Every assignment in the group shares its type, so
                    // the first row's type name serves as the fallback.
                    var typeName = ResolveObjectTypeName(modelObject, assignments[0].ObjectTypeName);

                    foreach (var formula in assignments)
                    {
                        IProperty prop;
                        try
                        {
                            // Checking Contains first avoids Get on a property the object lacks;
                            // any exception also skips the property.
                            if (!container.Contains(formula.PropertyId))
                                continue;

                            prop = container.Get(formula.PropertyId);
                        }
                        catch
                        {
                            continue;
                        }

                        if (prop == null)
                            continue;

                        // FormatDisplayValue returns null when formatting throws and an empty
                        // string when the raw value is null.
                        var before = FormatDisplayValue(prop);
                        try
                        {
                            // The reset happens inside the started operation. If it fails, the
                            // property is skipped and yields neither a hit nor a reset item.
                            prop.ResetValue();
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug(ex, "Scan: ResetValue failed object {Id} property {Property}",
                                objectId, formula.PropertyId);
                            continue;
                        }

                        var after = FormatDisplayValue(prop);
                        // If only one side is null, ValuesEqual treats it as empty: before null
                        // and after "" counts as a match.
                        if (before == null && after == null)
                            continue;

                        // The hit records the value before the reset, which is what the user sees.
                        // The continue keeps a hit from also being queued for reset.
                        if (IsOverride(formula.Expression, before, after))
                        {
                            result.Hits.Add(new PropertyOverrideHit
                            {
                                ObjectId = objectId,
                                ObjectTypeId = typeId,
                                ObjectTypeName = typeName,
                                PropertyId = formula.PropertyId,
                                PropertyName = formula.PropertyName,
                                Value = before ?? string.Empty
                            });
                            continue;
                        }

                        // Equal before and after means the reset is invisible, so the pair is
                        // queued to be reset for real.
                        if (IsMatching(formula.Expression, before, after))
                        {
                            toReset.Add(new PropertyResetItem
                            {
                                ObjectId = objectId,
                                PropertyId = formula.PropertyId
                            });
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the loop throws, so the probe resets never persist through this
                // operation. The original exception still propagates after the rollback.
                try
                {
                    operation.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    // Logged as an error because a failed rollback may leave probe resets in the
                    // model.
                    Logger.Error(rollbackEx,
                        "Scan: Rollback failed after ResetValue probe — model may still have temporary resets");
                }
            }

            var autoReset = 0;
            // With resetMatching false, the collected matches are discarded and AutoResetCount
            // stays 0.
            if (resetMatching && toReset.Count > 0)
            {
                // ApplyReset opens its own operation; only the success count is kept, and failures
                // are just logged.
                var (ok, fail) = ApplyReset(project, toReset);
                autoReset = ok;
                if (fail > 0)
                    Logger.Warn("Checks auto-reset: success={Success} fail={Fail}", ok, fail);
            }

            Logger.Info("Checks scan: hits={Hits} autoReset={AutoReset}",
                result.Hits.Count, autoReset);

            // A fresh result carries the probe's hits together with the number of real resets.
            return new PropertyOverrideScanResult
            {
                Hits = result.Hits,
                AutoResetCount = autoReset
            };
        }

        /// <summary>
        /// Resets every item within one operation, which is applied only if at least one reset
        /// succeeded. Returns how many succeeded and how many failed.
        /// </summary>
        public static (int Success, int Fail) ApplyReset(IProject project, IReadOnlyList<PropertyResetItem> items)
        {
            // Nothing to reset returns (0, 0) without creating an operation.
            if (project?.Model == null || items == null || items.Count == 0)
                return (0, 0);

            IModelObjectCollection modelObjects;
            try
            {
                modelObjects = project.Model.GetObjects();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ApplyReset: GetObjects failed");
                return (0, 0);
            }

            if (modelObjects == null)
                return (0, 0);

            IOperation operation;
            try
            {
                operation = project.CreateOperation();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ApplyReset: CreateOperation failed");
                return (0, 0);
            }

            if (operation == null)
            {
                Logger.Warn("ApplyReset: CreateOperation returned null");
                return (0, 0);
            }

            try
            {
                operation.Start();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ApplyReset: operation.Start failed");
                return (0, 0);
            }

            var success = 0;
            var fail = 0;
            Logger.Info("Checks reset started: {Count} items", items.Count);
            try
            {
                foreach (var item in items)
                {
                    try
                    {
                        // A missing object, container or property ends in null through the ?.
                        // chain. It is counted as a failure instead of throwing.
                        var obj = modelObjects.GetById(item.ObjectId);
                        var container = obj?.GetProperties();
                        var prop = container?.Get(item.PropertyId);
                        if (prop == null)
                        {
                            fail++;
                            continue;
                        }

                        prop.ResetValue();
                        success++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "ResetValue failed for object {Id} property {Property}",
                            item.ObjectId, item.PropertyId);
                        fail++;
                    }
                }

                // Example: 5 items with 2 missing give success 3 and fail 2, and the operation is
                // applied. If all 5 fail, it is rolled back.
                if (success > 0)
                    operation.Apply();
                else
                    operation.Rollback();
            }
            catch (Exception ex)
            {
                // Reached when Apply or Rollback throws. After a rollback attempt the method
                // reports (0, 0), even if some individual resets had succeeded.
                try
                {
                    operation.Rollback();
                }
                catch (Exception rollbackEx)
                {
                    Logger.Warn(rollbackEx, "Rollback failed in ApplyReset");
                }

                Logger.Error(ex, "ApplyReset operation failed");
                return (0, 0);
            }

            Logger.Info("Checks reset done: success={Success} fail={Fail}", success, fail);
            return (success, fail);
        }

        /// <summary>
        /// Tries the Guid overload first. If it throws, it retries the string overload with both
        /// ids as text. A null expression from either call yields false.
        /// </summary>
        private static bool TryGetExpression(
            IPropertyManager propertyManager,
            Guid propertyId,
            Guid objectTypeId,
            out string expression)
        {
            expression = null;
            try
            {
                expression = propertyManager.GetExpression(propertyId, objectTypeId);
            }
            catch
            {
                try
                {
                    expression = propertyManager.GetExpressionS(propertyId.ToString(), objectTypeId.ToString());
                }
                catch
                {
                    return false;
                }
            }

            // An empty string returns true here, but the IsFormulaExpression check in
            // BuildFormulaMap then rejects it.
            return expression != null;
        }

        /// <summary>
        /// Asks for the Russian type name. A blank result, the sentinel string compared below, or
        /// an exception all fall back to the caller's name, or to empty.
        /// </summary>
        private static string ResolveObjectTypeName(IModelObject modelObject, string fallback)
        {
            try
            {
                var name = Helper.GetTypeOfModelObject(modelObject, "ru");
                if (!string.IsNullOrWhiteSpace(name) && name != "unknow at all")
                    return name;
            }
            catch
            {
            }

            return fallback ?? string.Empty;
        }

        /// <summary>
        /// Turns the typed raw value into text, so the values before and after the reset compare as
        /// strings. Boolean and logical values become "да"/"нет".
        /// </summary>
        private static string FormatDisplayValue(IProperty property)
        {
            try
            {
                var raw = Helper.GetValueByPropertyType(property);
                // A null raw value becomes an empty string, which is distinct from the null that
                // signals a failure.
                if (raw == null)
                    return string.Empty;

                switch (property.Type)
                {
                    case PropertyType.PropertyType_Boolean:
                        // A non-bool raw value for a Boolean property is formatted with the
                        // current culture.
                        return raw is bool b
                            ? (b ? "да" : "нет")
                            : Convert.ToString(raw, CultureInfo.CurrentCulture);
                    case PropertyType.PropertyType_Logical:
                        // Substring match ignoring case: any text containing "True" gives "да",
                        // and "True" wins if the text holds both words. Other text is returned as
                        // is.
                        var text = raw.ToString() ?? string.Empty;
                        if (text.IndexOf("True", StringComparison.OrdinalIgnoreCase) >= 0)
                            return "да";
                        if (text.IndexOf("False", StringComparison.OrdinalIgnoreCase) >= 0)
                            return "нет";
                        return text;
                    default:
                        // The current culture sets separators such as the decimal mark. Before and
                        // after are formatted the same way within one run, so they stay
                        // comparable.
                        return Convert.ToString(raw, CultureInfo.CurrentCulture) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "FormatDisplayValue failed");
                // A formatting failure yields null, and Scan skips a property whose value could
                // be read neither before nor after the reset.
                return null;
            }
        }
    }
}
