/*
 * Handles messages from the object manager's web page and builds the table data sent back to it. A
 * page message is parsed, offered first to the column template handler, then dispatched by name to
 * Handling operations. Results become a toast, and JobDone closes the request unless an async
 * handler sends it itself. Table pushes group meshes into cabinet, line and group rows, add the
 * graph and device analysis, and keep a snapshot of rows, ids and columns that
 * TryApplyJournalEditedUniqueIds later uses to patch single rows.
 */
using System.Collections.Specialized;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Common;
using Velveren.Geometry;
using RenteVo.ObjectManager.Model;
using RenteVo.ObjectManager.Services;

namespace RenteVo.ObjectManager
{
    // Недостающие члены окна менеджера объектов: разбор сообщений страницы и сборка таблицы,
    // написаны по вызовам из ObjectManagerWeb*.cs и Handling*.cs
    public partial class ObjectManagerWeb
    {
        /// <summary>
        /// Unsubscribing before subscribing leaves only one closing handler attached, so the
        /// WebForm closing logic does not run a second time.
        /// </summary>
        private void InitializeComponent()
        {
            ClientSize = new System.Drawing.Size(1200, 760);
            StartPosition = FormStartPosition.CenterScreen;
            // ObjectManagerWeb_FormClosing сам вызывает обработчик WebForm
            FormClosing -= WebForm_FormClosing;
            FormClosing += ObjectManagerWeb_FormClosing;
        }

        /// <summary>
        /// Страница загружена: ей уходят настройки сессии и текущее выделение (до загрузки окно
        /// слать их не может)
        /// </summary>
        protected override void OnPluginNavigationCompleted(Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Not awaited, so the selection below is pushed without waiting for the settings to be
            // sent.
            _ = SendSessionSettingsAsync();
            List<Mesh> meshes;
            // The selection is copied under the same lock on currentIds that MeshesChanged uses,
            // so the push works on a fixed list.
            lock (_handling.currentIds) meshes = _handling.selectedMeshes.ToList();
            PushMeshesToUi(meshes, "selection");
        }

        /// <summary>
        /// Сообщение страницы {Name, Data, RequestId} уходит своему обработчику; обработчик отвечает
        /// своими сообщениями, ошибки - уведомлением, затем JobDone
        /// </summary>
        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            WebViewMessage message;
            // Unparsable messages are logged and dropped; like nameless ones, they get neither a
            // toast nor JobDone.
            try { message = JsonConvert.DeserializeObject<WebViewMessage>(webMessageAsJson); }
            catch (JsonException ex)
            {
                _logger.Warn(ex, "ObjectManager: сообщение страницы не разобрано");
                return;
            }
            if (message == null || string.IsNullOrWhiteSpace(message.Name)) return;

            bool successResult = true;
            var resultMessage = new List<string>();
            // Set by the template handler when it finishes asynchronously and sends JobDone
            // itself.
            bool asyncOwnsJobDone = false;
            var data = message.Data;
            try
            {
                // Column template messages are tried first; only names that handler does not take
                // reach DispatchPageMessage.
                if (!TryHandleColumnTemplateMessage(message.Name, data, ref successResult, resultMessage, out asyncOwnsJobDone))
                    successResult = DispatchPageMessage(message.Name, data, resultMessage);
            }
            catch (Exception ex)
            {
                // An exception from either handler becomes a failed result whose toast text is the
                // exception message.
                _logger.Error(ex, "ObjectManager: ошибка обработки {0}", message.Name);
                successResult = false;
                resultMessage.Add(ex.Message);
            }
            // A toast is shown only when some handler added text; failures are shown as warnings.
            if (resultMessage.Count > 0)
                SendOmNotify(ObjectManagerTitle, successResult ? "body" : "warning", resultMessage);
            // JobDone follows every dispatched message, success or failure, unless the async
            // template handler owns it.
            if (!asyncOwnsJobDone)
                SendMessageJobDone();
        }

        /// <summary>
        /// A value that is already a JToken is used as is, other objects are converted, and null
        /// stays null.
        /// </summary>
        private static JToken Token(object data) => data as JToken ?? (data == null ? null : JToken.FromObject(data));

