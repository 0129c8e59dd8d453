/*
 * Handles the column-template and property-title messages from the embedded web UI, and sets up
 * the single Object Manager window: construction, pushing session settings, hotkeys and the script
 * host object. TryHandleColumnTemplateMessage turns the payload into a JToken and routes it by key
 * to a handler. It also sets asyncOwnsJobDone when a personal or org scope means the handler sends
 * its own completion notice later. The handlers shown here report failure by clearing
 * successResult and adding text to resultMessage, and send data back with SendMessage. GetInstance
 * creates or reactivates the one window, and configured hotkeys come back as WM_HOTKEY and are
 * forwarded to the UI as button clicks.
 */
using Velveren.Common;
using Velveren.Geometry;
using Velveren.Interface;
using RenteVo.ObjectManager.Model;
using RenteVo.ObjectManager.Services;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;

namespace RenteVo.ObjectManager
{
    public partial class ObjectManagerWeb : WebForm
    {
        /// <summary>
        /// Needs a non-blank "id". If either the metadata or the exported JSON is missing, it fails
        /// with the same "template not found" message. On success the UI gets the JSON and a
        /// suggested file name: a template named "My Cols" gives "om-columns-my-cols.json".
        /// </summary>
        private void HandleExportColumnTemplate(JToken data, ref bool successResult, List<string> resultMessage)
        {
            var id = data?["id"]?.ToString();
            if (string.IsNullOrWhiteSpace(id))
            {
                successResult = false;
                resultMessage.Add("Не выбран шаблон");
                return;
            }

            // Both lookups run before the check, so a missing entry on either side takes the same
            // failure branch.
            var meta = _columnTemplates.GetById(id);
            var json = _columnTemplates.ExportTemplate(id);
            if (string.IsNullOrEmpty(json) || meta == null)
            {
                successResult = false;
                resultMessage.Add("Шаблон не найден");
                return;
            }

            SendMessage("ColumnTemplateExported", new JObject
            {
                ["id"] = id,
                ["fileName"] = "om-columns-" + MakeColumnTemplateFileSlug(meta.Name) + ".json",
                ["json"] = json
            });
        }

        /// <summary>
        /// The raw "json" text, which may be null, goes straight to the provider, and a null result
        /// is reported as a bad file format.
        /// </summary>
        private void HandleImportColumnTemplate(JToken data, ref bool successResult, List<string> resultMessage)
        {
            var json = data?["json"]?.ToString();
            var imported = _columnTemplates.ImportTemplate(json);
            if (imported == null)
            {
                successResult = false;
                resultMessage.Add("Не удалось импортировать шаблон: неверный формат файла");
                return;
            }

            // The imported columns become the active session columns under the local scope before
            // the UI is told about the new template.
            ApplyColumnsToSession(imported.Columns, imported.Id, "local");
            resultMessage.Add("Импортирован шаблон «" + imported.Name + "»");
            SendMessage("ColumnTemplateImported", new JObject
            {
                ["id"] = imported.Id,
                ["name"] = imported.Name,
                ["scope"] = "local",
                ["columns"] = LocalColumnTemplateProvider.CloneColumns(imported.Columns)
            });
        }

        /// <summary>
        /// Trims and lowercases the name, turns every non-letter and non-digit into '-', strips
        /// edge hyphens, collapses runs and cuts the result to 48 characters. Non-Latin letters
        /// pass IsLetterOrDigit and are kept. Example: "A/B  C!" becomes "a-b--c-", then "a-b--c"
        /// after the trim, then "a-b-c".
        /// </summary>
        private static string MakeColumnTemplateFileSlug(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "template";
            var s = new string(name
                .Trim()
                .ToLowerInvariant()
                .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')
                .ToArray())
                .Trim('-');
            // A loop is needed because one Replace pass turns "---" into "--", not "-".
            while (s.Contains("--"))
                s = s.Replace("--", "-");
            // A name made only of symbols, such as "***", would otherwise end up as an empty slug.
            if (string.IsNullOrWhiteSpace(s))
                s = "template";
            const int maxLen = 48;
            // Cutting at 48 can leave a hyphen at the end, so it is trimmed again.
            if (s.Length > maxLen)
                s = s.Substring(0, maxLen).Trim('-');
            return s;
        }

