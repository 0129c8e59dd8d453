/*
 * Applies one RST style variant to Renga. It takes the variant payload and the RST binary from the
 * caller, or downloads them through the REST client. It then resolves parameter values from caller
 * overrides, fixed values, a range dialog and references, optionally rebuilds the binary with the
 * variant's port setup, and hands the mapped parameters and properties to the import application.
 * The checked failures (missing payload, unknown entity type, empty binary, and rebuild or import
 * exceptions) return an ApplyResult with Success false and a message. The resolved-value map built
 * by ResolveParameterValues feeds both the port extractors and the final mapping, so it must be
 * built before them.
 */
using System.Collections.Generic;
using System.Linq;
using NLog;
using System.Threading.Tasks;
using RenteVo.Warehouse.Dto;

namespace RenteVo.Warehouse.Rst
{
    /// <summary>
    /// Оркестратор apply RST-стиля: получает payload варианта с сервера,
    /// открывает диалог для "ranged"-параметров, скачивает RST-бинарник, вызывает import.
    /// </summary>
    public class RstStyleService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// REST client passed to the static RstApiClient helpers when the payload or binary was not
        /// preloaded.
        /// </summary>
        private readonly RestApiClient _apiClient;
        /// <summary>
        /// Import application that receives the final ApplyRstStyleAsync call with everything
        /// prepared here.
        /// </summary>
        private readonly Velveren.Import.Renga.App _import;

        public RstStyleService(RestApiClient apiClient, Velveren.Import.Renga.App import)
        {
            _apiClient = apiClient;
            _import = import;
        }

        /// <summary>
        /// Forwards unchanged to ApplyAsyncCore. A preloaded payload or preloaded bytes let the
        /// caller skip the server round trips, but an empty byte array counts as not preloaded.
        /// Override keys are matched with the comparer of the dictionary the caller passes.
        /// </summary>
        public Task<ApplyResult> ApplyAsync(int packageId, int variantId, Dictionary<string, string> overrides = null,
                                            RstVariantPayload preloadedPayload = null, byte[] preloadedRstBytes = null)
            => ApplyAsyncCore(packageId, variantId, overrides, preloadedPayload, preloadedRstBytes);