        /// <summary>
        /// Null data gives default(T), so callers check for null themselves.
        /// </summary>
        private static T Data<T>(object data) => Token(data) is JToken t ? t.ToObject<T>() : default;

        /// <summary>
        /// Keeps positive ids without duplicates, and anything unparsable gives an empty list; e.g.
        /// [3, "3", "x", 0, 5] parses to 3, 3, 0, 0, 5 and ends as 3, 5.
        /// </summary>
        private List<int> IdsOrSelection(object data) =>
            ParseIntIdList(data)?.Where(i => i > 0).Distinct().ToList() is { Count: > 0 } ids ? ids : new List<int>();

        private bool DispatchPageMessage(string name, object data, List<string> resultMessage)
        {
            // Returns the success flag for the toast; cases add their own text where they report
            // counts or failures.
            switch (name)
            {
                // Таблица
                case "LoadProjectMeshesToTable": LoadProjectMeshesToTable(); return true;
                // After the host selection action runs, the table is refreshed from the new
                // selection.
                case "SelectionAction": _handling.SelectionAction(null, EventArgs.Empty); PushMeshesToUi(_handling.selectedMeshes.ToList(), "selection"); return true;
                case "SetPropertyValue":
                {
                    var req = Data<PropertiesState>(data);
                    // A missing request or property gives false and the failure text, without
                    // calling Handling.
                    bool ok = req?.prop != null && _handling.SetPropertyValue(req.prop, req.ids, req.hideAfterSet);
                    if (!ok) resultMessage.Add("Свойства не записаны");
                    return ok;
                }
                case "SetMeshColumnValue":
                {
                    var req = Data<PropertyStateById>(data);
                    bool ok = req != null && _handling.SetMeshColumnValue(req.id, req.propertyName, req.propertyValue);
                    if (!ok) resultMessage.Add("Значение не записано");
                    return ok;
                }
                case "SetBamTypeForSelection":
                {
                    var req = Data<BamTypeSetRequest>(data);
                    // Allowed BAM types are resolved for the target meshes before writing and
                    // passed on to SetBamTypeForSelection; with no request, the id list is empty
                    // and ok is false.
                    var meshes = _handling.import.GetMeshesWithParamById(req?.ids ?? new List<int>(), true);
                    _handling.TryResolveBamTypesForMeshes(meshes, _bamCatalog, out string[] allowed);
                    bool ok = req != null && _handling.SetBamTypeForSelection(req.ids ?? new List<int>(), req.value, allowed);
                    if (!ok) resultMessage.Add("Тип БАМ не записан");
                    return ok;
                }
                // Анализы
                case "SyncNumberingOnePair":
                {
                    var req = Data<SyncPairRequest>(data);
                    // With no payload, req is null and the call throws; the catch in
                    // OnPluginWebMessageReceived reports it as a failed result.
                    _handling.SyncNumberingOnePair(req.DeviceId, req.ControlId, req.Direction);
                    return true;
                }
                case "ResolveAnalysisPairTargets":
                    // Analysis results go back as named messages; the case itself always reports
                    // success.
                    SendMessage("AnalysisPairTargets", _handling.ResolveAnalysisPairTargets(IdsOrSelection(data)));
                    return true;
                case "AnalyzeDeviceControlNumbering":
                    SendMessage("DeviceControlAnalysis", _handling.AnalyzeDeviceControlNumbering());
                    return true;
                case "AnalyzeRouteDirections":
                    SendMessage("RouteDirectionAnalysis", _handling.AnalyzeRouteDirections());
                    return true;
                case "GenerateSchemaOnDrawing":
                {
                    // No payload falls back to default generation parameters; the schema is drawn
                    // on the active view.
                    var p = Data<SchemaGenerateParams>(data) ?? new SchemaGenerateParams();
                    var result = new SchemaDrawingGenerator(_handling, new SchemaDataService(_handling))
                        .GenerateSchemaOnDrawing(p, _handling.import.GetActiveView());
                    SendMessage("SchemaGenerated", result);
                    // The result is always sent to the page; its Message becomes toast text only
                    // on failure.
                    if (!result.Success) resultMessage.Add(result.Message);
                    return result.Success;
                }
                // Правка трасс
                case "ConnectRoute": return HandleConnectRoute(data, resultMessage);
                case "ReconnectRoute": return HandleReconnectRoute(data, resultMessage);
                case "SwapRoutePorts": return HandleSwapRoutePorts(data, resultMessage);
                case "ReverseRoute": return HandleReverseRoute(data, resultMessage);
                case "DeleteObjects": return HandleDeleteObjects(data, resultMessage);
                case "ReconnectApplied": HandleReconnectApplied(); return true;
                // Меню строки (ActionName из GetRowMenu)
                case "Select": return _handling.SelectObjects(IdsOrSelection(data));
                case "SelectAndShow": return _handling.SelectAndShowObject(IdsOrSelection(data));
                // Only the first id is used; with none, FirstOrDefault passes 0.
                case "SelectLine": return _handling.SelectLineByObjId(IdsOrSelection(data).FirstOrDefault(), false) != null;
                case "SelectLineWithCables": return _handling.SelectLineByObjId(IdsOrSelection(data).FirstOrDefault(), true) != null;
                case "SelectBranch": return _handling.SelectBranchByObjId(IdsOrSelection(data).FirstOrDefault(), false) != null;
                case "SelectBranchWithComms": return _handling.SelectBranchByObjId(IdsOrSelection(data).FirstOrDefault(), true) != null;
                // Actions that return a count go through Done, which turns the count into the
                // toast text.
                case "FillRoutes": return Done(_handling.SetRouteData(IdsOrSelection(data)), "Заполнено трасс", resultMessage);
                case "DefineDivicePosition": return Done(_handling.SetRoomToMesh(IdsOrSelection(data)), "Помещения заданы объектам", resultMessage);
                case "ConnectDeviceControl": return Done(_handling.CopyPropertyFromObjsToCtrls(IdsOrSelection(data)), "Передано контролам", resultMessage);
                case "ConnectControlDevice": return Done(_handling.CopyPropertyFromCtrlsToObjs(IdsOrSelection(data)), "Передано устройствам", resultMessage);
                case "CopyNumberingFromTextToControls": return Done(_handling.CopyNumberingFromTextToControls(IdsOrSelection(data)), "Нумерация перенесена в контролы", resultMessage);
                case "CopyNumberingFromRoutesToElectricalLines":
                    // Only the updated count from the returned tuple is reported.
                    return Done(_handling.CopyNumberingFromRoutesToElectricalLines(IdsOrSelection(data)).updated, "Обновлено линий электросети", resultMessage);
            }
            // Unknown names are logged and reported as a failed command.
            _logger.Warn("ObjectManager: неизвестное сообщение страницы {0}", name);
            resultMessage.Add("Неизвестная команда: " + name);
            return false;
        }

