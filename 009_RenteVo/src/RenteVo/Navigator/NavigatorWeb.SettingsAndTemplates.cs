/*
 * Bridges the Navigator's web page and the host model: it sets up the form, keeps the tree's id
 * maps and resolved caches in step with the model, and mirrors the host selection into the page.
 * It also answers property queries and edits, stores page settings in the tool's config, and
 * manages grouping templates. Templates come from a local store, one per mode, held in the config,
 * or from a cloud source whose active template body is cached in fields. Most template commands
 * run inside RunTemplateCommand, which turns exceptions into GroupingTemplateError messages.
 * Commands that change the active template end in RefreshNavigatorAfterTemplateMutation, which
 * clears the tree cache, rebuilds the tree and re-sends the settings.
 */
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Common;
using RengaSelection = Velveren.Import.Renga.Selection;

namespace RenteVo.Navigator
{
    /// <summary>
    /// Members the other pieces of NavigatorWeb call: the form, tree state, selection sync,
    /// settings kept in the tool's config, and local and cloud grouping templates.
    /// </summary>
    public partial class NavigatorWeb
    {
        /// <summary>
        /// Config path of the chosen template source, read by LoadPersistedGroupingSourceState and
        /// written by PersistGroupingTemplateSource, so both go through one spelling.
        /// </summary>
        private const string SourceSettingsPath = "Navigator.GroupingTemplateSource";

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ClientSize = new System.Drawing.Size(420, 760);
            Text = "Навигатор";
            // NavigatorWeb_FormClosing calls the WebForm handler itself
            FormClosing -= WebForm_FormClosing;
        }

        /// <summary>
        /// Returns null when there is no config or nothing sits at the path, because Json.NET's
        /// SelectToken yields null on no match by default.
        /// </summary>
        private JToken Setting(string path) => _config?.JsonRoot.SelectToken(path);

        /// <summary>
        /// Result is false when there is no handling or import object.
        /// </summary>
        private bool IsActiveDrawingView()
        {
            // The returned key is discarded; the call runs before LastIsDrawingView is read on the
            // next line.
            _handling?.Import?.GetActiveViewStateKey();
            return _handling?.Import?.LastIsDrawingView ?? false;
        }

        private void SendTreeClearedState(string text, string status)
        {
            // The maps are replaced with new empty dictionaries rather than cleared, so code still
            // holding the old instances keeps their contents.
            _levelToObjectIds = new Dictionary<string, List<int>>();
            _categoryToObjectIds = new Dictionary<string, List<int>>();
            _groupToObjectIds = new Dictionary<string, List<int>>();
            // The page gets an empty tree together with the current view flags, then a separate
            // Status message with the text and its type.
            SendMessageToWebView("TreeUpdated", new
            {
                isAssemblyView = _handling?.Import?.LastIsAssemblyView ?? false,
                isDrawingView = _handling?.Import?.LastIsDrawingView ?? false,
                treeData = new object[] { }
            });
            SendMessageToWebView("Status", new { message = text, messageType = status });
        }

        private void InvalidateTreeCacheEntry(string cacheKey)
        {
            // A null key, as when no cache key was worked out, leaves the cache untouched.
            if (cacheKey != null) _treeCache.Remove(cacheKey);
        }

        #region Journal patches of the id maps and resolved caches

        /// <summary>
        /// Drops deleted objects from every branch list of the three maps; keys whose lists become
        /// empty stay in place. Example: removed {5} turns "L1" -&gt; [3, 5] into "L1" -&gt; [3].
        /// </summary>
        private void RemoveIdsFromMappingDicts(IReadOnlyList<int> removedIds)
        {
            // A HashSet keeps each membership test constant-time while every list is scanned.
            var removed = new HashSet<int>(removedIds);
            foreach (var map in new[] { _levelToObjectIds, _categoryToObjectIds, _groupToObjectIds })
                foreach (var ids in map.Values)
                    ids?.RemoveAll(removed.Contains);
        }

