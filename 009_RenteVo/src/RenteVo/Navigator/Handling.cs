/*
 * Connects the Navigator window to the host and the message broker. The constructor opens the host
 * connection and registers the menu action that shows the window. InitBrokerClient then subscribes
 * to the project lifecycle, the window's pin and visibility requests, view changes and model
 * journal deltas. Each handler reaches the window through OnWindow, which does nothing when no
 * window exists. Requests are answered on a matching response topic. _idByUniqueId is filled when
 * the window asks for grouping, is read when the journal reports removed objects, and is cleared
 * whenever a project opens or closes.
 */
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Common;
using Velveren.Import;
using Velveren.Import.Renga;
using Velveren.Interface;

namespace RenteVo.Navigator
{
    /// <summary>
    /// Плагин «Навигатор»: пункт меню открывает окно NavigatorWeb (дерево объектов модели).
    /// Передает окну события проекта, смены вида и журнала модели; отвечает на запросы окна
    /// renga/request/navigator/setPinned|setVisibility через App.
    /// </summary>
    public class Handling : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set before the connection attempt, so GetInstance returns this object even when
        /// initialization failed.
        /// </summary>
        private static Handling _instance;

        private IMessageBroker _broker;
        private IDisposable _lifecycleSubscription;
        /// <summary>
        /// Remembers every topic subscription made through Subscribe so that Dispose can remove
        /// each one; the topic is stored lower-cased.
        /// </summary>
        private readonly List<(string Topic, Action<Message> Handler)> _subscriptions = new List<(string, Action<Message>)>();
        private readonly Velveren.Import.Renga.App _import;
        // UniqueId объектов дерева -> id: удаленный объект в журнале назван только UniqueId
        private readonly Dictionary<string, int> _idByUniqueId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static Handling GetInstance() => _instance;

        public Velveren.Import.Renga.App Import => _import;
        public IMessageBroker Broker => _broker;
        public List<RengaAction> Actions { get; set; }
        public byte MenuId { get; } = 1;

