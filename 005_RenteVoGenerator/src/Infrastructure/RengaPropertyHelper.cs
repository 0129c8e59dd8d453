/*
 * Reads and writes the values of Renga parameters and properties as invariant-culture strings.
 * Each value is located by GUID, by a name from a list of synonyms, or, for style ids, through
 * several fallbacks. Lookups try the GUID overload first and, when that throws or returns null,
 * the string overload with the GUID's text. Every Renga call is wrapped in a catch, so a failure
 * yields null, false, 0 or a skipped item rather than an exception. Lengths, angles, areas,
 * volumes and masses are read and written in the same units, so SnapshotWritablePropertyValues can
 * capture values that ApplyPropertySnapshot later writes back, optionally skipping formula-driven
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenteVo.Generator.Infrastructure
{
    /// <summary>Вспомогательные методы для Renga API.</summary>
    internal static class RengaPropertyHelper
    {
        /// <summary>Разбирает число с плавающей точкой, допуская запятую в качестве десятичного разделителя.</summary>
        private static bool TryParseInvariantDoubleFromUserString(string value, out double result)
        {
            // The result is reset first so that callers see 0 whenever false is returned for blank
            // input.
            result = 0d;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Every comma becomes a dot before the invariant parse, so "12,5" parses as 12.5
            // whatever the machine's culture is.
            var normalized = value.IndexOf(',') >= 0 ? value.Replace(',', '.') : value;
            return double.TryParse(
                normalized,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out result);
        }
        /// <summary>
        /// Читает идентификатор стиля из параметра объекта. Сначала значение читается как целое,
        /// затем как double с округлением, затем разбирается из строки GetStringValue.
        /// </summary>
        public static int? TryGetStyleId(Renga.IModelObject modelObject, Guid styleParameterId)
        {
            // The outer try turns any failure, including one from GetParameters, into null, so
            // callers only need to test HasValue.
            try
            {
                // A null modelObject gives null parameters here and therefore a null result.
                var parameters = modelObject?.GetParameters();
                if (parameters == null)
                    return null;

                Renga.IParameter param = null;
                try
                {
                    // The GUID overload is tried first; an exception is swallowed so that the
                    // string overload below still gets a chance.
                    param = parameters.Get(styleParameterId);
                }
                catch
                {
                }

                if (param == null)
                {
                    try
                    {
                        // The fallback looks the parameter up by the GUID's default text form,
                        // which is lowercase hex with hyphens.
                        param = parameters.GetS(styleParameterId.ToString());
                    }
                    catch
                    {
                    }
                }

                if (param == null)
                {
                    try
                    {
                        // As a last resort the container's ids are enumerated, and the string
                        // lookup is retried only if the requested GUID is among them; if it is not
                        // listed, param stays null.
                        var ids = parameters.GetIds();
                        if (ids != null)
                        {
                            for (int k = 0; k < ids.Count; k++)
                            {
                                if (ids.Get(k) == styleParameterId)
                                {
                                    param = parameters.GetS(styleParameterId.ToString());
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                if (param == null)
                    return null;

                try
                {
                    // The value is tried as an int first; each getter that throws hands over to
                    // the next representation.
                    return param.GetIntValue();
                }
                catch
                {
                    try
                    {
                        // Double values go through Math.Round's default banker's rounding, so 2.5
                        // becomes 2 and 3.5 becomes 4.
                        return (int)Math.Round(param.GetDoubleValue());
                    }
                    catch
                    {
                        try
                        {
                            // The string form must be a plain invariant integer such as " -7 ";
                            // anything else, including "7.0", falls through to the final null.
                            if (int.TryParse(
                                    param.GetStringValue(),
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out int fromStr))
                                return fromStr;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch { }
            // This is reached when the parameter is missing or when none of the three reads
            // produced a number.
            return null;
        }
        /// <summary>Читает значение параметра независимо от типа и возвращает строковое представление.</summary>
        public static string TryGetParameterAsString(Renga.IParameter parameter)
        {
            if (parameter == null)
                return null;

            try
            {
                // Formatting follows the declared value type, and numbers use the invariant
                // culture, so 1.5 becomes "1.5" and never "1,5".
                switch (parameter.ValueType)
                {
                    case Renga.ParameterValueType.ParameterValueType_String:
                        return parameter.GetStringValue();

                    case Renga.ParameterValueType.ParameterValueType_Int:
                        return parameter.GetIntValue().ToString(CultureInfo.InvariantCulture);

                    case Renga.ParameterValueType.ParameterValueType_Double:
                        return parameter.GetDoubleValue().ToString(CultureInfo.InvariantCulture);

                    case Renga.ParameterValueType.ParameterValueType_Bool:
                        // Booleans are spelled in lowercase, which bool.TryParse in
                        // TryWriteParameterValue accepts on the way back.
                        return parameter.GetBoolValue() ? "true" : "false";

                    default:
                        // Универсальная попытка на случай, если обертка Renga вернула другой тип.
                        try
                        {
                            // For an unlisted value type the string getter is tried first, then
                            // the int getter; the result is null if both throw.
                            return parameter.GetStringValue();
                        }
                        catch { }

                        try
                        {
                            return parameter.GetIntValue().ToString(CultureInfo.InvariantCulture);
                        }
                        catch { }

                        return null;
                }
            }
            catch { }

            // This is reached when reading ValueType itself throws.
            return null;
        }
        /// <summary>Универсальное чтение значения свойства Renga независимо от его типа.</summary>
        public static string TryReadPropertyAsString(Renga.IProperty property)
        {
            if (property == null)
                return null;

            try
            {
                // Each case reads with the getter that matches the declared type; a getter that
                // throws lands in the outer catch and gives null.
                switch (property.Type)
                {
                    case Renga.PropertyType.PropertyType_String:
                        return property.GetStringValue();
                    case Renga.PropertyType.PropertyType_Enumeration:
                        try
                        {
                            // The enumeration value's runtime type is inspected by reflection. A
                            // non-blank Name wins, then a non-null Value converted invariantly,
                            // then the object's own ToString.
                            var enumerationValue = property.GetEnumerationValue();
                            if (enumerationValue != null)
                            {
                                var enumValueType = enumerationValue.GetType();
                                var nameProperty = enumValueType.GetProperty("Name");
                                if (nameProperty != null)
                                {
                                    var nameValue = nameProperty.GetValue(enumerationValue) as string;
                                    if (!string.IsNullOrWhiteSpace(nameValue))
                                        return nameValue;
                                }

                                var valueProperty = enumValueType.GetProperty("Value");
                                if (valueProperty != null)
                                {
                                    var nestedValue = valueProperty.GetValue(enumerationValue);
                                    if (nestedValue != null)
                                        return Convert.ToString(nestedValue, CultureInfo.InvariantCulture);
                                }

                                return enumerationValue.ToString();
                            }
                        }
                        catch { }

                        // This is reached when the enumeration value is null or reflection throws;
                        // the method then returns null.
                        break;
                    case Renga.PropertyType.PropertyType_Integer:
                        // Если свойство числовое, просто возвращаем это число как строку.
                        return property.GetIntegerValue()
                            .ToString(CultureInfo.InvariantCulture);
                    case Renga.PropertyType.PropertyType_Double:
                        return property.GetDoubleValue().ToString(
                            CultureInfo.InvariantCulture);
                    case Renga.PropertyType.PropertyType_Boolean:
                        // Lowercase "true"/"false" round-trips through bool.TryParse in
                        // TryWritePropertyValue.
                        return property.GetBooleanValue() ? "true" : "false";
                    case Renga.PropertyType.PropertyType_Logical:
                        // Logical values use the enum's ToString; TryWritePropertyValue has no
                        // Logical case, so this text cannot be written back.
                        return property.GetLogicalValue().ToString();
                    case Renga.PropertyType.PropertyType_Length:
                        // Lengths are reported in millimetres, the unit TryWritePropertyValue
                        // writes with, so 2500 read here is written back as 2500 mm.
                        return property.GetLengthValue(Renga.LengthUnit.LengthUnit_Millimeters).ToString(
                            CultureInfo.InvariantCulture);
                    case Renga.PropertyType.PropertyType_Angle:
                        return property.GetAngleValue(Renga.AngleUnit.AngleUnit_Degrees).ToString(
                            CultureInfo.InvariantCulture);
                    case Renga.PropertyType.PropertyType_Area:
                        return property.GetAreaValue(Renga.AreaUnit.AreaUnit_Meters2).ToString(
                            CultureInfo.InvariantCulture);
                    case Renga.PropertyType.PropertyType_Volume:
                        return property.GetVolumeValue(Renga.VolumeUnit.VolumeUnit_Meters3).ToString(
                            CultureInfo.InvariantCulture);
                    case Renga.PropertyType.PropertyType_Mass:
                        return property.GetMassValue(Renga.MassUnit.MassUnit_Kilograms).ToString(
                            CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                // Пропускаем свойство, если его нельзя прочитать без исключения.
            }
            // A null return covers unhandled types, failed enumeration reads and getter exceptions
            // alike.
            return null;
        }
        /// <summary>Ищет свойство по его GUID и возвращает значение как строку.</summary>
        public static string TryGetPropertyValueByGuid(Renga.IPropertyContainer container, Guid propertyId)
        {
            // An empty GUID is rejected up front, without touching the container.
            if (container == null || propertyId == Guid.Empty)
                return null;

            try
            {
                Renga.IProperty property = null;

                try
                {
                    property = container.Get(propertyId);
                }
                catch
                {
                    // Переходим к строковой перегрузке.
                }

                if (property == null)
                {
                    try
                    {
                        property = container.GetS(
                            propertyId.ToString());
                    }
                    catch
                    {
                        // Unlike the GUID overload, a string lookup that throws ends the search at
                        // once with null.
                        return null;
                    }
                }

                if (property == null)
                    return null;

                var value = TryReadPropertyAsString(property);
                // Blank text counts as absent; otherwise surrounding whitespace is trimmed, so "
                // 12 " becomes "12", whereas the synonym lookup below returns text untrimmed.
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>Ищет свойство по одному из известных имен и возвращает значение как строку.</summary>
        public static string TryGetPropertyValueBySynonymNames(
            Renga.IPropertyContainer container,
            string[] synonymNames)
        {
            if (container == null || synonymNames == null || synonymNames.Length == 0)
                return null;

            try
            {
                // This is a linear scan over every property id, with names compared
                // case-insensitively, so "Mark" matches the synonym "MARK".
                var ids = container.GetIds();
                if (ids == null)
                    return null;

                for (int i = 0; i < ids.Count; i++)
                {
                    try
                    {
                        var propertyId = ids.Get(i);
                        Renga.IProperty property = null;

                        try
                        {
                            property = container.Get(propertyId);
                        }
                        catch
                        {
                            // Переходим к строковой перегрузке.
                        }

                        if (property == null)
                        {
                            try
                            {
                                property = container.GetS(propertyId.ToString());
                            }
                            catch
                            {
                                // A property that cannot be fetched either way is skipped rather
                                // than aborting the scan.
                                continue;
                            }
                        }

                        if (property == null || string.IsNullOrWhiteSpace(property.Name))
                            continue;

                        if (!synonymNames.Contains(
                                property.Name,
                                StringComparer.OrdinalIgnoreCase))
                            continue;

                        var value = TryReadPropertyAsString(property);
                        // The first matching property with a non-blank value wins, in container id
                        // order; matches with blank or unreadable values are passed over.
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                    catch
                    {
                        // Один поврежденный или недоступный параметр не должен ломать весь экспорт.
                    }
                }
            }
            catch
            {
            }

            return null;
        }
        /// <summary>Ищет свойство по списку синонимов и записывает в него строковое значение</summary>
        internal static void ApplyValueBySynonymsToProperties(
            Renga.IPropertyContainer container,
            string[] synonyms,
            string value)
        {
            // Blank values are never written, so this method cannot clear a property.
            if (container == null ||
                synonyms == null ||
                synonyms.Length == 0 ||
                string.IsNullOrWhiteSpace(value))
                return;

            try
            {
                var ids = container.GetIds();
                if (ids == null)
                    return;

                for (int i = 0; i < ids.Count; i++)
                {
                    try
                    {
                        var id = ids.Get(i);
                        // Only the GUID overload is used here; if it throws, the per-id catch
                        // skips that property.
                        var property = container.Get(id);
                        if (property == null
                            || string.IsNullOrWhiteSpace(property.Name)) continue;

                        if (!synonyms.Contains(
                            property.Name,
                            StringComparer.OrdinalIgnoreCase)) continue;

                        // Writing stops after the first property that accepts the value. A
                        // matching property whose type rejects the text, such as "abc" for an
                        // Integer property, lets the scan move on to the next match.
                        if (TryWritePropertyValue(property, value))
                            return;
                    }
                    catch
                    {
                        // Параметр недоступен.
                    }
                }
            }
            catch
            {
                // Контейнер недоступен.
            }
        }
        /// <summary>ЗАписывает значение в параметр объекта Renga</summary>
        internal static void ApplyValueBySynonymsToParameters(
            Renga.IParameterContainer container,
            string[] synonyms,
            string value)
        {
            // The same guards apply as for properties: a null container, no synonyms or a blank
            // value means nothing is written.
            if (container == null ||
                synonyms == null ||
                synonyms.Length == 0 ||
                string.IsNullOrWhiteSpace(value))
                return;

            try
            {
                var ids = container.GetIds();
                if (ids == null)
                    return;

                for (int i = 0; i < ids.Count; i++)
                {
                    try
                    {
                        var id = ids.Get(i);
                        var parameter = container.Get(id);
                        // Parameters are matched by their definition's Text; a missing definition
                        // gives a null name, and that parameter is skipped.
                        var name = parameter?.Definition?.Text;

                        if (parameter == null
                            || string.IsNullOrWhiteSpace(name))
                            continue;

                        if (!synonyms.Contains(
                            name,
                            StringComparer.OrdinalIgnoreCase))
                            continue;

                        // Only the first parameter that accepts the value is written; later
                        // matches are left untouched.
                        if (TryWriteParameterValue(parameter, value))
                            return;
                    }
                    catch
                    {
                        // Параметр недоступен.
                    }
                }
            }
            catch
            {
                // Контейнер недоступен.
            }
        }
        /// <summary>Записывает строковое значение в свойство Renga в соответствии с его типом.</summary>
        internal static bool TryWritePropertyValue(Renga.IProperty property, string value)
        {
            // The result is true only when a setter ran without throwing; unparseable text,
            // unhandled types such as Logical, and setter exceptions all give false.
            if (property == null || string.IsNullOrWhiteSpace(value))
                return false;

            try
            {
                switch (property.Type)
                {
                    case Renga.PropertyType.PropertyType_String:
                        property.SetStringValue(value);
                        return true;

                    case Renga.PropertyType.PropertyType_Enumeration:
                    // Enumerations share the integer path and are therefore set by numeric code,
                    // which is why snapshots store enumeration values as numbers.
                    case Renga.PropertyType.PropertyType_Integer:
                        if (TryParseInt(value, out var intValue))
                        {
                            property.SetIntegerValue(intValue);
                            return true;
                        }
                        return false;

                    case Renga.PropertyType.PropertyType_Double:
                        // Смешанный ввод при копированием
                        if (TryParseInvariantDoubleFromUserString(value, out var doubleValue))
                        {
                            property.SetDoubleValue(doubleValue);
                            return true;
                        }
                        return false;

                    case Renga.PropertyType.PropertyType_Length:
                        if (TryParseInvariantDoubleFromUserString(value, out var lengthValue))
                        {
                            // Text is taken as millimetres, matching TryReadPropertyAsString;
                            // area, volume, angle and mass below likewise use m², m³, degrees and
                            // kg.
                            property.SetLengthValue(lengthValue, Renga.LengthUnit.LengthUnit_Millimeters);
                            return true;
                        }
                        return false;

                    case Renga.PropertyType.PropertyType_Area:
                        if (TryParseInvariantDoubleFromUserString(value, out var areaValue))
                        {
                            property.SetAreaValue(areaValue, Renga.AreaUnit.AreaUnit_Meters2);
                            return true;
                        }
                        return false;

                    case Renga.PropertyType.PropertyType_Volume:
                        if (TryParseInvariantDoubleFromUserString(value, out var volumeValue))
                        {
                            property.SetVolumeValue(volumeValue, Renga.VolumeUnit.VolumeUnit_Meters3);
                            return true;
                        }
                        return false;

                    case Renga.PropertyType.PropertyType_Angle:
                        if (TryParseInvariantDoubleFromUserString(value, out var angleValue))
                        {
                            property.SetAngleValue(angleValue, Renga.AngleUnit.AngleUnit_Degrees);
                            return true;
                        }
                        return false;

                    case Renga.PropertyType.PropertyType_Mass:
                        if (TryParseInvariantDoubleFromUserString(value, out var massValue))
                        {
                            property.SetMassValue(massValue, Renga.MassUnit.MassUnit_Kilograms);
                            return true;
                        }
                        return false;

                    case Renga.PropertyType.PropertyType_Boolean:
                        // bool.TryParse accepts "true" or "false" in any letter case, with
                        // surrounding whitespace, but not "1" or "yes".
                        if (bool.TryParse(value, out var boolValue))
                        {
                            property.SetBooleanValue(boolValue);
                            return true;
                        }
                        return false;
                }
            }
            catch
            {
                // Не удалось записать значение.
            }

            return false;
        }
        /// <summary>Записывает строковое значение в параметр Renga в соответствии с его типом.</summary>
        internal static bool TryWriteParameterValue(Renga.IParameter parameter, string value)
        {
            // A null parameter or blank text is rejected before ValueType is read.
            if (parameter == null || string.IsNullOrWhiteSpace(value))
                return false;

            try
            {
                switch (parameter.ValueType)
                {
                    case Renga.ParameterValueType.ParameterValueType_String:
                        parameter.SetStringValue(value);
                        return true;

                    case Renga.ParameterValueType.ParameterValueType_Int:
                        // Integer parameters use the same lenient TryParseInt as properties, so "5
                        // pcs" stores 5.
                        if (TryParseInt(value, out var intValue))
                        {
                            parameter.SetIntValue(intValue);
                            return true;
                        }
                        return false;

                    case Renga.ParameterValueType.ParameterValueType_Double:
                        if (TryParseInvariantDoubleFromUserString(value, out var doubleValue))
                        {
                            parameter.SetDoubleValue(doubleValue);
                            return true;
                        }
                        return false;

                    case Renga.ParameterValueType.ParameterValueType_Bool:
                        // Booleans round-trip with the lowercase text produced by
                        // TryGetParameterAsString.
                        if (bool.TryParse(value, out var boolValue))
                        {
                            parameter.SetBoolValue(boolValue);
                            return true;
                        }
                        return false;
                }
            }
            catch
            {
                // Не удалось записать значение.
            }

            // Unlisted value types fall through to false without writing anything.
            return false;
        }
        /// <summary>Пытается разобрать целое число из строки и вернуть успех операции.</summary>
        internal static bool TryParseInt(string value, out int result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // A clean invariant integer like "-42" or " 42 " succeeds on the first attempt.
            if (int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out result))
                return true;

            // Otherwise every character other than digits and signs is dropped and the rest is
            // parsed again, so "12 pcs" gives 12 and "1 200" gives 1200; results such as "1-2", or
            // values beyond the int range, still fail.
            var digits = new string(value
                .Where(c => char.IsDigit(c) || c == '-' || c == '+')
                .ToArray());

            return int.TryParse(
                digits,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out result);
        }
        /// <summary>
        /// Возвращает <c>true</c>, если для пары (свойство, тип объекта) в менеджере свойств задано не тривиальное выражение
        /// формулы. Выражение «true» трактуется как отсутствие формулы.
        /// Нужно, чтобы не пытаться писать в такие свойства через API.
        /// </summary>
        public static bool HasPropertyFormulaExpression(
            Renga.IPropertyManager propertyManager,
            Guid propertyId,
            Guid objectTypeId)
        {
            // A missing manager or an empty id means no formula can be looked up, so the property
            // is treated as writable.
            if (propertyManager == null || propertyId == Guid.Empty || objectTypeId == Guid.Empty)
                return false;

            try
            {
                string exp = null;
                try
                {
                    // The string overload is tried only when the GUID overload throws; a null
                    // result from the GUID overload is not retried.
                    exp = propertyManager.GetExpression(propertyId, objectTypeId);
                }
                catch
                {
                    try
                    {
                        exp = propertyManager.GetExpressionS(
                            propertyId.ToString(), objectTypeId.ToString());
                    }
                    catch
                    {
                        // If both overloads throw, the property is reported as having no formula.
                        return false;
                    }
                }

                if (string.IsNullOrWhiteSpace(exp))
                    return false;

                // For example, "  TRUE " is trimmed and compares equal, so the result is false,
                // while "Length*2" gives true.
                return !string.Equals(exp.Trim(), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Снимок только записываемых свойств из <paramref name="container"/>. Свойства с формулой (по менеджеру свойств)
        /// и логические свойства в снимок не попадают; значения перечислений записываются числовым кодом.
        /// </summary>
        public static List<(Guid Id, string Text)> SnapshotWritablePropertyValues(
            Renga.IPropertyContainer container,
            Renga.IPropertyManager propertyManager = null,
            Guid objectTypeId = default)
        {
            // The returned list keeps container id order and holds one entry for each readable,
            // writable property.
            var list = new List<(Guid, string)>();
            if (container == null)
                return list;

            // Formula filtering needs both a manager and a non-empty object type; otherwise every
            // readable non-logical property is captured.
            bool filterByFormula =
                propertyManager != null && objectTypeId != Guid.Empty;

            try
            {
                var ids = container.GetIds();
                if (ids == null)
                    return list;

                for (int i = 0; i < ids.Count; i++)
                {
                    try
                    {
                        var propertyId = ids.Get(i);
                        // Formula-driven properties are skipped before they are fetched, so their
                        // computed values are neither stored nor overwritten later.
                        if (filterByFormula
                            && HasPropertyFormulaExpression(
                                propertyManager, propertyId, objectTypeId))
                            continue;

                        Renga.IProperty property = null;
                        try
                        {
                            property = container.Get(propertyId);
                        }
                        catch
                        {
                        }

                        if (property == null)
                        {
                            try
                            {
                                property = container.GetS(propertyId.ToString());
                            }
                            catch
                            {
                                continue;
                            }
                        }

                        if (property == null)
                            continue;

                        // Logical properties are left out because TryWritePropertyValue has no
                        // case for them and could never replay them.
                        if (property.Type == Renga.PropertyType.PropertyType_Logical)
                            continue;

                        // Перечисления сохраняются числовым кодом значения.
                        string text;
                        // Enumerations prefer the numeric code, which ApplyPropertySnapshot feeds
                        // to SetIntegerValue; the display text is only a fallback.
                        if (property.Type == Renga.PropertyType.PropertyType_Enumeration)
                            text = TryReadEnumerationReplayValue(property)
                                   ?? TryReadPropertyAsString(property);
                        else
                            text = TryReadPropertyAsString(property);
                        // An empty string is still stored, though TryWritePropertyValue rejects it
                        // on replay.
                        if (text == null)
                            continue;

                        list.Add((propertyId, text));
                    }
                    catch
                    {
                        // Ошибки — просто пропускаем отдельный ID
                    }
                }
            }
            catch
            {
            }

            return list;
        }
        /// <summary>Числовой код значения перечисления; при неудаче — целочисленное значение свойства.</summary>
        private static string TryReadEnumerationReplayValue(Renga.IProperty property)
        {
            try
            {
                // Reflection tries Value, then Id, on the enumeration value's runtime type. An int
                // is used as it is; any other non-null value is used only if its invariant text
                // parses as an integer, so a Value of "3" gives "3".
                var ev = property.GetEnumerationValue();
                if (ev == null)
                    return null;

                var t = ev.GetType();
                foreach (var m in new[] { "Value", "Id" })
                {
                    var api = t.GetProperty(m)?.GetValue(ev);
                    if (api is int apiInt)
                        return apiInt.ToString(CultureInfo.InvariantCulture);
                    if (api != null
                        && int.TryParse(
                            Convert.ToString(api, CultureInfo.InvariantCulture),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var parsed))
                        return parsed.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            // If reflection finds nothing or throws, the property's integer getter supplies the
            // code; null comes only if that getter also throws.
            try
            {
                int raw = property.GetIntegerValue();
                return raw.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>Применяет ранее сделанный <see cref="SnapshotWritablePropertyValues" /> (по <see cref="Renga.IPropertyContainer.Get" />).</summary>
        public static int ApplyPropertySnapshot(
            Renga.IPropertyContainer container,
            IReadOnlyList<(Guid Id, string Text)> snapshot,
            Renga.IPropertyManager propertyManager = null,
            Guid objectTypeId = default)
        {
            // With nothing to apply, the method returns 0 without touching the container.
            if (container == null || snapshot == null || snapshot.Count == 0)
                return 0;

            // The formula check is repeated at apply time with the manager and object type
            // supplied for the target.
            bool filterByFormula =
                propertyManager != null && objectTypeId != Guid.Empty;

            int ok = 0;
            // Entries are written in snapshot order, and each failure is isolated so that one bad
            // entry does not stop the rest.
            foreach (var (propertyId, text) in snapshot)
            {
                try
                {
                    if (filterByFormula
                        && HasPropertyFormulaExpression(
                            propertyManager, propertyId, objectTypeId))
                        continue;

                    Renga.IProperty property = null;
                    try
                    {
                        property = container.Get(propertyId);
                    }
                    catch
                    {
                    }

                    if (property == null)
                    {
                        try
                        {
                            property = container.GetS(propertyId.ToString());
                        }
                        catch
                        {
                            continue;
                        }
                    }

                    if (property == null)
                        continue;

                    // Only successful writes are counted, so the result is below snapshot.Count
                    // when entries were skipped or rejected.
                    if (TryWritePropertyValue(property, text))
                        ok++;
                }
                catch
                {
                }
            }

            return ok;
        }
    }
}