        /// <summary>Итог действия с числом объектов; отрицательное число - ошибка</summary>
        private static bool Done(int count, string text, List<string> resultMessage)
        {
            // Zero counts as success, e.g. 0 filled routes gives "Заполнено трасс: 0"; -1 gives
            // the error text and false.
            resultMessage.Add(count < 0 ? "Ошибка выполнения" : $"{text}: {count}");
            return count >= 0;
        }

        /// <summary>
        /// Warnings stay open until closed; other statuses close by themselves.
        /// </summary>
        private void SendOmNotify(string title, string status, List<string> messages) =>
            SendMessageToast(title, status, messages, autoClose: status != "warning");

        private static List<int> ParseIntIdList(object data)
        {
            // Accepts an object with ids (or id when ids is absent), a single integer, or an
            // array; e.g. {"id": 7} gives [7]. Array items that are neither integers nor strings
            // are skipped, and strings that are not numbers become 0.
            var t = Token(data);
            if (t is JObject o) t = o["ids"] ?? o["id"];
            if (t == null) return null;
            if (t.Type == JTokenType.Integer) return new List<int> { t.Value<int>() };
            if (t is JArray a) return a.Where(x => x.Type == JTokenType.Integer || x.Type == JTokenType.String)
                .Select(x => int.TryParse(x.ToString(), out int v) ? v : 0).ToList();
            // Any other shape, such as a float or a string on its own, gives null.
            return null;
        }