        private void MergeIntoResolvedCaches(string cacheKey,
            Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)> added)
        {
            // The per-key dictionary is created on first use; entries of added overwrite any
            // existing entry with the same object id.
            if (!_resolvedNavigatorByCacheKey.TryGetValue(cacheKey, out var resolved))
                _resolvedNavigatorByCacheKey[cacheKey] = resolved = new Dictionary<int, (string, string, double, string, bool, bool, string, (string, string[]))>();
            foreach (var kv in added) resolved[kv.Key] = kv.Value;
        }

        /// <summary>
        /// The new objects' branch ids are worked out as a full build does (BuildTreePayloadFromResolvedData)
        /// and added to the current maps
        /// </summary>
        private void AppendIdsToMappingDicts(
            Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)> added,
            bool groupByLevel, bool groupByCategory)
        {
            // Keeps references to the current maps before the build, since the three fields are
            // read again afterwards.
            var maps = new[] { _levelToObjectIds, _categoryToObjectIds, _groupToObjectIds };
            // The build is run on the added objects alone; whatever maps it leaves in the three
            // fields are taken as the delta below.
            BuildTreePayloadFromResolvedData(added, null, groupByLevel, groupByCategory);
            var delta = new[] { _levelToObjectIds, _categoryToObjectIds, _groupToObjectIds };
            for (var i = 0; i < maps.Length; i++)
            {
                foreach (var kv in delta[i])
                {
                    // A branch key missing from the current map gets a new list.
                    if (!maps[i].TryGetValue(kv.Key, out var ids)) maps[i][kv.Key] = ids = new List<int>();
                    // Ids already present are skipped, so existing "L1" -> [3] merged with delta
                    // "L1" -> [3, 7] gives [3, 7].
                    ids.AddRange(kv.Value.Where(id => !ids.Contains(id)));
                }
            }
            (_levelToObjectIds, _categoryToObjectIds, _groupToObjectIds) = (maps[0], maps[1], maps[2]);
        }

        #endregion

        #region Selection

        private void OnRengaSelectionChanged(object sender, EventArgs e)
        {
            // The change the Navigator itself made is not echoed back to the tree
            if (_updatingFromNavigator || IsDisposed) return;
            // Host events can arrive off the UI thread; BeginInvoke queues the same handler on the
            // form's thread without waiting, and the re-entry checks the guard flags again.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => OnRengaSelectionChanged(sender, e)));
                return;
            }
            SyncCurrentRengaSelection();
        }

        /// <summary>The host selection shows in the tree, with the level metrics of the selected objects</summary>
        private void SyncCurrentRengaSelection()
        {
            try
            {
                // With no project open nothing is sent and the last selected ids are kept.
                if (_handling?.Import == null || !_handling.Import.HasProject()) return;
                var selection = RengaSelection.Read(_handling.Import);
                // The ids are stored in a field as well as sent, so other handlers see the latest
                // host selection.
                _currentSelectedObjectIds = selection.Ids.ToList();
                SendMessageToWebView("RengaSelectionChanged", new
                {
                    objectIds = _currentSelectedObjectIds,
                    levelMetrics = AggregateSelectionLevelMetrics(_currentSelectedObjectIds)
                });
            }
            catch (Exception ex)
            {
                // Failures are only logged; the page gets no message in that case.
                _logger.Warn(ex, "SyncCurrentRengaSelection");
            }
        }

        #endregion

        #region Properties

        private void HandleGetObjectProperties(JObject messageData)
        {
            // A missing objectId becomes 0, and the reply still carries it.
            var objectId = messageData?["objectId"]?.Value<int>() ?? 0;
            try
            {
                // The service is handed the current model object cache before each lookup, so it
                // reads the same cache the tree uses.
                _propertiesService.SetModelObjectCache(_modelObjectCache);
                SendMessageToWebView("ObjectProperties", new { objectId, success = true, data = _propertiesService.GetObjectInfo(objectId) });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "GetObjectProperties");
                // Every request gets exactly one ObjectProperties reply, with success false and
                // the exception message on failure.
                SendMessageToWebView("ObjectProperties", new { objectId, success = false, error = ex.Message });
            }
        }

        private void HandleUpdateProperty(JObject messageData)
        {
            var objectId = messageData?["objectId"]?.Value<int>() ?? 0;
            var propertyId = messageData?["propertyId"]?.Value<string>();
            try
            {
                // The property id must parse as a GUID; otherwise the throw goes to the catch
                // below and the page gets PropertyUpdated with success false.
                if (!Guid.TryParse(propertyId, out var guid)) throw new InvalidOperationException("Некорректный id свойства");
                // ToString on a JValue gives the bare value, while an object or array value
                // arrives as JSON text; a missing value is passed as null.
                var info = _propertiesService.UpdateProperty(objectId, guid, messageData?["value"]?.ToString());
                SendMessageToWebView("PropertyUpdated", new { objectId, propertyId, success = true, data = info });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "UpdateProperty");
                SendMessageToWebView("PropertyUpdated", new { objectId, propertyId, success = false, error = ex.Message });
            }
        }

        #endregion

        #region Settings kept in the tool's config

        private void HandleSetWindowColors(JObject messageData)
        {
            // A missing config or message leaves colours and saved settings untouched.
            if (_formConfig == null || messageData == null) return;
            // Keys absent from the message keep their current colours, so the page can send just
            // one of the two.
            _formConfig.TitleBarColor = messageData["titleBarColor"]?.Value<string>() ?? _formConfig.TitleBarColor;
            _formConfig.BorderColor = messageData["borderColor"]?.Value<string>() ?? _formConfig.BorderColor;
            ApplyWindowFrameColors(_formConfig);
            // The colours are applied to the frame first and then the window settings are saved
            // through the tool's config.
            SaveWindowProperty(_config);
        }

        private void SaveSetting(string path, JToken value)
        {
            // A key missing from the message is C# null and writes nothing; an explicit JSON null
            // arrives as a Null JToken and is written.
            if (value == null) return;
            _config?.SetValue(path, value);
        }

        private void HandleSaveScrollToSelection(JObject messageData) =>
            SaveSetting("Navigator.ScrollToSelection", messageData?["enabled"] ?? messageData?["scrollToSelection"]);

        /// <summary>
        /// Without a "settings" key the whole message is stored as the settings.
        /// </summary>
        private void HandleSaveNavigatorUiSettings(JObject messageData) => SaveSetting("Navigator.UiSettings", messageData?["settings"] ?? messageData);

        private void HandleSaveFavoriteProperties(JObject messageData) => SaveSetting("Navigator.FavoriteProperties", messageData?["properties"]);

        /// <summary>
        /// Without an "onboarding" key the whole message is stored.
        /// </summary>
        private void HandleSaveOnboarding(JObject messageData) => SaveSetting("Navigator.Onboarding", messageData?["onboarding"] ?? messageData);

        /// <summary>
        /// The cloud property catalog the favourites were to sync with has no client here: the
        /// favourites stay in the tool's config (SaveFavoriteProperties) and go out with NavigatorSettings
        /// </summary>
        private void MaybePullFavoriteProperties()
        {
        }

        /// <summary>
        /// Stored settings are read fresh from the config on each call and go out as null when
        /// absent; the local active template id is asked for without a requested id.
        /// </summary>
        private object BuildNavigatorSettingsPayload((JArray Groupings, string ActiveCloudId) grouping, bool isDrawingView) => new
        {
            isDrawingMode = isDrawingView,
            source = _groupingTemplateSource,
            groupings = grouping.Groupings,
            activeGroupingTemplateId = NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingView, null),
            activeCloudId = grouping.ActiveCloudId,
            scrollToSelection = Setting("Navigator.ScrollToSelection"),
            uiSettings = Setting("Navigator.UiSettings"),
            favoriteProperties = Setting("Navigator.FavoriteProperties"),
            onboarding = Setting("Navigator.Onboarding"),
            sessionStatus = NavigatorCloudSettingsHelper.GetSessionStatus()
        };

        #endregion

        #region Grouping templates: source and active template

        private bool IsCloudGroupingSource() => NavigatorCloudSettingsHelper.IsCloudSource(_groupingTemplateSource);

        private void LoadPersistedGroupingSourceState()
        {
            // The stored source is normalized on load, so a missing or unknown value still yields
            // a usable source for IsCloudGroupingSource.
            _groupingTemplateSource = NavigatorCloudSettingsHelper.NormalizeSource(Setting(SourceSettingsPath)?.ToString());
            // Model and drawing modes each keep their own active cloud template id.
            _activeCloudModelTemplateId = Setting("Navigator.ActiveCloudGroupingTemplate.Model")?.ToString();
            _activeCloudDrawingTemplateId = Setting("Navigator.ActiveCloudGroupingTemplate.Drawing")?.ToString();
        }

        private void PersistGroupingTemplateSource(string scope)
        {
            // The same normalized value is kept in the field and written to the config.
            _groupingTemplateSource = NavigatorCloudSettingsHelper.NormalizeSource(scope);
            _config?.SetValue(SourceSettingsPath, _groupingTemplateSource);
        }

        private string GetActiveCloudTemplateId(bool isDrawingMode) =>
            isDrawingMode ? _activeCloudDrawingTemplateId : _activeCloudModelTemplateId;

        private void PersistActiveCloudTemplateId(bool isDrawingMode, string id)
        {
            if (isDrawingMode) _activeCloudDrawingTemplateId = id;
            else _activeCloudModelTemplateId = id;
            // Builds "Navigator.ActiveCloudGroupingTemplate.Drawing" or ".Model", the same paths
            // LoadPersistedGroupingSourceState reads back.
            _config?.SetValue("Navigator.ActiveCloudGroupingTemplate." + (isDrawingMode ? "Drawing" : "Model"), id);
        }

        /// <summary>
        /// Local source: the requested or active local template; cloud source: the body of the
        /// active cloud template, fetched and kept as Apply keeps it when only its id is known
        /// (after a restart or a move); no active template - the defaults
        /// </summary>
        private (string TemplateId, NavigatorGroupingConfig Config) ResolveActiveGroupingConfig(bool isDrawingView, string groupingTemplateId = null)
        {
            // The cloud branch ignores groupingTemplateId and uses the mode's active cloud id.
            if (IsCloudGroupingSource())
            {
                var cloudId = GetActiveCloudTemplateId(isDrawingView);
                // One body is cached for both modes; it is fetched only when none is held and an
                // id is known, and the calling thread blocks until the fetch finishes.
                if (_activeCloudTemplateBody == null && !string.IsNullOrWhiteSpace(cloudId))
                    (_activeCloudTemplateBody, _, _activeCloudTemplateEtag, _activeCloudTemplateOwnerLogin) =
                        _cloudSync.GetCloudAsync(cloudId, _groupingTemplateSource, CancellationToken.None).GetAwaiter().GetResult();
                return (cloudId, NavigatorGroupingConfigLoader.FromTemplate(_activeCloudTemplateBody));
            }
            var id = NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingView, groupingTemplateId);
            // With no active id FromTemplate gets null; a missing key or a non-object value also
            // yields null through the "as" cast.
            return (id, NavigatorGroupingConfigLoader.FromTemplate(id == null ? null : GetTemplatesJObject(isDrawingView)[id] as JObject));
        }

        /// <summary>
        /// Lists the mode's local templates for the settings message, marking the active one; a
        /// cloud source gets an empty list and relies on the active cloud id.
        /// </summary>
        private (JArray Groupings, string ActiveCloudId) BuildGroupingSettingsPayload(string groupingTemplateId, bool isDrawingView)
        {
            var groupings = new JArray();
            if (!IsCloudGroupingSource())
            {
                var activeId = NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingView, groupingTemplateId);
                // Non-object values in the store are left out. Example: {"a": {"displayName":
                // "A"}, "b": {}} with "b" active gives a as "A", inactive, and b as "b", active.
                foreach (var p in GetTemplatesJObject(isDrawingView).Properties().Where(p => p.Value is JObject))
                    groupings.Add(new JObject
                    {
                        ["id"] = p.Name,
                        ["displayName"] = p.Value["displayName"] ?? p.Name,
                        ["isActive"] = p.Name == activeId,
                        ["template"] = p.Value.DeepClone()
                    });
            }
            return (groupings, GetActiveCloudTemplateId(isDrawingView));
        }

        /// <summary>The tree of the mode's view is rebuilt with the changed template, and the settings re-sent</summary>
        private void RefreshNavigatorAfterTemplateMutation(bool isDrawingMode, string templateId)
        {
            // The whole tree cache is cleared even when the changed mode is not the one on screen,
            // so the other mode is rebuilt on its next request.
            ClearTreeCache();
            // The tree is rebuilt only when the current view matches the changed mode.
            if (IsActiveDrawingView() != isDrawingMode) return;
            // With a cloud source no local id is passed, and the build resolves the cached cloud
            // body instead.
            var payload = BuildTreeFromModel(groupingTemplateId: IsCloudGroupingSource() ? null : templateId);
            if (payload != null) SendMessageToWebView("TreeUpdated", payload);
            // The settings go out after the tree so the page can mark the new active template in
            // its list.
            SendMessageToWebView("NavigatorSettings", BuildNavigatorSettingsPayload(BuildGroupingSettingsPayload(null, isDrawingMode), isDrawingMode));
        }

        private void HandleSaveActiveGroupingTemplate(JObject messageData)
        {
            RunTemplateCommand("SaveActiveGroupingTemplate", () =>
            {
                var id = messageData?["id"]?.Value<string>()?.Trim();
                var isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
                if (IsCloudGroupingSource())
                {
                    // The task is not awaited, so the command returns before the fetch finishes;
                    // the apply then rebuilds the tree itself.
                    _ = ApplyCloudTemplateCoreAsync(id, _groupingTemplateSource, isDrawingMode, true);
                    return;
                }
                // A missing id is looked up as "", which finds no template and ends in the
                // not-found error.
                if (!(GetTemplatesJObject(isDrawingMode)[id ?? ""] is JObject))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Шаблон не найден" });
                    return;
                }
                // The active id is written before the refresh, because the rebuild reads it back
                // from the config.
                _config?.SetValue(NavigatorGroupingConfigLoader.GetActiveTemplateSettingsPath(isDrawingMode), id);
                RefreshNavigatorAfterTemplateMutation(isDrawingMode, id);
            });
        }

        #endregion

        #region Grouping templates: local

        private string GetTemplatesConfigPath(bool isDrawingMode) => NavigatorGroupingConfigLoader.GetTemplatesSettingsPath(isDrawingMode);

        /// <summary>A copy of the mode's local templates (callers change it and write it back)</summary>
        private JObject GetTemplatesJObject(bool isDrawingMode) =>
            (JObject)NavigatorGroupingConfigLoader.GetTemplates(_config, isDrawingMode).DeepClone();

        /// <summary>
        /// Wraps each template command so any exception is logged as an error under the command's
        /// name and reported to the page as GroupingTemplateError.
        /// </summary>
        private void RunTemplateCommand(string name, Action command)
        {
            try
            {
                command();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, name);
                SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
            }
        }

        /// <summary>Letters, digits, "-" and "_", up to 64 characters (cloud ids are GUIDs, which fit)</summary>
        private static bool IsValidTemplateId(string id) =>
            !string.IsNullOrWhiteSpace(id) && id.Length <= 64 && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');

        /// <summary>
        /// Adds "-2", "-3", ... to the original id until the store has no such key. Example: with
        /// "template" and "template-2" taken, the result is "template-3".
        /// </summary>
        private static string MakeUniqueTemplateId(JObject store, string id)
        {
            var unique = id;
            // Each candidate is built from the original id, never from the previous candidate, so
            // no suffix chain like "a-2-3" appears.
            for (var n = 2; store[unique] != null; n++) unique = $"{id}-{n}";
            return unique;
        }

        /// <summary>
        /// An invalid id gives null instead of a unique one.
        /// </summary>
        private static string MakeUniqueLocalTemplateId(string id, JObject templates) =>
            IsValidTemplateId(id) ? MakeUniqueTemplateId(templates, id) : null;

        /// <summary>
        /// A template body: a JSON object; groupByLevel and groupByCategory true/false; groupByProperties
        /// the names of at most 10 properties (the tree nests groups 10 deep)
        /// </summary>
        private static bool ValidateGroupingTemplateBody(JObject template, bool isDrawingMode, out string error)
        {
            // Missing fields pass; each check may overwrite the error, so only the last failing
            // check's message is reported.
            error = null;
            foreach (var flag in new[] { "groupByLevel", "groupByCategory" })
                if (template[flag] != null && template[flag].Type != JTokenType.Boolean)
                    error = $"Поле {flag} шаблона должно быть true или false";
            var properties = template["groupByProperties"];
            // A non-array value or any non-string or blank name fails; the length check runs only
            // when this one passes. Example: 11 valid names give the 10-level error.
            if (properties != null && (!(properties is JArray names) || names.Any(n => n.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)n))))
                error = "Поле groupByProperties шаблона - список имен свойств";
            else if (properties is JArray list && list.Count > 10)
                error = "В шаблоне не больше 10 уровней группировки по свойствам";
            return error == null;
        }

        /// <summary>
        /// Sends only the template list and active ids; the tree is not rebuilt.
        /// </summary>
        private void SendTemplateListUpdateOnly(bool isDrawingMode)
        {
            var (groupings, activeCloudId) = BuildGroupingSettingsPayload(null, isDrawingMode);
            SendMessageToWebView("GroupingTemplatesUpdated", new
            {
                isDrawingMode,
                groupings,
                activeGroupingTemplateId = NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingMode, null),
                activeCloudId
            });
        }

        /// <summary>Project properties the templates can group by (names, ids, types)</summary>
        private void HandleGetGroupingCatalog(JObject messageData)
        {
            RunTemplateCommand("GetGroupingCatalog", () =>
            {
                // The catalog is built once and then reused from the field. With no project the
                // manager is null, the loop runs zero times, and an empty list is cached.
                if (_allProjectPropertiesCache == null)
                {
                    var manager = _handling?.Import?.GetProject()?.PropertyManager;
                    _allProjectPropertiesCache = new List<NavigatorProjectPropertyInfo>();
                    for (var i = 0; i < (manager?.PropertyCount ?? 0); i++)
                    {
                        var id = manager.GetPropertyIdS(i);
                        _allProjectPropertiesCache.Add(new NavigatorProjectPropertyInfo
                        {
                            Id = id,
                            Name = manager.GetPropertyNameS(id),
                            Type = manager.GetPropertyTypeS(id).ToString().Replace("PropertyType_", "")
                        });
                    }
                    // A name lookup by id is built from the same list, so ids and names stay
                    // paired.
                    _projectPropertyNameById = _allProjectPropertiesCache.ToDictionary(p => p.Id, p => p.Name);
                }
                // Level and category are always offered as built-in groupings next to the project
                // properties.
                SendMessageToWebView("GroupingCatalog", new
                {
                    builtIn = new[] { "level", "category" },
                    properties = _allProjectPropertiesCache.Select(p => new { id = p.Id, name = p.Name, type = p.Type })
                });
            });
        }

        private void HandleGetGroupingTemplatesFull(JObject messageData)
        {
            // Without an explicit mode the request applies to the current view's mode.
            var isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
            SendMessageToWebView("GroupingTemplatesFull", new
            {
                isDrawingMode,
                templates = GetTemplatesJObject(isDrawingMode),
                activeGroupingTemplateId = NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingMode, null)
            });
        }

        /// <summary>Saves a template under its id; no id - a new one from its name</summary>
        private void HandleSaveGroupingTemplate(JObject messageData)
        {
            RunTemplateCommand("SaveGroupingTemplate", () =>
            {
                var isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
                var template = messageData?["template"] as JObject;
                var id = messageData?["id"]?.Value<string>()?.Trim();
                // An id may be left out; if given, it must pass IsValidTemplateId.
                if (template == null || (!string.IsNullOrEmpty(id) && !IsValidTemplateId(id)))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Некорректный шаблон" });
                    return;
                }
                if (!ValidateGroupingTemplateBody(template, isDrawingMode, out var error))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = error });
                    return;
                }
                var store = GetTemplatesJObject(isDrawingMode);
                // The body is cloned so the trim and display name are set on a copy, not on the
                // incoming message.
                var body = (JObject)template.DeepClone();
                // The message's displayName wins over one inside the template; a blank one leaves
                // the body's value as it is.
                var displayName = messageData?["displayName"]?.Value<string>() ?? body["displayName"]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(displayName)) body["displayName"] = displayName.Trim();
                // A new template gets "template", "template-2" and so on; saving under an existing
                // id replaces it.
                if (string.IsNullOrEmpty(id)) id = MakeUniqueTemplateId(store, "template");
                store[id] = body;
                _config?.SetValue(GetTemplatesConfigPath(isDrawingMode), store);
                SendMessageToWebView("GroupingTemplateSaved", new { id, isDrawingMode, template = body });
                SendTemplateListUpdateOnly(isDrawingMode);
                // The tree is rebuilt only when the saved template is the active one of its mode.
                if (NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingMode, null) == id)
                    RefreshNavigatorAfterTemplateMutation(isDrawingMode, id);
            });
        }

        private void HandleDuplicateGroupingTemplate(JObject messageData)
        {
            RunTemplateCommand("DuplicateGroupingTemplate", () =>
            {
                var isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
                var id = messageData?["id"]?.Value<string>()?.Trim();
                var store = GetTemplatesJObject(isDrawingMode);
                if (!(store[id ?? ""] is JObject source))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Шаблон не найден" });
                    return;
                }
                var copy = (JObject)source.DeepClone();
                var name = messageData?["displayName"]?.Value<string>();
                // Without a given name the copy is named after the source's displayName, or its
                // id, plus " (копия)".
                copy["displayName"] = string.IsNullOrWhiteSpace(name) ? (source["displayName"]?.Value<string>() ?? id) + " (копия)" : name.Trim();
                // The copy's id is derived from the source id, so "a" becomes "a-2"; the copy is
                // not made active.
                var newId = MakeUniqueTemplateId(store, id);
                store[newId] = copy;
                _config?.SetValue(GetTemplatesConfigPath(isDrawingMode), store);
                SendMessageToWebView("GroupingTemplateDuplicated", new { id = newId, sourceTemplateId = id, isDrawingMode, template = copy });
                SendTemplateListUpdateOnly(isDrawingMode);
            });
        }

        /// <summary>The last template of a mode stays; deleting the active one makes the first remaining active</summary>
        private void HandleDeleteGroupingTemplate(JObject messageData)
        {
            RunTemplateCommand("DeleteGroupingTemplate", () =>
            {
                var isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
                var id = messageData?["id"]?.Value<string>()?.Trim();
                var store = GetTemplatesJObject(isDrawingMode);
                if (!(store[id ?? ""] is JObject))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Шаблон не найден" });
                    return;
                }
                // Count covers every property in the store, so a store with one entry refuses
                // deletion.
                if (store.Count == 1)
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Последний шаблон удалить нельзя" });
                    return;
                }
                // Whether the template was active is checked before removal, because the active id
                // is compared against it.
                var wasActive = NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, isDrawingMode, null) == id;
                store.Remove(id);
                _config?.SetValue(GetTemplatesConfigPath(isDrawingMode), store);
                if (wasActive)
                    _config?.SetValue(NavigatorGroupingConfigLoader.GetActiveTemplateSettingsPath(isDrawingMode), store.Properties().First().Name);
                SendMessageToWebView("GroupingTemplateDeleted", new { id, isDrawingMode });
                SendTemplateListUpdateOnly(isDrawingMode);
                // The refresh runs only when the active template changed, using the same first
                // remaining id.
                if (wasActive) RefreshNavigatorAfterTemplateMutation(isDrawingMode, store.Properties().First().Name);
            });
        }

        private void SaveExportFile(string command, string fileName, JObject content, string reply)
        {
            // The picker is created on first use with the form's synchronization context and then
            // reused.
            filePicker ??= new FilePicker(synchronizationContext);
            filePicker.ShowSaveFilePicker(path =>
            {
                // An empty path, as when the dialog is cancelled, writes nothing and sends
                // nothing.
                if (string.IsNullOrWhiteSpace(path)) return;
                // The callback runs after the caller's RunTemplateCommand has returned, so write
                // errors need their own wrapper, logged under the same command name.
                RunTemplateCommand(command, () =>
                {
                    File.WriteAllText(path, content.ToString(Formatting.Indented));
                    SendMessageToWebView(reply, new { path });
                });
            }, ".json", JsonFileDialogFilter, fileName);
        }

        private void HandleExportGroupingTemplate(JObject messageData)
        {
            RunTemplateCommand("ExportGroupingTemplate", () =>
            {
                var isDrawingMode = messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView();
                var id = messageData?["id"]?.Value<string>()?.Trim();
                if (!(GetTemplatesJObject(isDrawingMode)[id ?? ""] is JObject template))
                {
                    SendMessageToWebView("GroupingTemplateError", new { message = "Шаблон не найден" });
                    return;
                }
                // The file carries its type and format version so ReadImportFile can reject other
                // kinds of files; the default file name is the id plus ".json".
                SaveExportFile("ExportGroupingTemplate", id + ".json", new JObject
                {
                    ["type"] = TemplateExportType,
                    ["version"] = ExportFormatVersion,
                    ["id"] = id,
                    ["isDrawingMode"] = isDrawingMode,
                    ["template"] = template
                }, "GroupingTemplateExported");
            });
        }

        private void HandleExportAllGroupingSettings(JObject messageData)
        {
            RunTemplateCommand("ExportAllGroupingSettings", () =>
            {
                // Each mode contributes its whole local store and its active id.
                JObject Mode(bool drawing) => new JObject
                {
                    ["templates"] = GetTemplatesJObject(drawing),
                    ["activeTemplateId"] = NavigatorGroupingConfigLoader.GetActiveTemplateId(_config, drawing, null)
                };
                SaveExportFile("ExportAllGroupingSettings", "navigator-grouping.json", new JObject
                {
                    ["type"] = SettingsExportType,
                    ["version"] = ExportFormatVersion,
                    ["model"] = Mode(false),
                    ["drawing"] = Mode(true)
                }, "GroupingSettingsExported");
            });
        }

        private void HandleImportGroupingTemplate(JObject messageData) => ImportGroupingTemplateFromFile(messageData);

        /// <summary>
        /// A settings file adds its templates of both modes to the local ones; a clashing id is
        /// renamed, an invalid template is counted as failed
        /// </summary>
        private void HandleImportAllGroupingSettings(JObject messageData)
        {
            filePicker ??= new FilePicker(synchronizationContext);
            filePicker.ShowOpenFilePicker(path =>
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                RunTemplateCommand("ImportAllGroupingSettings", () =>
                {
                    // A rejected or unreadable file stops the import before any store is changed.
                    var root = ReadImportFile(path, SettingsExportType, out var readError);
                    if (root == null)
                    {
                        SendMessageToWebView("GroupingTemplateError", new { message = readError });
                        return;
                    }
                    int imported = 0, renamed = 0, failed = 0;
                    foreach (var (key, drawing) in new[] { ("model", false), ("drawing", true) })
                    {
                        var store = GetTemplatesJObject(drawing);
                        // A mode section that is missing or not an object adds nothing, but its
                        // store is still written back below.
                        foreach (var p in (root[key]?["templates"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                        {
                            // Invalid ids, non-object values and bodies failing validation are
                            // counted in failed and skipped; the rest of the file still imports.
                            if (!IsValidTemplateId(p.Name) || !(p.Value is JObject body) || !ValidateGroupingTemplateBody(body, drawing, out _))
                            {
                                failed++;
                                continue;
                            }
                            // A clashing id gets a suffix. Example: existing "a" plus imported "a"
                            // stores "a-2" and counts one rename.
                            var id = MakeUniqueTemplateId(store, p.Name);
                            if (id != p.Name) renamed++;
                            store[id] = body.DeepClone();
                            imported++;
                        }
                        _config?.SetValue(GetTemplatesConfigPath(drawing), store);
                    }
                    // Only the current view's mode gets a list update; active templates and the
                    // tree stay as they were.
                    SendTemplateListUpdateOnly(IsActiveDrawingView());
                    // Nothing is skipped on this path, so skipped is always 0.
                    SendMessageToWebView("GroupingTemplatesImported", new { imported, skipped = 0, renamed, failed });
                });
            }, ".json", JsonFileDialogFilter);
        }

        /// <summary>An export file of the expected type and a known version, at most 5 MB</summary>
        private static JObject ReadImportFile(string path, string expectedType, out string error)
        {
            error = null;
            try
            {
                // The size is checked before the file is read, so an oversized file is never
                // parsed.
                if (new FileInfo(path).Length > MaxImportFileBytes)
                {
                    error = "Файл слишком большой";
                    return null;
                }
                var root = JObject.Parse(File.ReadAllText(path));
                // A missing type fails the comparison; the version must be an integer no newer
                // than ExportFormatVersion, so older exports are still accepted.
                if ((string)root["type"] != expectedType || root["version"]?.Type != JTokenType.Integer || (int)root["version"] > ExportFormatVersion)
                {
                    error = "Файл не является файлом настроек группировки Навигатора этого вида";
                    return null;
                }
                return root;
            }
            catch (Exception ex)
            {
                // Missing files, invalid JSON and failed casts all end here, with the exception
                // message added to the error text.
                error = "Не удалось прочитать файл: " + ex.Message;
                return null;
            }
        }

        #endregion

        #region Grouping templates: cloud

        private Task HandleSaveCloudGroupingTemplateAsync(JObject messageData) => SaveCloudGroupingTemplate(messageData);

        private Task HandleApplyCloudGroupingTemplateAsync(JObject messageData) => ApplyCloudGroupingTemplate(messageData);

        private Task HandleDeleteCloudGroupingTemplateAsync(JObject messageData) => DeleteCloudGroupingTemplate(messageData);

        private Task HandleDuplicateCloudGroupingTemplateAsync(JObject messageData) => DuplicateCloudGroupingTemplate(messageData);

        /// <summary>
        /// The mode defaults to the current view's mode; a missing scope falls back to the current
        /// source in RefreshCloudTemplateListAsync.
        /// </summary>
        private Task HandleListCloudGroupingTemplatesAsync(JObject messageData) =>
            RefreshCloudTemplateListAsync(messageData?["isDrawingMode"]?.Value<bool>() ?? IsActiveDrawingView(), messageData?["scope"]?.Value<string>());

        /// <summary>The templates of the scope (default - the current source) go to the page; errors as GroupingTemplateError</summary>
        private async Task RefreshCloudTemplateListAsync(bool isDrawingMode, string scope = null)
        {
            var source = NavigatorCloudSettingsHelper.NormalizeSource(scope ?? _groupingTemplateSource);
            // A non-cloud scope returns quietly without sending anything.
            if (!NavigatorCloudSettingsHelper.IsCloudSource(source)) return;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the reply is sent from
                // the thread that started the refresh.
                var templates = await _cloudSync.ListCloudAsync(source, isDrawingMode, CancellationToken.None).ConfigureAwait(true);
                SendMessageToWebView("CloudGroupingTemplates", new
                {
                    scope = source,
                    isDrawingMode,
                    templates,
                    activeCloudId = GetActiveCloudTemplateId(isDrawingMode),
                    sessionStatus = NavigatorCloudSettingsHelper.GetSessionStatus()
                });
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "RefreshCloudTemplateList");
                SendMessageToWebView("GroupingTemplateError", new { message = ex.Message });
            }
        }

        /// <summary>The cloud template becomes the active one of its mode; the tree is rebuilt with it</summary>
        private async Task ApplyCloudTemplateCoreAsync(string id, string scope, bool isDrawingMode, bool rebuildTree)
        {
            // No catch here; a failed fetch leaves the cached body, etag, owner and persisted id
            // as they were and passes the exception to the caller.
            var (body, displayName, etag, ownerLogin) = await _cloudSync.GetCloudAsync(id, scope, CancellationToken.None).ConfigureAwait(true);
            // The body is cached before the rebuild, so ResolveActiveGroupingConfig finds it set
            // and does not fetch it again.
            _activeCloudTemplateBody = body;
            _activeCloudTemplateEtag = etag;
            _activeCloudTemplateOwnerLogin = ownerLogin;
            // The id is stored per mode while the body field serves both modes.
            PersistActiveCloudTemplateId(isDrawingMode, id);
            SendMessageToWebView("CloudGroupingTemplateApplied", new { id, scope, isDrawingMode, displayName, etag, template = body });
            // The page learns of the applied template before the tree is rebuilt with it.
            if (rebuildTree) RefreshNavigatorAfterTemplateMutation(isDrawingMode, id);
        }

        #endregion
    }
}