        /// <summary>
        /// Every branch sends a "ProjectPropertyTitles" message: no project, empty selection,
        /// success and exception. The UI therefore always gets an answer, with emptySelection
        /// telling it whether the titles are usable.
        /// </summary>
        private void HandleGetProjectPropertyTitles(ref bool successResult, List<string> resultMessage)
        {
            try
            {
                var import = _handling?.import;
                if (import == null || !import.HasProject())
                {
                    SendMessage("ProjectPropertyTitles", new JObject
                    {
                        ["titles"] = new JArray(),
                        ["emptySelection"] = true,
                        ["hint"] = "Нет открытого проекта"
                    });
                    return;
                }

                var selected = import.GetSelectedObjects();
                // Non-positive ids and duplicates are dropped, and a null selection counts as
                // empty.
                var ids = selected?.Where(i => i > 0).Distinct().ToList() ?? new List<int>();
                if (ids.Count == 0)
                {
                    SendMessage("ProjectPropertyTitles", new JObject
                    {
                        ["titles"] = new JArray(),
                        ["emptySelection"] = true,
                        ["hint"] = "Нет выделения. Выделите объекты и нажмите «Актуализировать»."
                    });
                    return;
                }

                var titles = CollectPropertyTitlesFromSelection(import, ids);
                // The list always holds the added "ID" entry, so a count of 1 means no real
                // properties, and the shown count leaves it out. Example: 5 titles from 3 objects
                // gives "Свойств: 4 (объектов: 3)".
                var hint = titles.Count <= 1
                    ? "У выделенных объектов нет свойств для колонок"
                    : $"Свойств: {titles.Count - 1} (объектов: {ids.Count})";
                SendMessage("ProjectPropertyTitles", new JObject
                {
                    ["titles"] = titles,
                    ["emptySelection"] = false,
                    ["selectionCount"] = ids.Count,
                    ["hint"] = hint
                });
            }
            catch (Exception ex)
            {
                // The exception is logged, marks the call as failed and is also shown to the user
                // as the hint text.
                _logger.Warn(ex, "GetProjectPropertyTitles");
                successResult = false;
                resultMessage.Add(ex.Message);
                SendMessage("ProjectPropertyTitles", new JObject
                {
                    ["titles"] = new JArray(),
                    ["emptySelection"] = true,
                    ["hint"] = ex.Message
                });
            }
        }