        private static bool TryRowInt(Dictionary<string, object> row, string key, out int value)
        {
            value = 0;
            // The value goes through ToString, so boxed integers of any width and numeric strings
            // both parse; a null row, a missing key or a null value give false with value 0.
            return row != null && row.TryGetValue(key, out var v) && v != null && int.TryParse(v.ToString(), out value);
        }

        private void MeshesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // While the table shows the whole project, selection changes do not replace it; a
            // disposed window, or one without a handle yet, is skipped as well.
            if (_tableScopeProject || IsDisposed || !IsHandleCreated) return;
            List<Mesh> meshes;
            lock (_handling.currentIds) meshes = _handling.selectedMeshes.ToList();
            // The copy is taken on the calling thread, and the push runs on the UI thread, posted
            // with BeginInvoke when needed.
            if (InvokeRequired) BeginInvoke(new Action(() => PushMeshesToUi(meshes, "selection")));
            else PushMeshesToUi(meshes, "selection");
        }

        /// <summary>Все объекты проекта в таблицу</summary>
        private void LoadProjectMeshesToTable()
        {
            // Setting the scope flag stops MeshesChanged from overwriting the project table with
            // the selection.
            _tableScopeProject = true;
            // Times only the mesh fetch; the elapsed milliseconds go to the page as GetMeshesMs.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var meshes = _handling.import.GetMeshesWithParamById(null, true, true);
            PushMeshesToUi(meshes, "project", (int)sw.ElapsedMilliseconds);
        }

        /// <summary>Таблица (шкаф - линия - группа), граф и анализ объектов уходят на страницу</summary>
        private void PushMeshesToUi(List<Mesh> meshes, string scope, int? getMeshesMs = null)
        {
            // Without a live WebView nothing is built, and the previous snapshot stays in place.
            if (ActiveCoreWebView2 == null) return;
            var table = meshes ?? new List<Mesh>();
            _handling.CreateTree(table);
            var res = new Meshes { GetMeshesMs = getMeshesMs, Scope = scope };
            var cols = LoadColumnsOrEmpty();
            // With no configured columns, the table falls back to ID, NAME and TYPE.
            var neededNames = cols.Count > 0 ? cols.Select(c => c.Name).ToList() : new List<string> { "ID", "NAME", "TYPE" };
            res.Items = BuildCabLinGrpItems(table, neededNames, cols);
            res.Graph = GraphDtoBuilder.Build(table, MeshProp, scope);
            // The snapshot is taken from the same rows that are sent, so later journal patches
            // find the right parents.
            SnapshotTable(table, res.Items, neededNames, cols);
            foreach (var col in neededNames)
            {
                var rc = cols.FirstOrDefault(p => p.Name == col);
                // Configured columns use their settings; any other name gets a column titled by
                // the name, with a transliterated field.
                res.Columns.Add(rc != null ? ToUiColumn(rc) : new Model.Column { title = col, field = col.Transliterate() });
            }
            res.DeviceAnalysis = CalculateDeviceAnalysis(table);
            SendMessage("SelectedItems", res);
            // The graph is sent both inside SelectedItems and as its own GraphDto message.
            SendMessage("GraphDto", res.Graph);
        }

        private List<Column> LoadColumnsOrEmpty()
        {
            var json = _config.GetElementJson("Forms.ObjectManagerWeb.Columns");
            // Empty settings or unreadable JSON give no columns, which leads to the default column
            // set.
            if (string.IsNullOrWhiteSpace(json)) return new List<Column>();
            try { return JsonConvert.DeserializeObject<List<Column>>(json) ?? new List<Column>(); }
            catch (JsonException ex)
            {
                _logger.Warn(ex, "ObjectManager: колонки в настройках не разобраны");
                return new List<Column>();
            }
        }

        /// <summary>Значение свойства объекта по ключу синонимов ("cab", "lin", "grp"); "" - нет</summary>
        private string MeshProp(Mesh mesh, string key)
        {
            // An unknown synonym key or a mesh without properties gives an empty string, which
            // groups such meshes under an empty key.
            if (mesh?.properties == null || !_handling.sinonims.similary.TryGet(key, out var names)) return "";
            return mesh.properties.FirstOrDefault(p => names.Contains(p.Name)).Value?.ToString() ?? "";
        }

        /// <summary>
        /// Only columns with a TopCalc take part, keyed by transliterated name; when two columns
        /// share a key, the first one wins.
        /// </summary>
        private Dictionary<string, (string topCalc, int? prec)> CalcByField(List<Column> cols) =>
            cols.Where(c => !string.IsNullOrEmpty(c.TopCalc))
                .GroupBy(c => c.Name.Transliterate())
                .ToDictionary(g => g.Key, g => (g.First().TopCalc, ColumnPrecision(g.First())));

        /// <summary>
        /// Строки таблицы деревом: шкаф -> линия -> группа -> объекты. Группы получают
        /// отрицательные id, объекты - свои id
        /// </summary>
        private List<Dictionary<string, object>> BuildCabLinGrpItems(List<Mesh> table, List<string> headers, List<Column> cols)
        {
            var calc = CalcByField(cols);
            var items = new List<Dictionary<string, object>>();
            // Group rows count down from -1, so SnapshotTable can tell them from object rows,
            // which it takes as ids above zero.
            int nextGroupId = -1;
            var byCab = new Dictionary<string, Dictionary<string, Dictionary<string, List<Mesh>>>>();
            // Levels are left out; meshes without a cabinet, line or group value fall under the
            // empty key at that level.
            foreach (var m in table.Where(m => m.type != "level"))
            {
                string cab = MeshProp(m, "cab"), lin = MeshProp(m, "lin"), grp = MeshProp(m, "grp");
                if (!byCab.TryGetValue(cab, out var byLin)) byCab[cab] = byLin = new Dictionary<string, Dictionary<string, List<Mesh>>>();
                if (!byLin.TryGetValue(lin, out var byGrp)) byLin[lin] = byGrp = new Dictionary<string, List<Mesh>>();
                if (!byGrp.TryGetValue(grp, out var list)) byGrp[grp] = list = new List<Mesh>();
                list.Add(m);
            }
            foreach (var cab in SortedKeys(byCab))
            {
                // Cabinet and line rows are added as empty placeholders to hold their place above
                // their children. They are filled only after all their leaves are known, because
                // GroupRow totals over those leaves.
                int cabId = nextGroupId--;
                var cabRow = new Dictionary<string, object>();
                items.Add(cabRow);
                var cabLeaves = new List<Dictionary<string, object>>();
                foreach (var lin in SortedKeys(cab.Value))
                {
                    int linId = nextGroupId--;
                    var linRow = new Dictionary<string, object>();
                    items.Add(linRow);
                    var linLeaves = new List<Dictionary<string, object>>();
                    foreach (var grp in SortedKeys(lin.Value))
                    {
                        int grpId = nextGroupId--;
                        // Leaves take the group id as their parent; e.g. the first cabinet gets
                        // -1, its first line -2 and its first group -3, and the objects of that
                        // group point to -3.
                        var leaves = grp.Value.Select(m => MeshToRow(m, grpId, headers)).ToList();
                        items.Add(GroupRow(grpId, linId, GrpTitle(grp.Key), headers, leaves, calc));
                        items.AddRange(leaves);
                        linLeaves.AddRange(leaves);
                    }
                    // The line row totals all leaves of its groups, and the cabinet row below
                    // totals all leaves of its lines; cabinets have parent 0.
                    foreach (var kv in GroupRow(linId, cabId, LinTitle(lin.Key), headers, linLeaves, calc, isLineGroup: true)) linRow[kv.Key] = kv.Value;
                    cabLeaves.AddRange(linLeaves);
                }
                foreach (var kv in GroupRow(cabId, 0, CabTitle(cab.Key), headers, cabLeaves, calc)) cabRow[kv.Key] = kv.Value;
            }
            return items;
        }

        /// <summary>Запоминает выведенную таблицу: строки, индексы по id и uid, колонки</summary>
        private void SnapshotTable(List<Mesh> table, List<Dictionary<string, object>> items, List<string> headers, List<Column> cols)
        {
            // Replaces the previous snapshot whole: the id index holds group rows too, while the
            // leaf-to-group map keeps only rows with ids above zero.
            _tableItems = items;
            _tableRowsById.Clear();
            _tableUidToId.Clear();
            _leafGroupKey.Clear();
            foreach (var row in items)
                if (TryRowInt(row, "id", out int id))
                {
                    _tableRowsById[id] = row;
                    if (TryRowInt(row, "parentid", out int parent) && id > 0) _leafGroupKey[id] = parent.ToString();
                }
            // The uid index covers every mesh passed in, including levels that got no row.
            foreach (var m in table) _tableUidToId[m.uid] = m.id;
            _tableHeaders = headers;
            _tableCalcByField = CalcByField(cols).ToDictionary(kv => kv.Key, kv => (kv.Value.topCalc, kv.Value.prec));
        }

        /// <summary>
        /// Сводка по объектам таблицы: устройства DALI, контролы и прочие по имени; длина трасс
        /// </summary>
        private DeviceAnalysis CalculateDeviceAnalysis(List<Mesh> table)
        {
            var a = new DeviceAnalysis();
            // Rows group meshes by name, sorted by name, each with a count, its ids and a combined
            // BAM display value.
            List<DeviceAnalysisRow> Rows(IEnumerable<Mesh> meshes) => meshes.GroupBy(m => m.name)
                .Select(g => new DeviceAnalysisRow
                {
                    DeviceType = g.Key, Quantity = g.Count(), ObjectIds = g.Select(m => m.id).ToList(),
                    BamType = Handling.AggregateStringDisplay(g.Select(m => _handling.GetMeshPropertyBySynonym(m, "bam")))
                }).OrderBy(r => r.DeviceType).ToList();
            // Totals add up the counts and join the ids; they carry no BAM type.
            DeviceAnalysisRow Total(List<DeviceAnalysisRow> rows) => new DeviceAnalysisRow
                { DeviceType = "Итого", Quantity = rows.Sum(r => r.Quantity), ObjectIds = rows.SelectMany(r => r.ObjectIds).ToList() };
            // Routes and levels are left out of the counts. A mesh that is both a DALI device and
            // a control appears in both lists, and only meshes that are neither go to the other
            // rows.
            var objects = table.Where(m => m.type != "route" && m.type != "level").ToList();
            a.Rows = Rows(objects.Where(_handling.MeshIsDaliDevice));
            a.Total = Total(a.Rows);
            a.ControlRows = Rows(objects.Where(_handling.MeshIsControl));
            a.ControlTotal = Total(a.ControlRows);
            a.OtherRows = Rows(objects.Where(m => !_handling.MeshIsDaliDevice(m) && !_handling.MeshIsControl(m)));
            a.OtherTotal = Total(a.OtherRows);
            // The pair action is built from every table id, routes and levels included.
            a.PairAction = _handling.BuildAnalysisPairAction(table.Select(m => m.id).ToList());
            return a;
        }

        /// <summary>
        /// Изменённые в журнале объекты (по уникальным id), которые есть в таблице, перечитываются и
        /// их строки уходят на страницу (MeshesPatched). false - таблицы ещё нет
        /// </summary>
        internal bool TryApplyJournalEditedUniqueIds(List<string> uniqueIds)
        {
            // False means no table has been pushed yet, or the WebView is gone.
            if (ActiveCoreWebView2 == null || _tableHeaders.Count == 0) return false;
            // Unparsable uids and uids missing from the snapshot are dropped; if none remain,
            // nothing is sent but the call still returns true.
            var ids = uniqueIds.Select(u => Guid.TryParse(u, out var g) && _tableUidToId.TryGetValue(g, out int id) ? id : 0)
                .Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return true;
            var rows = new List<Dictionary<string, object>>();
            foreach (var m in _handling.import.GetMeshesWithParamById(ids, true))
            {
                // Each patched row keeps the parent of its previous row; a mesh with no previous
                // row gets parent 0.
                int parent = _tableRowsById.TryGetValue(m.id, out var old) && TryRowInt(old, "parentid", out int p) ? p : 0;
                var row = MeshToRow(m, parent, _tableHeaders);
                _tableRowsById[m.id] = row;
                rows.Add(row);
            }
            SendMessage("MeshesPatched", rows);
            return true;
        }
    }
}
