/*
 * Applies an RST package to a Renga project and reads a style back from the current selection.
 * ApplyRstStyleAsync finds or creates a category named after the package id and a hash prefix,
 * loading it from the RST bytes written to a temporary file. It then finds or creates the named
 * style inside that category and fills in its parameters and properties, all within one project
 * operation that is rolled back if anything throws. CaptureRstStyleFromSelection works in the
 * other direction: it takes the style id from the first selected object that has the style
 * parameter, loads that style and its category, and copies the requested parameter values as text.
 * Both methods reach Renga collections by property name through Collection, walk entities with
 * Entities, and look parameters up by name with ParametersByName. Problems come back as Message
 * and Warnings on the result objects rather than as exceptions.
 */
using System.Globalization;
using System.Reflection;
using Renga;

namespace Velveren.Import.Renga
{
    /// <summary>Параметры RST-пакета, значения которых снимаются со стиля выделенного объекта</summary>
    public sealed class RstStyleCaptureArgs
    {
        public Guid EntityTypeId { get; set; }
        public string RstHash { get; set; }
        public string RstVersion { get; set; }
        public List<RstStyleCaptureParameter> Parameters { get; set; } = new List<RstStyleCaptureParameter>();
    }

    public sealed class RstStyleCaptureParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Capture matches a parameter value against either Key or Text and stores the Key.
        /// </summary>
        public List<RstStyleCaptureEnumItem> EnumItems { get; set; } = new List<RstStyleCaptureEnumItem>();
    }

    public sealed class RstStyleCaptureEnumItem
    {
        public string Key { get; set; }
        public string Text { get; set; }
    }

    /// <summary>Стиль выделенного объекта: имя, категория и значения параметров</summary>
    public sealed class RstCapturedStyle
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string StyleName { get; set; }
        /// <summary>
        /// Stays 0 when the style has no category id value.
        /// </summary>
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string RengaEntityTypeDisplayName { get; set; }
        public string CategoryCollectionName { get; set; }
        public string CategoryResolveMethod { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Члены App склада (015): применение RST-стиля и снятие стиля с выделенного объекта
    /// </summary>
    public partial class App
    {
        public sealed class RstApplyResult
        {
            public bool Success { get; set; }
            public int StyleId { get; set; }
            public string StyleName { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// True when a new category was created while a category of the same package, built
            /// from another hash, already existed.
            /// </summary>
            public bool IsCategoryUpdate { get; set; }
            public bool IsCategoryFork { get; set; }
            public List<string> Warnings { get; set; } = new List<string>();
        }

        /// <summary>
        /// Категория из RST-файла пакета (одна на пакет и хэш: та же используется повторно, новый
        /// хэш дает новую категорию - IsCategoryUpdate) и стиль styleName этой категории (есть -
        /// обновляется) со значениями параметров и свойств; все в одной операции
        /// </summary>
        public Task<RstApplyResult> ApplyRstStyleAsync(Guid entityTypeId, string styleName, string rstHash, string rstVersion, byte[] rstBytes,
            List<(string name, string type, string value)> parameterValues,
            List<(Guid propertyGuid, string propertyName, string propertyType)> propertyDefinitions,
            string categoryCollection, string styleCollection,
            List<(Guid propertyGuid, string propertyName, string propertyType, string rawValue)> propertyValues,
            int packageId, IReadOnlyDictionary<string, int> portStandardValues)
        {
            var result = new RstApplyResult { StyleName = styleName };
            var project = GetProject();
            // Either collection is null when there is no project or the project has no public
            // property with that name.
            var categories = Collection(project, categoryCollection);
            var styles = Collection(project, styleCollection);
            if (project == null || categories == null || styles == null)
            {
                result.Message = project == null ? "Нет открытого проекта" : $"Renga не знает справочник {(categories == null ? categoryCollection : styleCollection)}";
                return Task.FromResult(result);
            }
            // Only the first 12 characters of the hash are kept: package 7 with hash
            // "a1b2c3d4e5f6a7b8" gives "RST 7 a1b2c3d4e5f6". Trim drops the trailing space when
            // there is no hash.
            var hash = string.IsNullOrEmpty(rstHash) ? "" : rstHash.Substring(0, Math.Min(12, rstHash.Length));
            var categoryName = $"RST {packageId} {hash}".Trim();
            // Every change below is applied together, or discarded together by Rollback in the
            // catch block. The Task is already completed when it is returned.
            var operation = project.CreateOperation();
            operation.Start();
            try
            {
                // An exact name match means the same package and hash prefix, so that category is
                // reused and no file is written.
                var category = Entities(categories).FirstOrDefault(e => e.Name == categoryName);
                if (category == null)
                {
                    // The trailing space in the prefix keeps package 1 from matching a category
                    // such as "RST 12 …".
                    result.IsCategoryUpdate = Entities(categories).Any(e => e.Name.StartsWith($"RST {packageId} ", StringComparison.Ordinal));
                    // Each call writes to its own Guid-named subfolder, so the file can carry the
                    // category name without clashing with earlier files.
                    var file = Path.Combine(Path.GetTempPath(), "Ziqqurat", "rst", Guid.NewGuid().ToString("N"), categoryName + ".rst");
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, rstBytes);
                    var categoryArgs = categories.CreateNewEntityArgs();
                    categoryArgs.FilePath = file;
                    // A null from Create becomes an exception, so the catch block rolls back the
                    // operation.
                    category = categories.Create(categoryArgs) ?? throw new InvalidOperationException("Renga не создала категорию");
                }
                // A style must match both the name and the category id, so a same-named style from
                // an older hash's category is not reused and a new one is created.
                var style = Entities(styles).FirstOrDefault(e => e.Name == styleName
                    && (e as IParameterContainer)?.Get(StyleParameters.CategoryId)?.GetIntValue() == category.Id);
                if (style == null)
                {
                    var styleArgs = styles.CreateNewEntityArgs();
                    styleArgs.CategoryId = category.Id;
                    style = styles.Create(styleArgs) ?? throw new InvalidOperationException("Renga не создала стиль");
                }
                var container = (IParameterContainer)style;
                container.Get(new Guid("7b57355d-ed38-4ad3-91db-ab538a9c1d98"))?.SetStringValue(styleName);
                var byName = ParametersByName(container);
                // The full name is tried first, then the part after the last dot. A name without a
                // dot is tried twice as a whole, because LastIndexOf returns -1 and Substring(0)
                // gives the whole name. A missing or unparsable value becomes a warning and does
                // not stop the operation.
                foreach (var (name, _, value) in parameterValues)
                {
                    // Имя в пакете может быть с группой: "Группа.Имя"
                    if (!byName.TryGetValue(name, out var parameter) && !byName.TryGetValue(name.Substring(name.LastIndexOf('.') + 1), out parameter))
                        result.Warnings.Add($"Параметр «{name}» не найден в категории");
                    else if (!TrySetParameter(parameter, value))
                        result.Warnings.Add($"Параметр «{name}»: значение «{value}» не подходит");
                }
                var propertyManager = project.PropertyManager;
                // Registered property ids are collected as strings so they can be compared
                // case-insensitively with guid.ToString().
                var registered = Enumerable.Range(0, propertyManager.PropertyCount).Select(propertyManager.GetPropertyIdS).ToList();
                // A definition is registered only when its id is new and its type parses as
                // "PropertyType_" plus the type, ignoring case. For example, "double" gives
                // PropertyType_Double, while unknown types are skipped.
                foreach (var (guid, name, type) in propertyDefinitions)
                    if (!registered.Contains(guid.ToString(), StringComparer.OrdinalIgnoreCase)
                        && Enum.TryParse<PropertyType>("PropertyType_" + type, true, out var propertyType))
                        propertyManager.RegisterPropertyS(guid.ToString(), name, propertyType);
                // Values are set as raw strings. A property that the style does not carry produces
                // a warning instead of an error.
                foreach (var (guid, name, _, raw) in propertyValues)
                {
                    var property = ((IPropertyContainer)style).GetS(guid.ToString());
                    if (property == null) result.Warnings.Add($"Свойство «{name}» не назначено стилю");
                    else property.SetStringValue(raw);
                }
                operation.Apply();
                result.Success = true;
                result.StyleId = style.Id;
                result.Message = $"Стиль «{styleName}» применен";
            }
            catch (Exception ex)
            {
                // The rollback also discards a category or style created earlier in this call.
                operation.Rollback();
                result.Message = "Renga: " + ex.Message;
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// Стиль первого выделенного объекта вида modelObjectType: имя, категория и значения
        /// запрошенных параметров (перечисления - ключом пункта)
        /// </summary>
        public RstCapturedStyle CaptureRstStyleFromSelection(Guid entityTypeId, string categoryCollectionName, string styleCollectionName,
            string modelObjectType, string displayName, string rstHash, string rstVersion, List<RstStyleCaptureParameter> parameters, byte[] rstBytes)
        {
            var captured = new RstCapturedStyle
            {
                RengaEntityTypeDisplayName = displayName, CategoryCollectionName = categoryCollectionName, CategoryResolveMethod = "styleParameter",
            };
            // The style parameter Guid comes from Helper.GetGuidByType. Failing that, it falls
            // back to the equipment or mechanical equipment constants, and otherwise it is null.
            var styleParameterId = Helper.GetGuidByType(modelObjectType)
                ?? (modelObjectType == "equipment" ? global::Renga.Parameters.EquipmentStyleId
                    : modelObjectType == "mechanical equipment" ? global::Renga.Parameters.MechanicalEquipmentStyleId : (Guid?)null);
            var project = GetProject();
            var objects = project?.Model.GetObjects();
            // Selected objects are checked in order, and the first one that has the style
            // parameter supplies the style id. With no project, objects is null, every lookup
            // yields null, and the method returns the "select an object" message.
            var styleId = GetSelectedObjects().Select(id => objects?.GetById(id)?.GetParameters().Get(styleParameterId ?? Guid.Empty))
                .FirstOrDefault(p => p != null)?.GetIntValue();
            if (styleId == null)
            {
                captured.Message = $"Выделите объект вида «{displayName}»";
                return captured;
            }
            var style = Collection(project, styleCollectionName)?.GetById(styleId.Value);
            if (style == null)
            {
                captured.Message = $"Стиль {styleId} не найден";
                return captured;
            }
            var container = (IParameterContainer)style;
            captured.StyleName = style.Name;
            captured.CategoryId = container.Get(StyleParameters.CategoryId)?.GetIntValue() ?? 0;
            var category = Collection(project, categoryCollectionName)?.GetById(captured.CategoryId);
            captured.CategoryName = category?.Name;
            // The check uses the same 12-character hash prefix that ApplyRstStyleAsync puts into
            // category names. A mismatch only adds a warning, and the capture still succeeds.
            if (category == null) captured.Warnings.Add("Категория стиля не найдена");
            else if (!string.IsNullOrEmpty(rstHash) && !category.Name.Contains(rstHash.Substring(0, Math.Min(12, rstHash.Length))))
                captured.Warnings.Add("Категория стиля собрана из другой версии RST");
            var byName = ParametersByName(container);
            // A null parameter list captures nothing but still reports success.
            foreach (var requested in parameters ?? new List<RstStyleCaptureParameter>())
            {
                // A parameter that is missing or has no value is reported and skipped, so Values
                // may hold fewer entries than were requested.
                if (!byName.TryGetValue(requested.Name ?? "", out var parameter) || !parameter.HasValue())
                {
                    captured.Warnings.Add($"Параметр «{requested.Name}» не задан в стиле");
                    continue;
                }
                // Doubles are formatted in invariant culture, so 0.5 becomes "0.5" whatever the
                // system locale. Other types are read through GetStringValue.
                var value = parameter.ValueType == ParameterValueType.ParameterValueType_Double
                    ? parameter.GetDoubleValue().ToString(CultureInfo.InvariantCulture) : parameter.GetStringValue();
                // Given an item with Key "a" and Text "Alpha", a stored "Alpha" or "a" is saved as
                // "a". A value that matches no item is kept as it is.
                captured.Values[requested.Name] = requested.EnumItems?.FirstOrDefault(i => i.Text == value || i.Key == value)?.Key ?? value;
            }
            captured.Success = true;
            captured.Message = $"Стиль «{captured.StyleName}» прочитан";
            return captured;
        }

        /// <summary>
        /// Looks up a public instance property of the project by the given name through reflection.
        /// The result is null if the property is missing or its value is not an IEntityCollection.
        /// </summary>
        private static IEntityCollection Collection(IProject project, string name) =>
            project == null || string.IsNullOrEmpty(name) ? null
                : project.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(project) as IEntityCollection;

        /// <summary>
        /// Ids are converted with Convert.ToInt32, and ids that resolve to no entity are dropped.
        /// The sequence is lazy, so each enumeration queries the collection again.
        /// </summary>
        private static IEnumerable<IEntity> Entities(IEntityCollection collection) =>
            collection.GetIds().Cast<object>().Select(id => collection.GetById(Convert.ToInt32(id))).Where(e => e != null);

        /// <summary>
        /// The keys are parameter definition names, compared case-insensitively. Parameters without
        /// a definition name are skipped, and when two share a name the later one wins.
        /// </summary>
        private static Dictionary<string, IParameter> ParametersByName(IParameterContainer container)
        {
            var ids = container.GetIds();
            var result = new Dictionary<string, IParameter>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < ids.Count; i++)
                if (container.Get(ids.Get(i)) is IParameter p && p.Definition?.Name is string name) result[name] = p;
            return result;
        }

        /// <summary>
        /// Parses the text according to the parameter's value type. It returns false without
        /// setting anything when parsing fails, and the caller turns that into a warning.
        /// </summary>
        private static bool TrySetParameter(IParameter parameter, string value)
        {
            switch (parameter.ValueType)
            {
                case ParameterValueType.ParameterValueType_Int:
                    // NumberStyles.Any with the invariant culture accepts thousands separators, so
                    // "1,000" sets 1000.
                    if (!int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var i)) return false;
                    parameter.SetIntValue(i);
                    return true;
                case ParameterValueType.ParameterValueType_Bool:
                    // "1" and "0" are mapped to "true" and "false". bool.TryParse also accepts
                    // "True" or "false" in any letter case.
                    if (value == "1" || value == "0") value = value == "1" ? "true" : "false";
                    if (!bool.TryParse(value, out var b)) return false;
                    parameter.SetBoolValue(b);
                    return true;
                case ParameterValueType.ParameterValueType_Double:
                    // A decimal comma is changed to a point first, so "2,5" sets 2.5. A null value
                    // fails to parse and returns false.
                    if (!double.TryParse(value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return false;
                    parameter.SetDoubleValue(d);
                    return true;
                default:
                    // All other value types take the text unchanged and always report success.
                    parameter.SetStringValue(value);
                    return true;
            }
        }
    }
}