        /// <summary>
        /// Собирает названия свойств выделенных объектов (из кэша выделения или с чтением свойств без портов).
        /// </summary>
        private JArray CollectPropertyTitlesFromSelection(Velveren.Import.Renga.App import, List<int> ids)
        {
            // Entries are keyed by the trimmed name without regard to case, so "Mass" and "mass "
            // become one entry. The title and GUID kept are from the first occurrence met.
            var byName = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            // Blank names are ignored, and later duplicates never overwrite an earlier entry.
            void Add(string name, string title, string id = "")
            {
                if (string.IsNullOrWhiteSpace(name))
                    return;
                var key = name.Trim();
                if (byName.ContainsKey(key))
                    return;
                byName[key] = new JObject { ["name"] = key, ["title"] = title?.Trim() ?? "", ["id"] = id ?? "" };
            }

            // Added first, so it is present even when no object has properties. In the output it
            // is sorted by its title "Id" with the others, not kept at the front.
            Add("ID", "Id");

            // Only the first MaxSelectionPropertyScan ids are read, so properties found only on
            // later objects are not listed. The hint still reports the full selection count.
            var scanIds = ids.Count > MaxSelectionPropertyScan
                ? ids.Take(MaxSelectionPropertyScan).ToList()
                : ids;

            List<Mesh> meshes = null;
            try
            {
                // The cached selection is reused only if it covers every scanned id and at least
                // one cached mesh has properties. Any error while reading the cache falls through
                // to a fresh read.
                var cached = _handling?.selectedMeshes?.ToList();
                if (cached != null && cached.Count > 0)
                {
                    var cachedIds = new HashSet<int>(cached.Select(m => m.id));
                    // The properties check applies to any cached mesh, not just the scanned ones.
                    if (scanIds.All(id => cachedIds.Contains(id))
                        && cached.Any(m => m.properties != null && m.properties.Count > 0))
                        meshes = cached.Where(m => scanIds.Contains(m.id)).ToList();
                }
            }
            catch
            {
                meshes = null;
            }

            // The fresh read asks for properties without ports or styles, and a null result is
            // treated as an empty list.
            meshes ??= import.GetMeshesWithParamById(
                scanIds,
                withPropParam: true,
                withPorts: false,
                withStyles: false) ?? new List<Mesh>();

            foreach (var m in meshes)
            {
                if (m?.properties == null)
                    continue;
                foreach (var p in m.properties)
                {
                    if (string.IsNullOrWhiteSpace(p.Name))
                        continue;
                    // An empty GUID is stored as an empty id string instead of zeros.
                    var id = p.Id != Guid.Empty ? p.Id.ToString("D") : "";
                    Add(p.Name, p.Name, id);
                }
            }

            // Output is sorted by title in the current culture, ignoring case.
            return new JArray(byName.Values.OrderBy(t => t["title"]?.ToString() ?? "", StringComparer.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Any value other than "tree", including null, maps to "table".
        /// </summary>
        private static string NormalizeViewMode(string mode)
        {
            if (string.Equals(mode, "tree", StringComparison.OrdinalIgnoreCase))
                return "tree";
            return "table";
        }

        /// <summary>
        /// Any value other than "hierarchy", including null, maps to "full".
        /// </summary>
        private static string NormalizeGraphKind(string kind)
        {
            if (string.Equals(kind, "hierarchy", StringComparison.OrdinalIgnoreCase))
                return "hierarchy";
            return "full";
        }

        /// <summary>
        /// Null or unknown scopes map to "local", so they never set the asynchronous completion
        /// flag below.
        /// </summary>
        private static string NormalizeTemplateScope(string scope)
        {
            if (string.Equals(scope, "personal", StringComparison.OrdinalIgnoreCase))
                return "personal";
            if (string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase))
                return "org";
            return "local";
        }

        /// <returns>True, если сообщение относится к шаблонам колонок; asyncOwnsJobDone — jobDone отправляется асинхронно внутри (облачные шаблоны).</returns>
        private bool TryHandleColumnTemplateMessage(string key, object data, ref bool successResult, List<string> resultMessage, out bool asyncOwnsJobDone)
        {
            // Each case sets the flag from the payload before calling its handler. True means the
            // handler reports completion asynchronously, not the caller. Keys not listed return
            // false and the flag stays false.
            asyncOwnsJobDone = false;
            JToken jt = null;
            if (data != null)
            {
                try
                {
                    // A JToken payload is used as it is. Otherwise its string form is parsed as
                    // JSON, and if that fails the object is serialized with FromObject.
                    jt = data as JToken ?? JToken.Parse(data.ToString());
                }
                catch
                {
                    jt = JToken.FromObject(data);
                }
            }

            switch (key)
            {
                case "SetViewMode":
                    // This handler gets the raw data, not the parsed token.
                    HandleSetViewMode(data);
                    return true;
                case "ListColumnTemplates":
                {
                    // With no scope in the payload, the configured columnTemplateScope is used.
                    // Both missing means local, so the flag stays false.
                    var scope = jt?["scope"]?.ToString() ?? _config.ConfigObject?.columnTemplateScope;
                    if (NormalizeTemplateScope(scope) != "local")
                        asyncOwnsJobDone = true;
                    HandleListColumnTemplates(jt);
                    return true;
                }
                case "ApplyColumnTemplate":
                {
                    var scope = NormalizeTemplateScope(jt?["scope"]?.ToString());
                    var id = jt?["id"]?.ToString();
                    var hasColumns = jt?["columns"] != null;
                    // The flag is set only for a non-local template named by id with no inline
                    // columns. If the payload already carries columns, the flag stays false.
                    if (scope != "local" && !string.IsNullOrWhiteSpace(id) && !hasColumns)
                        asyncOwnsJobDone = true;
                    HandleApplyColumnTemplate(jt, ref successResult, resultMessage);
                    return true;
                }
                case "LoadColumnTemplateBody":
                    // Here the handler sets the flag itself through its out parameter.
                    HandleLoadColumnTemplateBody(jt, ref successResult, resultMessage, out asyncOwnsJobDone);
                    return true;
                case "SaveColumnTemplate":
                {
                    var scope = NormalizeTemplateScope(jt?["scope"]?.ToString());
                    // Columns are taken as a JArray or converted to one. The flag is set only for
                    // a non-local save that actually has columns.
                    var cols = jt?["columns"] as JArray ?? (jt?["columns"] != null ? JArray.FromObject(jt["columns"]) : null);
                    if (scope != "local" && cols != null)
                        asyncOwnsJobDone = true;
                    HandleSaveColumnTemplate(jt, ref successResult, resultMessage);
                    return true;
                }
                case "DeleteColumnTemplate":
                {
                    var scope = NormalizeTemplateScope(jt?["scope"]?.ToString());
                    var id = jt?["id"]?.ToString();
                    // A non-local delete without an id leaves the flag false.
                    if (scope != "local" && !string.IsNullOrWhiteSpace(id))
                        asyncOwnsJobDone = true;
                    HandleDeleteColumnTemplate(jt, ref successResult, resultMessage);
                    return true;
                }
                case "MoveColumnTemplateToCloud":
                {
                    var id = jt?["id"]?.ToString();
                    // targetScope takes priority over scope. If both are missing the scope
                    // normalizes to local and the flag stays false.
                    var targetScope = jt?["targetScope"]?.ToString() ?? jt?["scope"]?.ToString();
                    var scope = NormalizeTemplateScope(targetScope);
                    if (!string.IsNullOrWhiteSpace(id) && scope != "local")
                        asyncOwnsJobDone = true;
                    HandleMoveColumnTemplateToCloud(jt, ref successResult, resultMessage);
                    return true;
                }
                // Export, import and property titles finish synchronously, so the flag stays false
                // for them.
                case "ExportColumnTemplate":
                    HandleExportColumnTemplate(jt, ref successResult, resultMessage);
                    return true;
                case "ImportColumnTemplate":
                    HandleImportColumnTemplate(jt, ref successResult, resultMessage);
                    return true;
                case "GetProjectPropertyTitles":
                    HandleGetProjectPropertyTitles(ref successResult, resultMessage);
                    return true;
                // False tells the caller the key is not a template message and should be handled
                // elsewhere.
                default:
                    return false;
            }
        }

        /// <inheritdoc />
        protected override bool HideWindowOnCloseKeepWebView => true;

        /// <inheritdoc />
        protected override bool PinZiqquratWindowChrome => true;

        /// <inheritdoc />
        protected override bool UseCoreWebView2Controller => true;

        /// <inheritdoc />
        protected override string NativeWindowIconFile => "obnobex-logo.ico";

        /// <inheritdoc />
        protected override string FramelessTitlebarBrand => "obnobex";

        /// <summary>
        /// Reads the shared configuration singleton on each access.
        /// </summary>
        private Configuration<Config> _config => Configuration<Config>.Instance;
        public static ObjectManagerWeb Instance => _instance;

        /// <summary>
        /// Unlike GetInstance, this never creates a window; it returns null when none exists or the
        /// existing one is disposed.
        /// </summary>
        public static ObjectManagerWeb GetInstanceIfExists()
        {
            if (_instance == null || _instance.IsDisposed)
                return null;
            return _instance;
        }
        /// <summary>
        /// Creates a new window when none is usable. Otherwise it restores a minimized window,
        /// brings it forward and pushes fresh session settings. A new window pushes them from its
        /// Shown handler instead.
        /// </summary>
        public static ObjectManagerWeb GetInstance()
        {
            if (_instance == null || _instance.IsDisposed)
                _instance = new ObjectManagerWeb();
            else
            {
                // Свёрнутое окно разворачиваем перед активацией.
                if (_instance.WindowState == FormWindowState.Minimized)
                {
                    _instance.WindowState = FormWindowState.Normal;
                }

                _instance.Activate();
                _instance.PushSessionAfterOrgRefresh();
            }
            return _instance;
        }
        /// <summary>
        /// Checks only that a live instance exists, not whether it is visible.
        /// </summary>
        public static bool isShow()
        {
            if (_instance != null && !_instance.IsDisposed)
                return true;
            return false;
        }
        /// <summary>
        /// Local template store used by export, import and the session column handling.
        /// </summary>
        private readonly LocalColumnTemplateProvider _columnTemplates = new();
        private readonly BamCatalogService _bamCatalog = new();
        /// <summary>Все выведенные строки (без фильтра дерева); фильтр по раскрытию — в <see cref="BuildSummaryTreeNodes"/>.</summary>
        private List<Dictionary<string, object>> _tableItems = new List<Dictionary<string, object>>();
        /// <summary>Снимок строк по ID объекта (родитель + потомки), пересоздаётся в BuildSummaryTreeNodes.</summary>
        private readonly Dictionary<int, Dictionary<string, object>> _tableRowsById = new Dictionary<int, Dictionary<string, object>>();
        /// <summary>Обратный индекс: уникальный GUID объекта → ID объекта Renga.</summary>
        private readonly Dictionary<Guid, int> _tableUidToId = new Dictionary<Guid, int>();
        /// <summary>Ключ группы для строки по ID объекта.</summary>
        private readonly Dictionary<int, string> _leafGroupKey = new Dictionary<int, string>();
        private List<string> _tableHeaders = new List<string>();
        /// <summary>Агрегации итоговой строки по имени поля.</summary>
        private Dictionary<string, (string Kind, int? DecimalPlaces)> _tableCalcByField =
            new Dictionary<string, (string Kind, int? DecimalPlaces)>(StringComparer.Ordinal);
        /// <summary>
        /// Numeric HotKeysActions values for the hotkeys recognised by InitHotKeys.
        /// </summary>
        private List<int> _registeredActions = new List<int>();
        /// <summary>
        /// Hotkeys recognised from the config, which InitializeWebView2 passes to the page through
        /// the host form object.
        /// </summary>
        private List<HotkeyInfo> _activeHotkeys = new List<HotkeyInfo>();

        /// <summary>Кэш портов по id объекта.</summary>
        private readonly Dictionary<int, List<Velveren.Geometry.Port>> _graphPortCache = new Dictionary<int, List<Velveren.Geometry.Port>>();
        private readonly Dictionary<int, IReadOnlyCollection<int>> _routeMembersCache = new Dictionary<int, IReadOnlyCollection<int>>();
        private readonly System.Diagnostics.Stopwatch _membersWatch = new System.Diagnostics.Stopwatch();
        private readonly System.Diagnostics.Stopwatch _portWatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// До этого момента <see cref="import_ObjectsAddedOrRemoved"/> игнорирует структурную ветку,
        /// потому что её вызвал сам Менеджер.
        /// </summary>
        private DateTime _ownStructOpUntil = DateTime.MinValue;

        /// <summary>
        /// Измеряет длительность полного прохода <see cref="PackWebView2"/>.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _fullReloadWatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Конструктор
        /// </summary>
        private ObjectManagerWeb() : base(10000)
        {
            // The start URL and the registered embedded source use the same tool id and UI path,
            // so the page loads from the assembly's resources.
            StartURL = Velveren.Common.EmbeddedUiResources.BuildEmbeddedVirtualUrl(PluginToolId, PluginUiPath);
            RegisterEmbeddedUiSource(Assembly.GetExecutingAssembly(), PluginToolId, PluginUiPath);
            _handling = Handling.GetInstance();
            // Selection changes from the shared handling instance arrive in MeshesChanged for the
            // lifetime of the window.
            _handling.selectedMeshes.CollectionChanged += MeshesChanged;

            InitializeComponent();
            Name = "ObjectManagerWeb";
            Text = ObjectManagerTitle;

            // Window placement is restored from config before the WebView starts.
            LoadWindowProperty(_config, false);
            // The returned task is not awaited, so the host object may be registered after the
            // constructor returns.
            InitializeWebView2();
            InitHotKeys(_config.ConfigObject);
            InitBamCatalog();

            // Host session changes and the first showing of the window both push session settings
            // to the UI.
            ZigguratDesktopSession.Instance.SessionChanged += OnHostZigguratSessionChanged;
            Shown += (_, _) => PushSessionAfterOrgRefresh();
        }

        /// <summary>
        /// Обновляет список организаций и отправляет настройки сессии в UI (в потоке формы).
        /// </summary>
        private void PushSessionAfterOrgRefresh()
        {
            try
            {
                // Calls from other threads are queued to the form thread and skipped once the form
                // is disposed. The catch covers the marshalling step, and errors inside the async
                // refresh stay in the discarded task.
                if (InvokeRequired)
                {
                    if (!IsDisposed)
                        BeginInvoke(new Action(() => PushSessionAfterOrgRefreshAsync()));
                    return;
                }

                _ = PushSessionAfterOrgRefreshAsync();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "ObjectManagerWeb: push session after org refresh failed");
            }
        }

        private async Task PushSessionAfterOrgRefreshAsync()
        {
            // Organizations are refreshed before settings are sent, so the settings carry the
            // updated list. ConfigureAwait(true) keeps both steps on the form thread.
            await RefreshZigguratOrganizationsForUiAsync().ConfigureAwait(true);
            await SendSessionSettingsAsync().ConfigureAwait(true);
        }

        /// <summary>Отправить настройки сессии в UI при смене сессии хоста.</summary>
        private void OnHostZigguratSessionChanged(object sender, EventArgs e)
        {
            try
            {
                // Off the form thread, the handler re-queues itself with the same arguments on the
                // form thread.
                if (InvokeRequired)
                {
                    if (!IsDisposed)
                        BeginInvoke(new Action(() => OnHostZigguratSessionChanged(sender, e)));
                    return;
                }

                _ = SendSessionSettingsAsync();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "ObjectManagerWeb: host session push failed");
            }
        }