        public Handling(object parameter)
        {
            _instance = this;
            try
            {
                _import = new Velveren.Import.Renga.App();
                // When Open fails, the exception is logged by the catch below and Actions stays
                // null, so no menu item is registered.
                if (!_import.Open(new OpenParam { Mode = OpenMode.Plugin, Param = parameter }))
                    throw new Exception("Нет подключения к Renga");
                Actions = new List<RengaAction>
                {
                    new RengaAction("Навигатор", ActionRengaMenu.ObnobexPluginMenu, ActionRengaShowCase.Any,
                        ActionRengaViewType.AnyView, @"\Navigator.png", _ => Show(), 0, 999)
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Навигатор: ошибка инициализации");
            }
        }

        private void Show()
        {
            try
            {
                // Until InitBrokerClient has run, _broker is null and the statistics message is
                // skipped, but the window still opens.
                _broker?.Publish(new Message("renga/stat/Navigator/Show/", null));
                NavigatorWeb.GetInstance().ShowWithOwner(new IntPtr(_import.GetWindowHandle()));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Навигатор: окно не открылось");
            }
        }

        public void InitBrokerClient(IMessageBroker broker)
        {
            _broker = broker;
            // A repeated call disposes the earlier lifecycle subscription first, so lifecycle
            // callbacks are not delivered twice.
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = RengaProjectLifecycle.Subscribe(broker, this, "Навигатор");
            Subscribe("renga/request/navigator/setPinned", OnSetPinnedRequest);
            Subscribe("renga/request/navigator/setVisibility", OnSetVisibilityRequest);
            Subscribe("renga/event/view/changed", _ => OnWindow(w => w.SwitchViewTree()));
            Subscribe("renga/event/navigator/journalRawDelta", OnJournalRawDelta);
        }

        private void Subscribe(string topic, Action<Message> handler)
        {
            _broker.Subscribe(topic, handler);
            _subscriptions.Add((topic.ToLower(), handler));
        }

        public void Dispose()
        {
            _lifecycleSubscription?.Dispose();
            // _broker may still be null if InitBrokerClient never ran; the null-conditional then
            // skips unsubscribing.
            foreach (var (topic, handler) in _subscriptions) _broker?.Unsubscribe(topic, handler);
            _subscriptions.Clear();
            var window = NavigatorWeb.GetInstanceIfExists();
            if (window != null) window.Close();
        }

        /// <summary>Действие над открытым окном в его потоке; окна нет - ничего</summary>
        private static void OnWindow(Action<NavigatorWeb> action) =>
            RengaProjectLifecycle.RunOnForm(NavigatorWeb.GetInstanceIfExists(), action, "Навигатор: событие хоста");

        public void OnProjectBeforeClose() => OnWindow(w => w.SuspendForProjectClose());

        public void OnProjectClosed()
        {
            // Ids from the closed project must not resolve removed objects in a later journal
            // delta.
            _idByUniqueId.Clear();
            OnWindow(w => w.ClearTree());
        }

        public void OnProjectOpened(string filePath)
        {
            // The map is cleared here and refilled when the reloaded tree calls
            // ResolveNavigatorGrouping.
            _idByUniqueId.Clear();
            OnWindow(w =>
            {
                w.ReloadTree();
                w.ResumeMonitoringAfterProjectOpen();
            });
        }

        #region Host requests of the window

        private void OnSetPinnedRequest(Message message)
        {
            // A null payload is parsed as an empty object, so missing id lists reach the batch
            // call as null.
            var request = JObject.Parse(message.Payload ?? "{}");
            Reply("renga/response/navigator/setPinned", request, () =>
                _import.SetObjectsPinnedBatch(request["pinnedIds"]?.ToObject<List<int>>(), request["unpinnedIds"]?.ToObject<List<int>>()));
        }

        private void OnSetVisibilityRequest(Message message)
        {
            var request = JObject.Parse(message.Payload ?? "{}");
            Reply("renga/response/navigator/setVisibility", request, () =>
                _import.SetObjectsVisibilityBatch(request["visibleIds"]?.ToObject<List<int>>(), request["hiddenIds"]?.ToObject<List<int>>()));
        }

        /// <summary>Ответ {message, severity}: текст запроса при успехе, текст ошибки при отказе</summary>
        private void Reply(string topic, JObject request, Action change)
        {
            object reply;
            try
            {
                // Without an open project, the request is answered with an error reply carrying
                // this text instead of calling the host.
                if (!_import.HasProject()) throw new InvalidOperationException("Проект не открыт");
                change();
                // On success, the request's own statusMessage is echoed back with severity
                // "success".
                reply = new { message = (string)request["statusMessage"], severity = "success" };
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Навигатор: {0}", topic);
                reply = new { message = ex.Message, severity = "error" };
            }
            // Exactly one reply is published per request, whether it succeeded or failed.
            _broker.Publish(new Message(topic, JsonConvert.SerializeObject(reply)));
        }

        #endregion

        #region Journal

        /// <summary>
        /// Журнал модели называет объекты UniqueId: созданные и измененные находятся в модели,
        /// удаленные - по id, запомненным при построении дерева
        /// </summary>
        private void OnJournalRawDelta(Message message)
        {
            var window = NavigatorWeb.GetInstanceIfExists();
            // Deltas are dropped while the window is closed or no project is open; ids are not
            // resolved ahead of time.
            if (window == null || !_import.HasProject()) return;
            var payload = JObject.Parse(message.Payload ?? "{}");
            // Removed objects are no longer in the model, so they are looked up in the map built
            // with the tree, while other objects are resolved through the host. Unknown UniqueIds
            // map to 0 and are filtered out, and duplicates are dropped. Example: removed
            // ["A","B","A"] with only A known as 17 gives [17].
            List<int> Resolve(string key, bool removed) => (payload[key]?.ToObject<List<string>>() ?? new List<string>())
                .Select(uid => removed
                    ? (_idByUniqueId.TryGetValue(uid, out var known) ? known : 0)
                    : (_import.TryResolveModelObjectIdFromUniqueId(uid, out var id) ? id : 0))
                .Where(id => id > 0).Distinct().ToList();
            var removedIds = Resolve("removedUniqueIds", true);
            var createdIds = Resolve("createdUniqueIds", false);
            // Objects created in the same delta are excluded from the edits. Example: created [5]
            // and edited [5, 8] gives edits [8].
            var editedIds = Resolve("editedUniqueIds", false).Except(createdIds).ToList();
            OnWindow(w =>
            {
                // Structural changes are applied before edits, inside a single call on the
                // window's thread.
                w.ApplyJournalDelta(createdIds, removedIds);
                w.ApplyJournalEdits(editedIds);
            });
        }

        #endregion

        #region Members the window calls

        /// <summary>
        /// A null list is replaced with an empty one before it is passed to the host.
        /// </summary>
        public void SelectObjects(List<int> ids) => _import.SelectObject(ids ?? new List<int>(), false);

        public void IsolateObjects(List<int> ids) => _import.IsolateObjects(ids);

        /// <summary>Удаляет объекты (одной операцией); возвращает id удаленных</summary>
        public List<int> DeleteObjects(List<int> ids) => _import.DeleteObjectsBatch(ids).ToList();

        /// <summary>
        /// Место каждого объекта в дереве: уровень, категория, папка группы (первое значение
        /// свойств группировки) и путь вложенных папок (все значения; пустые - «Без значения»)
        /// </summary>
        public Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)>
            ResolveNavigatorGrouping(Dictionary<int, NavigatorObjectData> data, NavigatorGroupingConfig config)
        {
            // Returns one entry per key of data; a null data dictionary gives an empty result.
            var result = new Dictionary<int, (string, string, double, string, bool, bool, string, (string, string[]))>();
            foreach (var kv in data ?? new Dictionary<int, NavigatorObjectData>())
            {
                var o = kv.Value;
                // Side effect: records UniqueId to id for every object with a UniqueId, so later
                // journal deltas can name removed objects.
                if (!string.IsNullOrEmpty(o.UniqueId)) _idByUniqueId[o.UniqueId] = o.Id;
                // Values are trimmed, and blank values become «Без значения». Example: ["  Wall ",
                // ""] gives GroupKey "Wall" and path "Wall / Без значения"; no values give a null
                // GroupKey and an empty path.
                var path = o.GroupValues.Select(v => string.IsNullOrWhiteSpace(v) ? "Без значения" : v.Trim()).ToArray();
                // An empty category stays "" and is not passed to GetDisplayName.
                var category = string.IsNullOrEmpty(o.Category) ? "" : Velveren.Import.Renga.Helper.GetDisplayName(o.Category);
                result[kv.Key] = (o.Name, o.Level, o.Elevation, category, o.Pinned, o.Hidden,
                    path.Length > 0 ? path[0] : null, (string.Join(" / ", path), path));
            }
            return result;
        }

        /// <summary>
        /// A null config is replaced by a default NavigatorGroupingConfig before the tree is built.
        /// </summary>
        public object TransformNavigatorData(
            Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)> resolved,
            NavigatorGroupingConfig config, string initialSelectedName) =>
            NavigatorTreeBuilder.Build(resolved, config ?? new NavigatorGroupingConfig(), initialSelectedName);

        #endregion
    }
}
