/*
 * Reads and writes the cabinet, line and device numbers stored in an object's property container.
 * FindBySynonyms finds each property by scanning the container for the first one whose trimmed
 * name equals any trimmed synonym, ignoring case. Reading accepts both text and numeric
 * properties. Writing converts the value according to the type of the property found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Velveren.Transfer
{
    /// <summary>
    /// Нумерация в свойствах объекта: свойства шкафа, линии, устройства (и типа подключения)
    /// находятся по именам-синонимам
    /// </summary>
    public static partial class TextNumberingTransferService
    {
        /// <summary>Свойство, имя которого совпадает с одним из синонимов (без учёта регистра); null - нет</summary>
        private static Renga.IProperty FindBySynonyms(Renga.IPropertyContainer props, string[] synonyms)
        {
            if (props == null || synonyms == null || synonyms.Length == 0) return null;
            var ids = props.GetIds();
            // Container order decides which property wins when several names match.
            for (int i = 0; i < ids.Count; i++)
            {
                var p = props.Get(ids.Get(i));
                var name = p?.Name?.Trim();
                if (name != null && synonyms.Any(s => string.Equals(s?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                    return p;
            }
            return null;
        }

        /// <summary>Целое > 0 из свойства-синонима (число или текст с числом)</summary>
        public static bool TryGetPositiveIntBySynonyms(Renga.IPropertyContainer props, string[] synonyms, out int value)
        {
            value = 0;
            var p = FindBySynonyms(props, synonyms);
            if (p == null) return false;
            try
            {
                if (p.Type == Renga.PropertyType.PropertyType_String)
                {
                    var s = p.GetStringValue();
                    // The text must be a whole integer after trimming: " 12 " gives 12, while
                    // "12a" and "0" fail. A zero or negative parse still leaves its number in
                    // value.
                    return int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0;
                }
                var d = p.GetDoubleValue();
                // Non-string types are read as double and rounded half to even: 2.5 gives 2 and
                // 3.5 gives 4.
                value = (int)Math.Round(d);
                return value > 0;
            }
            catch
            {
                // Any exception while reading the property counts as the value not being set.
                return false;
            }
        }

        /// <summary>true, если хотя бы одно из значений шкафа, линии, устройства не задано</summary>
        public static bool HasAnyMissingCabLinDev(Renga.IPropertyContainer props, string[] cabSynonyms, string[] linSynonyms, string[] devSynonyms) =>
            !TryGetPositiveIntBySynonyms(props, cabSynonyms, out _)
            || !TryGetPositiveIntBySynonyms(props, linSynonyms, out _)
            || !TryGetPositiveIntBySynonyms(props, devSynonyms, out _);

        /// <summary>Записывает нумерацию в найденные свойства (тип подключения - только при непустых синонимах)</summary>
        public static void ApplyNumberingToProperties(Renga.IPropertyContainer props, NumberingData data,
            string[] contypeSynonyms, string[] cabSynonyms, string[] linSynonyms, string[] devSynonyms)
        {
            if (props == null || data == null) return;
            // The connection type is written only when the data carries a non-empty one; the
            // synonym list itself is not checked here. An unmatched property is skipped by Set.
            if (!string.IsNullOrEmpty(data.Contype)) Set(FindBySynonyms(props, contypeSynonyms), data.Contype);
            Set(FindBySynonyms(props, cabSynonyms), data.Cab);
            Set(FindBySynonyms(props, linSynonyms), data.Lin);
            Set(FindBySynonyms(props, devSynonyms), data.Dev);
        }

        private static void Set(Renga.IProperty p, object value)
        {
            if (p == null) return;
            // Only some combinations write. A string goes into a text property in invariant
            // culture, an int goes into an integer property, and an int goes into any other type
            // as a double. A string sent to a non-text property is dropped without error.
            switch (p.Type)
            {
                case Renga.PropertyType.PropertyType_String:
                    p.SetStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
                case Renga.PropertyType.PropertyType_Integer:
                    if (value is int i) p.SetIntegerValue(i);
                    break;
                default:
                    if (value is int n) p.SetDoubleValue(n);
                    break;
            }
        }
    }
}