        private async Task<ApplyResult> ApplyAsyncCore(int packageId, int variantId, Dictionary<string, string> overrides,
                                                        RstVariantPayload preloadedPayload, byte[] preloadedRstBytes)
        {
            _logger.Debug("RST ApplyAsync start: pkg={Pkg} var={Var}, preloadedPayload={HasPayload}, preloadedRstBytes={BinLen}, overrides={OvrCount}",
                packageId, variantId, preloadedPayload != null, preloadedRstBytes?.Length ?? 0, overrides?.Count ?? 0);

            // 1. Data. Если фронт уже передал payload — переиспользуем, иначе запрашиваем у сервера.
            var payload = preloadedPayload ?? await RstApiClient.GetVariantPayloadAsync(_apiClient, packageId, variantId);
            // The message text is chosen by whether the caller had supplied a payload.
            if (payload == null)
            {
                _logger.Warn("RST ApplyAsync: payload is null (preloaded={Preloaded})", preloadedPayload != null);
                return Fail(preloadedPayload == null
                    ? $"Данные варианта не переданы из WebView (pkg={packageId} var={variantId}). Обновите страницу библиотеки."
                    : $"Не удалось получить данные варианта (pkg={packageId} var={variantId}).");
            }

            _logger.Debug("RST payload: styleName={StyleName}, entityTypeId={EntityType}, rstHash={Hash}, rstVersion={Ver}, params={ParamCount}, propDefs={PropDefs}, propValues={PropVals}",
                payload.StyleName, payload.EntityTypeId, payload.RstHash, payload.RstVersion,
                payload.ParameterValues?.Count ?? 0, payload.PropertyDefs?.Count ?? 0, payload.PropertyValues?.Count ?? 0);
            if (payload.ParameterValues != null)
            {
                foreach (var pv in payload.ParameterValues)
                    _logger.Debug("RST param value: name={Name}, type={Type}, kind={Kind}, raw={Raw}, meta=[min={Min} max={Max} step={Step} param={RefParam}]",
                        pv.ParameterName, pv.ParameterType, pv.ValueKind, pv.RawValue,
                        pv.ValueMeta?.Min, pv.ValueMeta?.Max, pv.ValueMeta?.Step, pv.ValueMeta?.Param);
            }

            // 2. Категория Ренги
            var typeEntry = RstEntityTypeMap.Find(payload.EntityTypeId);
            // The entity type must be known to RstEntityTypeMap, which supplies the category and
            // style collection names later passed to the import call.
            if (typeEntry == null)
            {
                _logger.Warn("RST ApplyAsync: entityTypeId {EntityType} not found in RstEntityTypeMap", payload.EntityTypeId);
                return Fail($"Неизвестный entityTypeId {payload.EntityTypeId}. Добавьте тип в RstEntityTypeMap.");
            }
            _logger.Debug("RST entity type resolved: {Display} → categories={Cat}, styles={Style}",
                typeEntry.DisplayName, typeEntry.CategoryCollectionName, typeEntry.StyleCollectionName);

            // 3. Параметры и диалог
            var localWarnings = new List<string>();
            // Resolution runs before the binary is fetched, so a cancelled range dialog ends the
            // apply without downloading the RST file.
            var resolved = ResolveParameterValues(payload, overrides, localWarnings, out var cancelled);
            if (cancelled)
            {
                _logger.Info("RST ApplyAsync: cancelled by user in range dialog");
                // A cancel is reported through Cancelled rather than through Fail, so callers can
                // tell a user cancel from an error.
                return new ApplyResult { Success = false, Cancelled = true, Message = "Загрузка отменена пользователем." };
            }
            foreach (var kvp in resolved)
                _logger.Debug("RST resolved value: {Name} = {Value}", kvp.Key, kvp.Value);
            foreach (var w in localWarnings)
                _logger.Debug("RST resolve warning: {Warning}", w);

            // 4. RST-файл (предзагружен с фронта, fallback — скачать сами)
            var bytes = preloadedRstBytes;
            // A null or zero-length preloaded array falls back to a download; the same emptiness
            // check below then rejects a failed download.
            if (bytes == null || bytes.Length == 0)
                bytes = await RstApiClient.GetRstBinAsync(_apiClient, packageId);

            if (bytes == null || bytes.Length == 0)
            {
                _logger.Warn("RST ApplyAsync: rst binary is empty (preloaded={Preloaded})", preloadedRstBytes != null);
                return Fail("Не удалось скачать RST-файл с сервера.");
            }

            // 4.5. Если payload требует пересборки — пересобираем RST с портами варианта.
            //      Если базовый RST не поддерживает динамические порты (PortsSetup_*),
            //      загрузка завершается ошибкой.
            var pkgPortCounts = ExtractPortCounts(payload, resolved);
            // All three port maps take the resolved value first and the raw value second, so
            // overrides and dialog answers shape the rebuilt ports. They are built even without a
            // rebuild, but outside the rebuild branch they are not used.
            var pkgPortCategories = ExtractPortCategories(payload, resolved);
            var pkgPortTexts = ExtractPortTexts(payload, resolved);
            // Replaced by the rebuild's hash when the binary is rebuilt, so the hash sent to the
            // import changes together with the bytes.
            var hashSent = payload.RstHash;
            // Stays empty unless a rebuild succeeds; while it is empty, step 5 sends no PortsSetup
            // count parameters at all. It is case-insensitive, so port prefixes match regardless
            // of case.
            IReadOnlyDictionary<string, int> portStandardValues = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            if (payload.RequiresPortRebuild)
            {
                // Hashes are logged as at most their first 12 characters; Math.Min guards against
                // hashes shorter than that.
                _logger.Info("RST port rebuild requested: portCounts=[{Counts}], portCategories=[{Cats}], portTexts={Texts}, baseHash={Hash}",
                    pkgPortCounts.Count == 0 ? "(empty — defaults from RST template)" : string.Join(", ", pkgPortCounts.Select(kv => $"{kv.Key}={kv.Value}")),
                    pkgPortCategories.Count == 0 ? "(empty)" : string.Join(", ", pkgPortCategories.Select(kv => $"{kv.Key}={kv.Value}")),
                    pkgPortTexts.Count,
                    hashSent?.Substring(0, System.Math.Min(12, hashSent?.Length ?? 0)));

                try
                {
                    // The bytes are replaced before Rebuilt is checked, but a false Rebuilt
                    // returns a failure, so those bytes are never imported.
                    var rebuild = RenteVo.Warehouse.Rst.RstBuilderService.RebuildWithPortCounts(
                        bytes, pkgPortCounts, pkgPortCategories, pkgPortTexts);
                    bytes = rebuild.RstBytes;
                    if (!rebuild.Rebuilt)
                    {
                        _logger.Error("RST port rebuild skipped: base package has no dynamic PortsSetup_* controllers (hash unchanged)");
                        return Fail(
                            "RST на сервере не поддерживает пересборку портов (устаревший heating-unit.rst). " +
                            "Пересоберите и перезалейте пакет, затем повторите загрузку варианта.");
                    }
                    // From here on, the import gets the rebuilt hash, and portStandardValues holds
                    // the effective count per prefix that step 5 writes into the PortsSetup count
                    // parameters.
                    hashSent = rebuild.Hash;
                    // Эффективное число портов после пересборки.
                    portStandardValues = rebuild.EffectivePortCounts;
                    _logger.Info("RST port rebuild OK: {PortOverrides} override(s), newHash={Hash}",
                        pkgPortCounts.Count, hashSent.Substring(0, System.Math.Min(12, hashSent.Length)));
                    _logger.Info("RST port counts baked into category (<prefix>_count default = style value): [{Baked}]",
                        portStandardValues.Count == 0 ? "(none)" : string.Join(", ",
                            portStandardValues.Select(kv => $"{kv.Key}={kv.Value}")));
                }
                catch (System.Exception ex)
                {
                    // Any rebuild exception becomes a failed result carrying its message instead
                    // of propagating.
                    _logger.Error(ex, "RST port rebuild via RstBuilder failed");
                    return Fail("Не удалось пересобрать RST с портами варианта: " + ex.Message);
                }
            }
            else
            {
                _logger.Debug("RST port rebuild not required (RequiresPortRebuild=false)");
            }

            _logger.Debug("RST binary ready: {Len} bytes, hash={Hash}", bytes.Length,
                hashSent != null ? hashSent.Substring(0, System.Math.Min(12, hashSent.Length)) : null);

            // 5. Маппинг для Renga:
            //    * PortsSetup_<prefix>_count получает эффективное число портов после пересборки;
            //    * прочие параметры берутся из разрешённых значений, кроме пропускаемых.
            var paramValues = new List<(string name, string type, string value)>();
            // Example: an Integer parameter PortsSetup_hw.hw_count is sent with the effective
            // count for hw (say 4, as "4") only when the rebuild reported a count for hw.
            // Otherwise it is dropped, and it never falls back to its resolved value. Every other
            // parameter must pass ShouldSkipStyleFillParameter and have a non-blank resolved
            // value.
            foreach (var pv in payload.ParameterValues)
            {
                if (RenteVo.Warehouse.Rst.RstStyleService.TryGetSplitPortCountKey(pv.ParameterName, pv.ParameterType, out var splitPrefix))
                {
                    if (portStandardValues.TryGetValue(splitPrefix, out var splitN))
                        paramValues.Add((pv.ParameterName, pv.ParameterType, splitN.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
                else
                {
                    // Integer parameters are skipped here, so an Integer value reaches the import
                    // only through the split port-count branch above.
                    if (ShouldSkipStyleFillParameter(pv.ParameterName, pv.ParameterType)) continue;
                    if (!resolved.TryGetValue(pv.ParameterName, out var value) || string.IsNullOrWhiteSpace(value)) continue;
                    paramValues.Add((pv.ParameterName, pv.ParameterType, value));
                }
            }
            // Property definitions are passed through in payload order, without filtering.
            var propDefs = new List<(System.Guid propertyGuid, string propertyName, string propertyType)>();
            foreach (var pd in payload.PropertyDefs)
                propDefs.Add((pd.PropertyGuid, pd.PropertyName, pd.PropertyType));
            // Значения свойств RST передаются только непустые.
            var propVals = new List<(System.Guid propertyGuid, string propertyName, string propertyType, string rawValue)>();
            // A null PropertyValues list is treated as empty.
            foreach (var pv in payload.PropertyValues ?? new List<RstVariantPropertyValue>())
                if (!string.IsNullOrWhiteSpace(pv.RawValue))
                    propVals.Add((pv.PropertyGuid, pv.PropertyName, pv.PropertyType, pv.RawValue));

            // 6. Вызов import-проекта
            _logger.Debug("RST handing off to App.ApplyRstStyleAsync: paramValues={ParamCount}, propDefs={PropDefs}, propValues={PropVals}",
                paramValues.Count, propDefs.Count, propVals.Count);
            Velveren.Import.Renga.App.RstApplyResult importResult;
            try
            {
                // ToDictionary copies the effective port counts into a new case-insensitive
                // Dictionary for the call.
                importResult = await _import.ApplyRstStyleAsync(
                    entityTypeId: payload.EntityTypeId,
                    styleName: payload.StyleName,
                    rstHash: hashSent,
                    rstVersion: payload.RstVersion,
                    rstBytes: bytes,
                    parameterValues: paramValues,
                    propertyDefinitions: propDefs,
                    categoryCollection: typeEntry.CategoryCollectionName,
                    styleCollection: typeEntry.StyleCollectionName,
                    propertyValues: propVals,
                    packageId: packageId,
                    portStandardValues: portStandardValues.ToDictionary(kv => kv.Key, kv => kv.Value, System.StringComparer.OrdinalIgnoreCase));
                _logger.Debug("RST App result: success={Success}, styleId={StyleId}, message={Message}, warnings={WarnCount}",
                    importResult.Success, importResult.StyleId, importResult.Message, importResult.Warnings?.Count ?? 0);
            }
            catch (System.Exception ex)
            {
                // Import exceptions become a failed result carrying the exception message.
                _logger.Error(ex, "ApplyRstStyleAsync threw exception pkg={Pkg} var={Var}", packageId, variantId);
                return Fail("Ошибка при применении RST: " + ex.Message);
            }

            // Local resolution warnings come first, followed by the import's own warnings.
            var allWarnings = new List<string>(localWarnings);
            allWarnings.AddRange(importResult.Warnings);

            // Success and Message come from the import, so a result can be unsuccessful without
            // Fail having been used.
            return new ApplyResult
            {
                Success = importResult.Success,
                StyleId = importResult.StyleId,
                StyleName = importResult.StyleName,
                Message = importResult.Message,
                IsCategoryUpdate = importResult.IsCategoryUpdate,
                IsCategoryFork = importResult.IsCategoryFork,
                Warnings = allWarnings
            };
        }

        /// <summary>
        /// Builds a case-insensitive map from parameter name to value in three passes. First, each
        /// parameter is either taken from an override, stored as a fixed value, or queued as a
        /// range or reference parameter. Second, all range parameters go to one dialog. Third,
        /// reference parameters are copied from values already resolved. On cancel, cancelled is
        /// set and the partial map is returned.
        /// </summary>
        private static Dictionary<string, string> ResolveParameterValues(RstVariantPayload payload,
            Dictionary<string, string> overrides, List<string> warnings, out bool cancelled)
        {
            cancelled = false;
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var ranged = new List<RstVariantValue>();
            var referenced = new List<RstVariantValue>();

            foreach (var pv in payload.ParameterValues)
            {
                // A null kind counts as fixed, and ToLowerInvariant makes "Range" and "range" the
                // same kind.
                var kind = (pv.ValueKind ?? "fixed").ToLowerInvariant();
                // Overrides are checked before the kind, so a range parameter with an override
                // never reaches the dialog and a reference with an override is never looked up.
                if (overrides != null && overrides.TryGetValue(pv.ParameterName, out var ov) && !string.IsNullOrWhiteSpace(ov))
                {
                    result[pv.ParameterName] = ov;
                    continue;
                }
                switch (kind)
                {
                    case "range":
                        ranged.Add(pv);
                        break;
                    case "reference":
                        referenced.Add(pv);
                        break;
                    // Unknown kinds are handled as fixed. A blank raw value leaves the parameter
                    // unresolved, and the mapping step then drops it.
                    default:
                        if (!string.IsNullOrWhiteSpace(pv.RawValue))
                            result[pv.ParameterName] = pv.RawValue;
                        break;
                }
            }

            if (ranged.Count > 0)
            {
                // The dialog is shown once for all range parameters together, and only when there
                // is at least one; a null result means the user cancelled.
                var dialogResult = RstRangeDialog.AskValues(ranged);
                if (dialogResult == null)
                {
                    cancelled = true;
                    // The caller stops as soon as cancelled is set and does not read this partial
                    // map.
                    return result;
                }
                // Dialog answers overwrite any earlier entry with the same name.
                foreach (var kvp in dialogResult)
                    result[kvp.Key] = kvp.Value;
            }

            // References are resolved last so they can point at overrides, fixed values or dialog
            // answers. They are processed in list order and each resolved one is written into
            // result, so a reference can use an earlier reference but not a later one.
            foreach (var pv in referenced)
            {
                // The source name comes from ValueMeta.Param when present; otherwise it comes from
                // the raw value with leading '=' characters and surrounding spaces removed, so "=
                // Width" yields "Width".
                var sourceParam = pv.ValueMeta?.Param
                               ?? (pv.RawValue?.TrimStart('=').Trim());
                // Lookup uses the case-insensitive comparer of result. An unresolved source adds a
                // warning and leaves the parameter out of the map.
                if (!string.IsNullOrEmpty(sourceParam) && result.TryGetValue(sourceParam, out var srcValue))
                    result[pv.ParameterName] = srcValue;
                else
                    warnings.Add($"Параметр «{pv.ParameterName}»: ссылка на «{sourceParam}» не разрешена, значение пропущено.");
            }

            return result;
        }

        /// <summary>
        /// Fail leaves StyleId at 0, Cancelled false and Warnings empty.
        /// </summary>
        private static ApplyResult Fail(string msg) => new ApplyResult { Success = false, Message = msg };

        /// <summary>Параметры, которые не передаются в заполнение стиля: пустые имена,
        /// целые, Id и пер-инстанс портовые параметры.</summary>
        private static bool ShouldSkipStyleFillParameter(string name, string type)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            if (string.Equals(type, "Integer", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(type, "Id", System.StringComparison.OrdinalIgnoreCase)) return true;
            if (RstPortExpander.IsInstancePortName(name)) return true;
            return false;
        }

        /// <summary>
        /// Распознаёт параметр вида PortsSetup_<prefix>.<prefix>_count типа Integer
        /// и возвращает его префикс.
        /// </summary>
        internal static bool TryGetSplitPortCountKey(string qualifiedName, string type, out string portKey)
        {
            portKey = null;
            if (string.IsNullOrWhiteSpace(qualifiedName)
                || !string.Equals(type, "Integer", System.StringComparison.OrdinalIgnoreCase))
                return false;

            // Example: "PortsSetup_hw.hw_count" gives section "PortsSetup_hw", prefix "hw" and
            // part "hw_count", which match, so portKey is "hw". A dot that is first or last, or a
            // part such as "gas_count" under that section, returns false.
            int dot = qualifiedName.LastIndexOf('.');
            if (dot <= 0 || dot >= qualifiedName.Length - 1) return false;

            // Section and part are trimmed, so spaces around the dot do not break matching;
            // comparing the part with prefix plus "_count" ignores case.
            var section = qualifiedName.Substring(0, dot).Trim();
            if (!section.StartsWith("PortsSetup_", System.StringComparison.OrdinalIgnoreCase))
                return false;

            var monikerPrefix = section.Substring("PortsSetup_".Length);
            var part = qualifiedName.Substring(dot + 1).Trim();
            // An empty prefix, as in "PortsSetup_._count", is rejected.
            if (monikerPrefix.Length == 0
                || !string.Equals(part, monikerPrefix + "_count", System.StringComparison.OrdinalIgnoreCase))
                return false;

            // portKey is set only on success and stays null otherwise.
            portKey = monikerPrefix;
            return true;
        }

        /// <summary>
        /// Извлекает число портов из Integer-параметров <prefix>_count варианта.
        /// Значение берётся из разрешённых значений (override'ы UI, диалог) или из rawValue.
        /// </summary>
        private static Dictionary<string, int> ExtractPortCounts(RstVariantPayload payload, Dictionary<string, string> resolved)
        {
            // Unlike TryGetSplitPortCountKey, this needs no PortsSetup_ section: any Integer
            // parameter whose last segment ends in _count contributes, keyed by that segment
            // without the suffix.
            var result = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            if (payload?.ParameterValues == null) return result;

            foreach (var v in payload.ParameterValues)
            {
                if (!string.Equals(v.ParameterType, "Integer", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                var prefix = NormalizePortSetupKey(v.ParameterName, "_count");
                // Per-instance port names are excluded, so only system-level counts feed the
                // rebuild.
                if (prefix == null || RstPortExpander.IsInstancePortName(prefix))
                    continue;

                string raw;
                // A resolved value wins over the raw value; a parameter with neither is skipped
                // rather than counted as zero.
                if (resolved.TryGetValue(v.ParameterName, out var resolvedValue) && !string.IsNullOrWhiteSpace(resolvedValue))
                    raw = resolvedValue;
                else if (!string.IsNullOrWhiteSpace(v.RawValue))
                    raw = v.RawValue;
                else
                    continue;

                // Values that do not parse as an integer under invariant culture are dropped
                // silently, and a later parameter with the same prefix overwrites an earlier one.
                if (int.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var n))
                    result[prefix] = n;
            }

            return result;
        }

        /// <summary>
        /// Извлекает категории систем портов из String-параметров <prefix>_systemCategory.
        /// </summary>
        private static Dictionary<string, string> ExtractPortCategories(RstVariantPayload payload, Dictionary<string, string> resolved)
        {
            // Only String parameters count. For example, "PortsSetup_hw.hw_systemCategory" becomes
            // key "hw" with its resolved value, or with its raw value when the resolved one is
            // blank.
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (payload?.ParameterValues == null) return result;
            foreach (var v in payload.ParameterValues)
            {
                if (!string.Equals(v.ParameterType, "String", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                var key = NormalizePortSetupKey(v.ParameterName, "_systemCategory");
                if (key == null) continue;
                if (resolved.TryGetValue(v.ParameterName, out var val) && !string.IsNullOrWhiteSpace(val))
                    result[key] = val;
                else if (!string.IsNullOrWhiteSpace(v.RawValue))
                    result[key] = v.RawValue;
            }
            return result;
        }

        /// <summary>
        /// Извлекает тексты портов: системные (<prefix>_portTexts) и пер-инстанс (<prefix>_text).
        /// </summary>
        private static Dictionary<string, string> ExtractPortTexts(RstVariantPayload payload, Dictionary<string, string> resolved)
        {
            // No type filter applies here, and system and per-instance texts share one dictionary.
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (payload?.ParameterValues == null) return result;
            foreach (var v in payload.ParameterValues)
            {
                // PortsSetup_<prefix>_portTexts — одно поле на систему.
                var sysKey = NormalizePortSetupKey(v.ParameterName, "_portTexts");
                // For example, "PortsSetup_hw.hw_portTexts" becomes key "hw", taking the resolved
                // value first and the raw value second.
                if (sysKey != null)
                {
                    if (resolved.TryGetValue(v.ParameterName, out var sVal) && !string.IsNullOrWhiteSpace(sVal))
                        result[sysKey] = sVal;
                    else if (!string.IsNullOrWhiteSpace(v.RawValue))
                        result[sysKey] = v.RawValue;
                    continue;
                }
                // Ключ пер-инстанс порта.
                var instKey = NormalizePortSetupKey(v.ParameterName, "_text");
                // A _text key counts only if RstPortExpander treats it as a per-instance port
                // name; other names ending in _text are ignored.
                if (instKey == null || !RstPortExpander.IsInstancePortName(instKey)) continue;
                if (resolved.TryGetValue(v.ParameterName, out var val) && !string.IsNullOrWhiteSpace(val))
                    result[instKey] = val;
                else if (!string.IsNullOrWhiteSpace(v.RawValue))
                    result[instKey] = v.RawValue;
            }
            return result;
        }

        /// <summary>
        /// Возвращает часть имени после последней точки без суффикса,
        /// или null, если имя пустое или не оканчивается на суффикс.
        /// </summary>
        private static string NormalizePortSetupKey(string qualifiedName, string suffix)
        {
            if (string.IsNullOrWhiteSpace(qualifiedName)) return null;
            var key = qualifiedName;
            var dot = key.LastIndexOf('.');
            // For example, ("PortsSetup_hw.hw_count", "_count") gives "hw". A name with no dot is
            // used whole, so "hw_count" also gives "hw". A segment equal to the suffix gives an
            // empty string, not null.
            if (dot >= 0) key = key.Substring(dot + 1);                 // убираем имя секции
            if (!key.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase)) return null;
            return key.Substring(0, key.Length - suffix.Length);
        }

        /// <summary>
        /// Result returned to callers. Cancelled is set only when the range dialog is cancelled;
        /// IsCategoryUpdate and IsCategoryFork are copied from the import result.
        /// </summary>
        public sealed class ApplyResult
        {
            public bool Success { get; set; }
            public string StyleName { get; set; }
            public int StyleId { get; set; }
            public string Message { get; set; }
            public bool IsCategoryUpdate { get; set; }
            public bool IsCategoryFork { get; set; }
            public bool Cancelled { get; set; }
            /// <summary>
            /// Starts as an empty list, so a result built by Fail has an empty warning list rather
            /// than null.
            /// </summary>
            public List<string> Warnings { get; set; } = new List<string>();
        }
    }
}
