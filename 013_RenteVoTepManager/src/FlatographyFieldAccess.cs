/*
 * Resolves field ids that name either a Renga property (a bare GUID) or a parameter ("param:"
 * followed by a GUID) on a model object, then reads, writes or exports that field's value. Each
 * public entry point first parses the id with SimpleFlatographyFieldRef.TryParse and then branches
 * on Kind, either to helpers that work on the property container or to helpers that go through
 * TryGetParameter; both kinds of helper switch on the stored value type. Most failures end in a
 * neutral result (empty string, 0, null or false): a null object, an id that won't parse, an
 * absent field, an unsupported type, or an exception caught around a Renga call. Text and
 * integer-or-text writes to a property fall back to a parameter with the same GUID. Export reads
 * trim and deduplicate the ids first, and show the level-id parameter as a level name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Velveren.Import.Renga;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Parsed form of a field id, holding the kind, the GUID and the string to store. When TryParse
    /// fails it leaves the default instance, whose StorageId is null.
    /// </summary>
    internal readonly struct SimpleFlatographyFieldRef
    {
        /// <summary>
        /// The prefix is matched case-insensitively, so "PARAM:" or "Param:" also marks a parameter
        /// field.
        /// </summary>
        public const string ParameterPrefix = "param:";

        /// <summary>
        /// Parameter when the prefix is present, Property when the id is a bare GUID.
        /// </summary>
        public SimpleFlatographyFieldKind Kind { get; }
        public Guid Guid { get; }

        /// <summary>Идентификатор для хранения: GUID или <c>param:{GUID}</c>.</summary>
        public string StorageId { get; }

        /// <summary>
        /// Private, so TryParse is the only way to get a filled instance.
        /// </summary>
        private SimpleFlatographyFieldRef(SimpleFlatographyFieldKind kind, Guid guid, string storageId)
        {
            Kind = kind;
            Guid = guid;
            StorageId = storageId;
        }

        /// <summary>
        /// Returns false for null, blank or unparsable ids. On success StorageId is the trimmed id,
        /// but a parameter id always gets the lowercase prefix.
        /// </summary>
        public static bool TryParse(string fieldId, out SimpleFlatographyFieldRef fieldRef)
        {
            // The out value must be set before any early return, and the default also marks
            // failure for callers that ignore the bool.
            fieldRef = default;
            if (string.IsNullOrWhiteSpace(fieldId))
                return false;

            // The trimmed text is used both for parsing and as the stored id of a property field.
            var raw = fieldId.Trim();

            if (raw.StartsWith(ParameterPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // The GUID part is kept exactly as written, so StorageId keeps the caller's GUID
                // format (braces, hyphens, case) and is not a canonical form.
                var guidPart = raw.Substring(ParameterPrefix.Length);
                if (!Guid.TryParse(guidPart, out var guid))
                    return false;
                // Example: " PARAM:<guid> " trims to "PARAM:<guid>", matches the prefix, and is
                // stored as "param:<guid>".
                fieldRef = new SimpleFlatographyFieldRef(SimpleFlatographyFieldKind.Parameter, guid, ParameterPrefix + guidPart);
                return true;
            }

            // Without the prefix the whole text must parse as a GUID. Any other text, such as a
            // property name, is rejected.
            if (!Guid.TryParse(raw, out var guidOnly))
                return false;
            fieldRef = new SimpleFlatographyFieldRef(SimpleFlatographyFieldKind.Property, guidOnly, raw);
            return true;
        }

        /// <summary>
        /// Checks only the prefix, not the GUID after it. "param:xyz" gives true here, although
        /// TryParse rejects it.
        /// </summary>
        public static bool IsParameterField(string fieldId)
        {
            return !string.IsNullOrWhiteSpace(fieldId) &&
                   fieldId.Trim().StartsWith(ParameterPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// guid.ToString() uses the default hyphenated lowercase form, so the result can differ in
        /// text from an id that was parsed from a braced form.
        /// </summary>
        public static string ToParameterStorageId(Guid guid)
        {
            return ParameterPrefix + guid.ToString();
        }
    }

    /// <summary>
    /// Чтение и запись полей профиля простографии: свойства и параметры по GUID.
    /// </summary>
    internal static class SimpleFlatographyFieldAccess
    {
        /// <summary>
        /// Returns an empty string for a null object, a blank or invalid id, or a missing field.
        /// Otherwise a property goes to ReadPropertyDisplayValue and a parameter to
        /// ReadParameterDisplayValue.
        /// </summary>
        public static string ReadDisplayValue(Renga.IModelObject modelObject, string fieldId)
        {
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId))
                return string.Empty;

            if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                return string.Empty;

            if (fieldRef.Kind == SimpleFlatographyFieldKind.Property)
                return ReadPropertyDisplayValue(modelObject.GetProperties(), fieldRef.Guid);

            return ReadParameterDisplayValue(modelObject, fieldRef.Guid);
        }

        /// <summary>
        /// Returns 0 both for a missing field and for a real zero. Callers that must tell the two
        /// apart should use TryReadNumericIfPresent.
        /// </summary>
        public static double ReadNumericValue(Renga.IModelObject modelObject, string fieldId)
        {
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId))
                return 0;

            if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                return 0;

            if (fieldRef.Kind == SimpleFlatographyFieldKind.Property)
                return ReadPropertyNumericValue(modelObject.GetProperties(), fieldRef.Guid);

            return ReadParameterNumericValue(modelObject, fieldRef.Guid);
        }

        public static double? TryReadNumericIfPresent(Renga.IModelObject modelObject, string fieldId)
        {
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId))
                return null;

            if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                return null;

            if (fieldRef.Kind == SimpleFlatographyFieldKind.Property)
            {
                var container = modelObject.GetProperties();
                // The Contains check is what turns a missing property into null here;
                // ReadPropertyNumericValue alone would give 0.
                if (container == null || !container.Contains(fieldRef.Guid))
                    return null;
                return ReadPropertyNumericValue(container, fieldRef.Guid);
            }

            var parameter = TryGetParameter(modelObject, fieldRef.Guid);
            if (parameter == null)
                return null;
            // Unlike the export path, string parameters are parsed into numbers here.
            return ReadParameterAsDouble(parameter);
        }

        /// <summary>
        /// A property that can't take the number is not retried as a parameter, unlike the text and
        /// integer-or-text writes below.
        /// </summary>
        public static bool TryWriteNumeric(Renga.IModelObject modelObject, string fieldId, double value)
        {
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId))
                return false;

            if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                return false;

            if (fieldRef.Kind == SimpleFlatographyFieldKind.Property)
                return TryWritePropertyNumeric(modelObject.GetProperties(), fieldRef.Guid, value);

            return TryWriteParameterNumeric(modelObject, fieldRef.Guid, value);
        }

        /// <summary>
        /// Writes the integer to numeric targets and the label to text or enumeration targets,
        /// trying the property first when the id names one.
        /// </summary>
        public static bool TryWriteIntegerOrText(Renga.IModelObject modelObject, string fieldId, int number, string text)
        {
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId))
                return false;

            if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                return false;

            // Example: number 3 with a null or blank text gives the label "3"; the text " B-2 "
            // gives "B-2".
            var label = string.IsNullOrWhiteSpace(text)
                ? number.ToString(CultureInfo.InvariantCulture)
                : text.Trim();

            if (fieldRef.Kind == SimpleFlatographyFieldKind.Property)
            {
                // If the property is missing, has an unsupported type or its setter throws, the
                // write is retried on a parameter with the same GUID.
                if (TryWritePropertyIntegerOrText(modelObject.GetProperties(), fieldRef.Guid, number, label))
                    return true;
                return TryWriteParameterIntegerOrText(modelObject, fieldRef.Guid, number, label);
            }

            return TryWriteParameterIntegerOrText(modelObject, fieldRef.Guid, number, label);
        }

        /// <summary>
        /// Blank text is rejected up front, so this method can't clear a field.
        /// </summary>
        public static bool TryWriteText(Renga.IModelObject modelObject, string fieldId, string text)
        {
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId) || string.IsNullOrWhiteSpace(text))
                return false;

            if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                return false;

            var label = text.Trim();

            if (fieldRef.Kind == SimpleFlatographyFieldKind.Property)
            {
                if (TryWritePropertyText(modelObject.GetProperties(), fieldRef.Guid, label))
                    return true;
                return TryWriteParameterText(modelObject, fieldRef.Guid, label);
            }

            return TryWriteParameterText(modelObject, fieldRef.Guid, label);
        }

        /// <summary>
        /// Passes no object collection, so a level-id field with a positive id comes out as "Без
        /// уровня" instead of a level name.
        /// </summary>
        public static Dictionary<string, string> ReadExportFieldValues(Renga.IModelObject modelObject, IEnumerable<string> fieldIds)
        {
            return ReadExportFieldValues(modelObject, fieldIds, null);
        }

        public static Dictionary<string, string> ReadExportFieldValues(
            Renga.IModelObject modelObject,
            IEnumerable<string> fieldIds,
            Renga.IModelObjectCollection objects)
        {
            // Keys use the same case-insensitive comparer as NormalizeFieldIds, so each normalized
            // id gives exactly one entry.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (modelObject == null || fieldIds == null)
                return result;

            foreach (var fieldId in NormalizeFieldIds(fieldIds))
                result[fieldId] = ReadExportDisplayValue(modelObject, fieldId, objects)?.Trim() ?? string.Empty;

            return result;
        }

        public static Dictionary<string, double?> ReadExportNumericValues(Renga.IModelObject modelObject, IEnumerable<string> fieldIds)
        {
            // Null values mark fields that are absent or not numeric. The level-id field is always
            // null here.
            var result = new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
            if (modelObject == null || fieldIds == null)
                return result;

            foreach (var fieldId in NormalizeFieldIds(fieldIds))
                result[fieldId] = TryReadExportNumericValue(modelObject, fieldId);

            return result;
        }

        /// <summary>Отображение для экспорта: <c>LevelId</c> — имя уровня из коллекции объектов Renga.</summary>
        public static string ReadExportDisplayValue(Renga.IModelObject modelObject, string fieldId, Renga.IModelObjectCollection objects)
        {
            // The level-id parameter is shown by name. Every other id falls through to
            // ReadDisplayValue.
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId))
                return string.Empty;

            if (IsLevelIdParameterField(fieldId))
            {
                if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                    return string.Empty;

                // Only a parameter is looked up; a property with the same GUID is not used on this
                // path.
                var parameter = TryGetParameter(modelObject, fieldRef.Guid);
                if (parameter == null)
                    return string.Empty;

                int levelId;
                try
                {
                    // Only an Int parameter counts. Any other type, or an exception from Renga,
                    // gives an empty string.
                    if (parameter.ValueType != Renga.ParameterValueType.ParameterValueType_Int)
                        return string.Empty;
                    levelId = parameter.GetIntValue();
                }
                catch
                {
                    return string.Empty;
                }

                // A zero or negative id gives an empty string, so "Без уровня" appears only when a
                // positive id comes with no object collection.
                if (levelId <= 0)
                    return string.Empty;

                return ResolveLevelName(objects, levelId);
            }

            return ReadDisplayValue(modelObject, fieldId);
        }

        /// <summary>
        /// True only for a parameter id whose GUID equals the fixed literal below. A bare-GUID
        /// property id with the same GUID returns false.
        /// </summary>
        public static bool IsLevelIdParameterField(string fieldId)
        {
            if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                return false;
            if (fieldRef.Kind != SimpleFlatographyFieldKind.Parameter)
                return false;
            return Guid.TryParse("8cdf2e5b-03f7-4101-9b43-93b9da18f411", out var levelGuid) && fieldRef.Guid == levelGuid;
        }

        /// <summary>
        /// Looks up the id in the object collection and returns the trimmed LevelName when the
        /// object is an ILevel. Example: for id 7, if the object is not a level, has a blank name
        /// or the lookup throws, the result is "Уровень 7".
        /// </summary>
        private static string ResolveLevelName(Renga.IModelObjectCollection objects, int levelId)
        {
            if (objects == null || levelId <= 0)
                return "Без уровня";

            try
            {
                if (objects.GetById(levelId) is Renga.ILevel level)
                    return string.IsNullOrWhiteSpace(level.LevelName) ? $"Уровень {levelId}" : level.LevelName.Trim();
            }
            catch
            {
                // ignore
            }

            return $"Уровень {levelId}";
        }

        /// <summary>
        /// Drops null and blank entries, trims the rest and keeps the first spelling of each id in
        /// the original order, ignoring case. Example: [" a ", "A", "", "b"] gives ["a", "b"].
        /// </summary>
        public static List<string> NormalizeFieldIds(IEnumerable<string> fieldIds)
        {
            var result = new List<string>();
            if (fieldIds == null)
                return result;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fieldId in fieldIds)
            {
                if (string.IsNullOrWhiteSpace(fieldId))
                    continue;
                var normalized = fieldId.Trim();
                if (seen.Add(normalized))
                    result.Add(normalized);
            }

            return result;
        }

        /// <summary>
        /// Checks only that the field exists, using the same tests as TryReadNumericIfPresent. It
        /// reads no value.
        /// </summary>
        public static bool IsFieldPresentOnObject(Renga.IModelObject modelObject, string fieldId)
        {
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId))
                return false;

            if (!SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
                return false;

            if (fieldRef.Kind == SimpleFlatographyFieldKind.Property)
            {
                var container = modelObject.GetProperties();
                return container != null && container.Contains(fieldRef.Guid);
            }

            return TryGetParameter(modelObject, fieldRef.Guid) != null;
        }

        /// <summary>
        /// The Contains and GetS calls are outside the try, so only the conversion through Helper
        /// is guarded. A failed conversion gives an empty string.
        /// </summary>
        private static string ReadPropertyDisplayValue(Renga.IPropertyContainer container, Guid guid)
        {
            if (container == null || !container.Contains(guid))
                return string.Empty;

            var property = container.GetS(guid.ToString());
            if (property == null)
                return string.Empty;

            try
            {
                return Helper.PropertyValueToString(Helper.GetValueByPropertyType(property));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Stricter than TryReadNumericIfPresent. The level-id field, non-numeric property types
        /// and string parameters all give null, so text is never parsed into an export number.
        /// </summary>
        private static double? TryReadExportNumericValue(Renga.IModelObject modelObject, string fieldId)
        {
            if (modelObject == null || string.IsNullOrWhiteSpace(fieldId) ||
                IsLevelIdParameterField(fieldId) ||
                !SimpleFlatographyFieldRef.TryParse(fieldId, out var fieldRef))
            {
                return null;
            }

            if (fieldRef.Kind == SimpleFlatographyFieldKind.Property)
            {
                var container = modelObject.GetProperties();
                if (container == null || !container.Contains(fieldRef.Guid))
                    return null;

                var property = container.GetS(fieldRef.Guid.ToString());
                if (property == null || !IsNumericPropertyType(property.Type))
                    return null;

                // Helper.GetValueByPropertyType is called outside a try on this path.
                var value = Helper.GetValueByPropertyType(property);
                return ToExportNumericValue(property.Type, value);
            }

            var parameter = TryGetParameter(modelObject, fieldRef.Guid);
            return ReadTypedNumericParameter(parameter);
        }

        /// <summary>
        /// Checks the type again before conversion, so a string or enumeration value never becomes
        /// a number even if its text would parse.
        /// </summary>
        internal static double? ToExportNumericValue(Renga.PropertyType type, object value)
        {
            if (!IsNumericPropertyType(type))
                return null;

            if (!Helper.TryPropertyDouble(value, out var numeric))
                return null;

            return numeric;
        }

        /// <summary>
        /// The seven property types treated as numeric for export. String, enumeration and every
        /// other type are excluded.
        /// </summary>
        private static bool IsNumericPropertyType(Renga.PropertyType type)
        {
            return type == Renga.PropertyType.PropertyType_Integer
                || type == Renga.PropertyType.PropertyType_Double
                || type == Renga.PropertyType.PropertyType_Area
                || type == Renga.PropertyType.PropertyType_Length
                || type == Renga.PropertyType.PropertyType_Mass
                || type == Renga.PropertyType.PropertyType_Volume
                || type == Renga.PropertyType.PropertyType_Angle;
        }

        /// <summary>
        /// Reads only Int and Double parameters. Any other type, or an exception, gives null.
        /// </summary>
        private static double? ReadTypedNumericParameter(Renga.IParameter parameter)
        {
            if (parameter == null)
                return null;

            try
            {
                switch (parameter.ValueType)
                {
                    case Renga.ParameterValueType.ParameterValueType_Int:
                        return parameter.GetIntValue();
                    case Renga.ParameterValueType.ParameterValueType_Double:
                        return parameter.GetDoubleValue();
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        private static double ReadPropertyNumericValue(Renga.IPropertyContainer container, Guid guid)
        {
            if (container == null || !container.Contains(guid))
                return 0;

            var property = container.GetS(guid.ToString());
            if (property == null)
                return 0;

            try
            {
                var value = Helper.GetValueByPropertyType(property);
                return ToDouble(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Only String and Enumeration properties take text. A numeric property returns false, and
        /// TryWriteText then falls back to a parameter.
        /// </summary>
        private static bool TryWritePropertyText(Renga.IPropertyContainer container, Guid guid, string label)
        {
            if (container == null || !container.Contains(guid) || string.IsNullOrWhiteSpace(label))
                return false;

            var property = container.GetS(guid.ToString());
            if (property == null)
                return false;

            try
            {
                switch (property.Type)
                {
                    case Renga.PropertyType.PropertyType_String:
                        property.SetStringValue(label);
                        return true;
                    case Renga.PropertyType.PropertyType_Enumeration:
                        property.SetEnumerationValue(label);
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only String parameters are written. Other value types, or an exception from the setter,
        /// give false.
        /// </summary>
        private static bool TryWriteParameterText(Renga.IModelObject modelObject, Guid guid, string label)
        {
            var parameter = TryGetParameter(modelObject, guid);
            if (parameter == null || string.IsNullOrWhiteSpace(label))
                return false;

            try
            {
                if (parameter.ValueType != Renga.ParameterValueType.ParameterValueType_String)
                    return false;

                parameter.SetStringValue(label);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example with number 2 and label "2a": an Integer or Double property gets 2, and a String
        /// or Enumeration property gets "2a". Other types return false, which starts the parameter
        /// fallback.
        /// </summary>
        private static bool TryWritePropertyIntegerOrText(Renga.IPropertyContainer container, Guid guid, int number, string label)
        {
            if (container == null || !container.Contains(guid))
                return false;

            var property = container.GetS(guid.ToString());
            if (property == null)
                return false;

            try
            {
                switch (property.Type)
                {
                    case Renga.PropertyType.PropertyType_String:
                        property.SetStringValue(label);
                        return true;
                    case Renga.PropertyType.PropertyType_Integer:
                        property.SetIntegerValue(number);
                        return true;
                    case Renga.PropertyType.PropertyType_Double:
                        property.SetDoubleValue(number);
                        return true;
                    case Renga.PropertyType.PropertyType_Enumeration:
                        property.SetEnumerationValue(label);
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Has no Enumeration case and, unlike TryWriteParameterNumeric, does not check
        /// IsParameterReadOnly first; a failing setter is caught and gives false.
        /// </summary>
        private static bool TryWriteParameterIntegerOrText(Renga.IModelObject modelObject, Guid guid, int number, string label)
        {
            var parameter = TryGetParameter(modelObject, guid);
            if (parameter == null)
                return false;

            try
            {
                switch (parameter.ValueType)
                {
                    case Renga.ParameterValueType.ParameterValueType_Int:
                        parameter.SetIntValue(number);
                        return true;
                    case Renga.ParameterValueType.ParameterValueType_Double:
                        parameter.SetDoubleValue(number);
                        return true;
                    case Renga.ParameterValueType.ParameterValueType_String:
                        parameter.SetStringValue(label);
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes String, Double, Integer and Area properties. Length, Volume, Mass, Angle and
        /// other types return false and are not retried as parameters.
        /// </summary>
        private static bool TryWritePropertyNumeric(Renga.IPropertyContainer container, Guid guid, double value)
        {
            if (container == null || !container.Contains(guid))
                return false;

            var property = container.GetS(guid.ToString());
            if (property == null)
                return false;

            try
            {
                switch (property.Type)
                {
                    case Renga.PropertyType.PropertyType_String:
                        // "0.###" keeps at most three decimals and drops trailing zeros: 12.34567
                        // becomes "12.346" and 2.0 becomes "2".
                        property.SetStringValue(value.ToString("0.###", CultureInfo.InvariantCulture));
                        return true;
                    case Renga.PropertyType.PropertyType_Double:
                        property.SetDoubleValue(value);
                        return true;
                    case Renga.PropertyType.PropertyType_Integer:
                        // Math.Round rounds midpoints to the even integer, so 2.5 becomes 2 and
                        // 3.5 becomes 4.
                        property.SetIntegerValue((int)Math.Round(value));
                        return true;
                    case Renga.PropertyType.PropertyType_Area:
                        // The value is taken as square metres.
                        property.SetAreaValue(value, Renga.AreaUnit.AreaUnit_Meters2);
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shows a bool as "Да" or "Нет" and numbers in invariant culture (1.5 becomes "1.5"). A
        /// null string becomes empty, and unsupported types or exceptions give an empty string.
        /// </summary>
        private static string ReadParameterDisplayValue(Renga.IModelObject modelObject, Guid guid)
        {
            var parameter = TryGetParameter(modelObject, guid);
            if (parameter == null)
                return string.Empty;

            try
            {
                switch (parameter.ValueType)
                {
                    case Renga.ParameterValueType.ParameterValueType_Bool:
                        return parameter.GetBoolValue() ? "Да" : "Нет";
                    case Renga.ParameterValueType.ParameterValueType_Int:
                        return parameter.GetIntValue().ToString(CultureInfo.InvariantCulture);
                    case Renga.ParameterValueType.ParameterValueType_Double:
                        return parameter.GetDoubleValue().ToString(CultureInfo.InvariantCulture);
                    case Renga.ParameterValueType.ParameterValueType_String:
                        return parameter.GetStringValue() ?? string.Empty;
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A missing parameter, or one that ReadParameterAsDouble can't read, gives 0.
        /// </summary>
        private static double ReadParameterNumericValue(Renga.IModelObject modelObject, Guid guid)
        {
            var parameter = TryGetParameter(modelObject, guid);
            if (parameter == null)
                return 0;
            return ReadParameterAsDouble(parameter) ?? 0;
        }

        private static double? ReadParameterAsDouble(Renga.IParameter parameter)
        {
            if (parameter == null)
                return null;

            try
            {
                switch (parameter.ValueType)
                {
                    case Renga.ParameterValueType.ParameterValueType_Int:
                        return parameter.GetIntValue();
                    case Renga.ParameterValueType.ParameterValueType_Double:
                        return parameter.GetDoubleValue();
                    case Renga.ParameterValueType.ParameterValueType_String:
                        return ToDouble(parameter.GetStringValue());
                    default:
                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A read-only parameter is rejected before any setter is called. The Int and String cases
        /// round and format the same way as TryWritePropertyNumeric.
        /// </summary>
        private static bool TryWriteParameterNumeric(Renga.IModelObject modelObject, Guid guid, double value)
        {
            var parameter = TryGetParameter(modelObject, guid);
            if (parameter == null || IsParameterReadOnly(parameter))
                return false;

            try
            {
                switch (parameter.ValueType)
                {
                    case Renga.ParameterValueType.ParameterValueType_Int:
                        parameter.SetIntValue((int)Math.Round(value));
                        return true;
                    case Renga.ParameterValueType.ParameterValueType_Double:
                        parameter.SetDoubleValue(value);
                        return true;
                    case Renga.ParameterValueType.ParameterValueType_String:
                        parameter.SetStringValue(value.ToString("0.###", CultureInfo.InvariantCulture));
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads IsReadOnly through late binding. If the member is missing or the call throws, the
        /// parameter is treated as writable and the setter's own exception handling decides.
        /// </summary>
        private static bool IsParameterReadOnly(Renga.IParameter parameter)
        {
            try
            {
                dynamic dynamicParameter = parameter;
                return dynamicParameter.IsReadOnly;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries container.Get with the GUID first, then GetS with the GUID's default string form
        /// if the first call returns null or throws. A failure to get the container gives null.
        /// </summary>
        private static Renga.IParameter TryGetParameter(Renga.IModelObject modelObject, Guid guid)
        {
            try
            {
                var container = modelObject?.GetParameters();
                if (container == null)
                    return null;

                Renga.IParameter parameter = null;
                try
                {
                    parameter = container.Get(guid);
                }
                catch
                {
                }

                if (parameter != null)
                    return parameter;

                try
                {
                    return container.GetS(guid.ToString());
                }
                catch
                {
                    return null;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Direct numeric types are returned as they are. Anything else goes through its string
        /// form, which is parsed twice. Null or text that won't parse gives 0.
        /// </summary>
        private static double ToDouble(object value)
        {
            if (value == null)
                return 0;
            if (value is double v)
                return v;
            if (value is float f)
                return f;
            if (value is int i)
                return i;
            // The first try uses invariant culture with NumberStyles.Float, which takes "1.5" but
            // not "1,5".
            if (double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            // The second try swaps commas for points, so "1,5" becomes "1.5" and parses as 1.5.
            // This also covers values such as decimals whose ToString uses a comma under the
            // current culture.
            if (double.TryParse(value.ToString()?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
                return parsed;
            return 0;
        }
    }
}
