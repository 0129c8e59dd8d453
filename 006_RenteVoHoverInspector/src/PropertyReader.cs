/*
 * Turns a list of configured property Guids into sorted name/value text pairs for one model
 * object, used by Handling to fill the tooltip. Read walks project, model, object collection,
 * object and property container, returning an empty list at the first null or failing COM step;
 * each property is then looked up, named and formatted on its own, so one bad property only drops
 * that row. Values are formatted by property type with the current culture and unit suffixes.
 */
using System;
using System.Collections.Generic;
using Velveren.Import.Renga;
using NLog;

namespace RenteVo.HoverInspector
{
    /// <summary>
    /// Чтение выбранных свойств объекта в формате «Имя = Значение».
    /// Все вызовы — строго из UI-thread (вызывает только <see cref="Handling"/> после SelectionChanged).
    /// </summary>
    internal static class PropertyReader
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static IReadOnlyList<KeyValuePair<string, string>> Read(App app, int objectId, IReadOnlyList<Guid> propertyGuids)
        {
            // Capacity follows the requested count; the same empty list is returned for a null
            // app, an id of zero or less, or no Guids.
            var result = new List<KeyValuePair<string, string>>(propertyGuids?.Count ?? 0);
            if (app == null || objectId <= 0 || propertyGuids == null || propertyGuids.Count == 0)
                return result;

            Renga.IProject project;
            try { project = app.GetProject(); }
            catch (Exception ex)
            {
                Logger.Debug(ex, "PropertyReader: GetProject failed");
                return result;
            }
            if (project == null) return result;

            Renga.IModelObject obj = null;
            try
            {
                var model = project.Model;
                var objects = model?.GetObjects();
                if (objects == null) return result;
                obj = objects.GetById(objectId);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "PropertyReader: GetById({Id}) failed", objectId);
                return result;
            }
            if (obj == null) return result;

            Renga.IPropertyContainer props;
            try { props = obj.GetProperties(); }
            catch (Exception ex)
            {
                Logger.Debug(ex, "PropertyReader: GetProperties failed for {Id}", objectId);
                return result;
            }
            if (props == null) return result;

            foreach (var guid in propertyGuids)
            {
                try
                {
                    // Properties are looked up by the Guid's default lowercase hyphenated string;
                    // a null result means the object lacks that property and it is skipped.
                    var prop = props.GetS(guid.ToString());
                    if (prop == null) continue;
                    var name = SafeGetName(prop, guid);
                    var value = FormatValue(prop);
                    // A blank formatted value, including a failed format, is shown as "(пусто)"
                    // instead of dropping the row.
                    if (string.IsNullOrWhiteSpace(value)) value = "(пусто)";
                    result.Add(new KeyValuePair<string, string>(name, value));
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "PropertyReader: read property {Guid} for {Id} failed", guid, objectId);
                }
            }

            // Rows end up sorted alphabetically by display name, case-insensitive in the current
            // culture, not in the configured order; e.g. "высота", "Длина", "Ширина" stay in that
            // order.
            result.Sort(static (a, b) => string.Compare(a.Key, b.Key, StringComparison.CurrentCultureIgnoreCase));
            return result;
        }

        /// <summary>
        /// Falls back to the Guid's string when the name is blank or reading it throws, so every
        /// row still has a key.
        /// </summary>
        private static string SafeGetName(Renga.IProperty prop, Guid fallback)
        {
            try
            {
                var name = prop.Name;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { /* ignore */ }
            return fallback.ToString();
        }

        private static string FormatValue(Renga.IProperty prop)
        {
            try
            {
                // The raw value is unboxed by the property's declared type; if its runtime type
                // doesn't fit the cast, the exception is caught and an empty string is returned.
                var raw = Helper.GetValueByPropertyType(prop);
                if (raw == null) return string.Empty;
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                // Numeric formats round to the shown decimals with the current culture's
                // separator; e.g. a length of 1234.56 gives "1234.6 мм" ("1234,6 мм" under a
                // Russian culture), and an area of 12.5 gives "12.5 м²".
                return prop.Type switch
                {
                    Renga.PropertyType.PropertyType_Double     => ((double)raw).ToString("0.###", culture),
                    Renga.PropertyType.PropertyType_Length     => ((double)raw).ToString("0.#", culture) + " мм",
                    Renga.PropertyType.PropertyType_Area       => ((double)raw).ToString("0.###", culture) + " м²",
                    Renga.PropertyType.PropertyType_Volume     => ((double)raw).ToString("0.###", culture) + " м³",
                    Renga.PropertyType.PropertyType_Angle      => ((double)raw).ToString("0.##", culture) + "°",
                    Renga.PropertyType.PropertyType_Mass       => ((double)raw).ToString("0.###", culture) + " кг",
                    Renga.PropertyType.PropertyType_Boolean    => raw is bool bo ? (bo ? "да" : "нет") : raw.ToString() ?? string.Empty,
                    Renga.PropertyType.PropertyType_Logical    => FormatLogical(raw),
                    Renga.PropertyType.PropertyType_Integer    => ((int)raw).ToString(culture),
                    _                                          => Convert.ToString(raw, culture) ?? string.Empty
                };
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "PropertyReader: format value failed");
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks for "True" before "False", case-insensitively and anywhere in the text; any other
        /// text becomes "—".
        /// </summary>
        private static string FormatLogical(object raw)
        {
            var s = raw.ToString() ?? string.Empty;
            if (s.IndexOf("True", StringComparison.OrdinalIgnoreCase) >= 0) return "да";
            if (s.IndexOf("False", StringComparison.OrdinalIgnoreCase) >= 0) return "нет";
            return "—";
        }
    }
}