        /// <inheritdoc />
        public override Task ApplyHostSessionAsync()
        {
            // Off the form thread, this returns a completed task right after queuing the send, so
            // awaiting it does not wait for delivery. On the form thread it returns the real send
            // task.
            if (InvokeRequired)
            {
                if (!IsDisposed)
                    BeginInvoke(new Action(() => _ = SendSessionSettingsAsync()));

                return Task.CompletedTask;
            }

            return SendSessionSettingsAsync();
        }

        private void InitBamCatalog()
        {
            // The local catalog file is created if needed and loaded synchronously, so the catalog
            // is usable without a network. A configured URL sync then runs in the background and
            // is not awaited.
            _bamCatalog.EnsureLocalFile();
            _bamCatalog.LoadFromDisk();
            var url = _config.ConfigObject?.bamCatalog?.Url;
            if (!string.IsNullOrWhiteSpace(url))
                _ = Task.Run(async () => await _bamCatalog.TrySyncFromUrlAsync(url).ConfigureAwait(false));
        }

        /// <summary>
        /// Only the action strings "SetDev" and "SetMemory" are recognised, compared
        /// case-sensitively. Any other action maps to Nothing and is dropped.
        /// </summary>
        private void InitHotKeys(Config config)
        {
            _logger.Info("Инициализация горячих клавиш");
            _activeHotkeys.Clear();
            if (config?.Hotkeys != null)
            {
                foreach (var hotkey in config.Hotkeys)
                {
                    HotKeysActions hkAction = HotKeysActions.Nothing;
                    switch (hotkey.action)
                    {
                        case "SetDev":
                            hkAction = HotKeysActions.SetDev;
                            break;
                        case "SetMemory":
                            hkAction = HotKeysActions.SetMemory;
                            break;
                    }
                    if (hkAction != HotKeysActions.Nothing)
                    {
                        _registeredActions.Add((int)hkAction);
                        _activeHotkeys.Add(new HotkeyInfo
                        {
                            Action = hotkey.action,
                            Modifier = hotkey.modifier,
                            Key = hotkey.key
                        });
                    }
                }
            }
            // Reading Handle forces the window handle to exist before NumeratorHotkeys.Ensure
            // runs.
            var _ = Handle;
            NumeratorHotkeys.Ensure(activateNumerationOnCommands: false);
        }

