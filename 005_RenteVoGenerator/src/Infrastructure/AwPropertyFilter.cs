/*
 * Decides whether a Renga model object counts as a "dali" device by searching for that token in
 * four places, in order: a designation property, a group property, the object name and the name of
 * the object's style. Each property value is read in a fixed order: by GUID on the object, then by
 * any configured synonym name on the object, then on the object's style. The style is looked up
 * among the project's wiring accessory styles first and its lighting fixture styles second. Values
 * read from a style by GUID are cached per style id. Any exception raised along the way counts as
 * "not found".
 */
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Generator.Infrastructure
{
    internal class AwPropertyFilter
    {
        private readonly Application _app;
        private readonly string[] _labelSynonyms;
        private readonly string[] _grpSynonyms;
        /// <summary>
        /// Keyed by style id, then by property GUID. It holds the raw, untrimmed string, which may
        /// be null or blank, so a read that found nothing is also remembered. Only GUID reads from
        /// a style are stored here; synonym-name results are never cached. Entries are never
        /// removed for the life of this instance.
        /// </summary>
        private readonly Dictionary<int, Dictionary<Guid, string>> _stylePropertyCache = new Dictionary<int, Dictionary<Guid, string>>();
        private static readonly Guid GuidAwDesignation = new Guid("211c6112-1f44-49b2-bd33-5810f49b58c2");
        private static readonly Guid GuidAwGroup = new Guid("2f933615-0405-4aa7-ba08-5c02f9ffb278");

        /// <summary>
        /// Null synonym arrays become empty ones, so the synonym steps are simply skipped later.
        /// </summary>
        public AwPropertyFilter(Application app, string[] labelSynonyms = null, string[] grpSynonyms = null)
        {
            _app = app;
            _labelSynonyms = labelSynonyms ?? Array.Empty<string>();
            _grpSynonyms = grpSynonyms ?? Array.Empty<string>();
        }

        /// <summary>
        /// Case-insensitive substring test, so the token may sit inside a longer word:
        /// "Driver-DALI2" matches. Null, empty and whitespace-only input return false.
        /// </summary>
        public static bool ContainsDaliToken(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf("dali", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Passes the wiring accessory style parameter so the style id is read from that parameter.
        /// The lighting fixture variant below differs only in that parameter.
        /// </summary>
        public bool IsDaliWiringAccessory(IModelObject obj)
        {
            return LooksLikeDaliDevice(obj, Parameters.WiringAccessoryStyleId);
        }

        public bool IsDaliLightingFixture(IModelObject obj)
        {
            return LooksLikeDaliDevice(obj, Parameters.LightingFixtureStyleId);
        }

        /// <summary>
        /// The first check that finds the token wins, and later checks are not run. The hasValue
        /// outputs are discarded because only the returned text matters here. Any exception makes
        /// the object count as not dali.
        /// </summary>
        private bool LooksLikeDaliDevice(IModelObject obj, Guid styleParameterId)
        {
            if (obj == null) return false;

            try
            {
                // 1) Проверяем AW_Designation
                var designation = TryGetAwValueFromObjectOrStyle(
                    obj, GuidAwDesignation, styleParameterId, _labelSynonyms, out bool _);
                if (ContainsDaliToken(designation))
                    return true;

                // 2) Проверяем AW_Group
                var group = TryGetAwValueFromObjectOrStyle(
                    obj, GuidAwGroup, styleParameterId, _grpSynonyms, out bool _);
                if (ContainsDaliToken(group))
                    return true;

                // 3) Проверяем имя объекта
                if (ContainsDaliToken(obj.Name))
                    return true;

                // 4) Проверяем имя стиля
                if (ContainsDaliToken(TryGetStyleName(obj, styleParameterId)))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed, non-blank value from the first source that has one, or null.
        /// hasValue is true only when a non-blank value is returned. Synonyms on the style are
        /// tried only when the style lacks the GUID property.
        /// </summary>
        private string TryGetAwValueFromObjectOrStyle(
            IModelObject obj,
            Guid propertyGuid,
            Guid styleParameterId,
            string[] synonymNames,
            out bool hasValue)
        {
            hasValue = false;

            try
            {
                // 1) Проверяем сам IModelObject
                try
                {
                    // Steps 1 and 2 each call GetProperties inside their own try. A failure in the
                    // GUID read therefore still lets the synonym lookup run.
                    var props = obj.GetProperties();
                    if (props != null && props.Contains(propertyGuid))
                    {
                        var p = props.Get(propertyGuid);
                        var v = TryReadPropertyAsString(p);
                        if (!string.IsNullOrWhiteSpace(v))
                        {
                            hasValue = true;
                            return v.Trim();
                        }
                    }
                }
                catch { }

                // 2) Попробуем синонимы в самом объекте
                if (synonymNames != null && synonymNames.Length > 0)
                {
                    try
                    {
                        var props = obj.GetProperties();
                        if (props != null)
                        {
                            var v = TryGetValueBySynonymNames(props, synonymNames);
                            if (!string.IsNullOrWhiteSpace(v))
                            {
                                hasValue = true;
                                return v.Trim();
                            }
                        }
                    }
                    catch { }
                }

                // 3) Проверяем стиль
                var styleId = TryGetStyleId(obj, styleParameterId);
                // Without a resolvable style id there is nothing more to search, so the method
                // returns null.
                if (!styleId.HasValue)
                    return null;

                var sid = styleId.Value;
                // A cache hit returns at once, untrimmed. A cached blank value returns null
                // without retrying the style's synonym names.
                if (_stylePropertyCache.TryGetValue(sid, out var cacheBySid) &&
                    cacheBySid.TryGetValue(propertyGuid, out var cachedValue))
                {
                    hasValue = !string.IsNullOrWhiteSpace(cachedValue);
                    return hasValue ? cachedValue : null;
                }

                // 4) Загружаем стиль
                IPropertyContainer styleProps = null;
                try
                {
                    var proj = _app?.Project;
                    if (proj != null)
                    {
                        // The same id is tried as a wiring accessory style first. It is tried as a
                        // lighting fixture style only if no property container came back. Either
                        // style may expose the container directly or only through
                        // GetInterfaceByName.
                        var wiringStyle = proj.WiringAccessoryStyles?.GetById(sid);
                        styleProps = (wiringStyle as IPropertyContainer) ??
                                     (wiringStyle?.GetInterfaceByName("IPropertyContainer") as IPropertyContainer);

                        if (styleProps == null)
                        {
                            var lightingStyle = proj.LightingFixtureStyles?.GetById(sid);
                            styleProps = (lightingStyle as IPropertyContainer) ??
                                         (lightingStyle?.GetInterfaceByName("IPropertyContainer") as IPropertyContainer);
                        }
                    }
                }
                catch { }

                // When the style has the GUID property, its value is cached and returned even if
                // blank. In that case step 5 (synonyms) is not reached.
                if (styleProps != null && styleProps.Contains(propertyGuid))
                {
                    var p = styleProps.Get(propertyGuid);
                    var v = TryReadPropertyAsString(p);
                    if (!_stylePropertyCache.TryGetValue(sid, out cacheBySid))
                    {
                        cacheBySid = new Dictionary<Guid, string>();
                        _stylePropertyCache[sid] = cacheBySid;
                    }

                    cacheBySid[propertyGuid] = v;
                    hasValue = !string.IsNullOrWhiteSpace(v);
                    return hasValue ? v.Trim() : null;
                }

                if (synonymNames != null && synonymNames.Length > 0 && styleProps != null)
                {
                    var v = TryGetValueBySynonymNames(styleProps, synonymNames);
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        hasValue = true;
                        return v.Trim();
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Walks every property id in the container and returns the first property whose Name
        /// equals a synonym (ignoring case) and whose value is non-blank. The value is returned
        /// untrimmed; callers trim it. Each property is fetched by id, or by the id's string form
        /// if that fails. An exception on one property only skips that property.
        /// </summary>
        private string TryGetValueBySynonymNames(IPropertyContainer container, string[] synonymNames)
        {
            if (container == null || synonymNames == null || synonymNames.Length == 0)
                return null;

            try
            {
                var ids = container.GetIds();
                if (ids == null)
                    return null;

                for (int i = 0; i < ids.Count; i++)
                {
                    try
                    {
                        var id = ids.Get(i);
                        IProperty p = null;

                        try { p = container.Get(id); }
                        catch { }

                        if (p == null)
                        {
                            try { p = container.GetS(id.ToString()); }
                            catch { }
                        }

                        if (p != null &&
                            !string.IsNullOrWhiteSpace(p.Name) &&
                            synonymNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            var v = TryReadPropertyAsString(p);
                            if (!string.IsNullOrWhiteSpace(v))
                                return v;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        private int? TryGetStyleId(IModelObject modelObject, Guid styleParameterId)
        {
            return RengaPropertyHelper.TryGetStyleId(modelObject, styleParameterId);
        }

        /// <summary>
        /// Resolves the same style id against wiring accessory styles first, then lighting fixture
        /// styles, and returns that entity's name. Returns null when no id is found or on any
        /// exception.
        /// </summary>
        private string TryGetStyleName(IModelObject obj, Guid styleParameterId)
        {
            var styleId = TryGetStyleId(obj, styleParameterId);
            if (!styleId.HasValue)
                return null;

            try
            {
                var proj = _app?.Project;

                // Получаем WiringAccessoryStyle по ID
                IEntity entity = null;
                try
                {
                    entity = proj?.WiringAccessoryStyles?.GetById(styleId.Value);
                }
                catch { }

                // Если не найдено, попробуем LightingFixtureStyles
                if (entity == null)
                {
                    try
                    {
                        entity = proj?.LightingFixtureStyles?.GetById(styleId.Value);
                    }
                    catch { }
                }

                return entity?.Name;
            }
            catch
            {
                return null;
            }
        }

        private string TryReadPropertyAsString(IProperty property)
        {
            return RengaPropertyHelper.TryReadPropertyAsString(property);
        }
    }
}