        /// <summary>
        /// Turns the two numerator actions into "ButtonClick" messages, "setNext" and "setMemory",
        /// for the page. Other actions do nothing.
        /// </summary>
        internal void DispatchNumeratorHotkey(HotKeysActions action)
        {
            switch (action)
            {
                case HotKeysActions.SetDev:
                    _logger.Info("Обработка горячих клавиш SetDev");
                    SendMessage("ButtonClick", "setNext");
                    break;
                case HotKeysActions.SetMemory:
                    _logger.Info("Обработка горячих клавиш SetMemory");
                    SendMessage("ButtonClick", "setMemory");
                    break;
            }
        }

        /// <summary>
        /// Обработка WM_HOTKEY для действий нумератора через <see cref="DispatchNumeratorHotkey"/>.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == MessageConstants.WM_HOTKEY)
            {
                // WParam carries the hotkey id, read as a HotKeysActions value. Only the two
                // numerator actions are forwarded, and every message still goes to base.WndProc
                // afterwards.
                var action = (HotKeysActions)m.WParam.ToInt32();
                if (action is HotKeysActions.SetDev or HotKeysActions.SetMemory)
                    DispatchNumeratorHotkey(action);
            }

            base.WndProc(ref m);
        }

        /// <inheritdoc />
        protected override async Task InitializeWebView2()
        {
            // Base initialization runs first so ActiveCoreWebView2 exists. If it is still null,
            // the host object is not registered.
            await base.InitializeWebView2();

            var form = new RenteVo.ObjectManager.Model.Form();

            //Меню
            var menu = GetRowMenu();
            form.Menu = menu;
            form.Hotkeys = _activeHotkeys;
            // The page script reaches the row menu and the active hotkeys under the name
            // "modelObjectManagerForm".
            ActiveCoreWebView2?.AddHostObjectToScript("modelObjectManagerForm", form);
        }
    }
}
