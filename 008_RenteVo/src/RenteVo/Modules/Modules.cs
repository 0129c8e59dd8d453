/*
 * Serves as the Renga plugin entry for the modules window and the Z reset command. The constructor
 * records the instance for static lookup and builds two menu actions, whose callbacks go to
 * ShowWebExportForm and ResetSelectedZ. Both callbacks first call OpenRenga, which lazily creates
 * the shared import object that every later Renga call uses. Broker initialisation subscribes the
 * instance to project lifecycle events. Those events clear the cached model object IDs, which
 * GetAllObjectIds fills on demand.
 */
using System;
using System.Linq;
using NLog;
using Velveren.Common;
using Velveren.Interface;
using Velveren.Import;
using System.Collections.Generic;
using RenteVo.Modules.ResetZ;

namespace RenteVo.Modules
{
    /// <summary>
    /// Плагин «Модули»: вкладки модулей в WebView2 и команды меню Renga (в т.ч. сброс Z у выделенных объектов).
    /// </summary>
    public partial class Modules : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IMessageBroker _broker;
        private IDisposable _lifecycleSubscription;

        public IMessageBroker Broker => _broker;

        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed plugin. ModulesWeb
        /// reads it while the form is being built, so a plugin must exist before the form is first
        /// requested.
        /// </summary>
        private static Modules _instance;

        // Cache for object IDs
        private List<int> _cachedAllObjectIds = null;
        /// <summary>
        /// Holds the GetProjectName value that the cached ID list belongs to. When it and the list
        /// are both null, nothing is cached.
        /// </summary>
        private string _cachedProjectPath = null;

        public static Modules GetInstance()
        {
            return _instance;
        }

        public Velveren.Import.Renga.App Import => _import;
        public List<RengaAction> Actions { get; set; }
        public byte MenuId { get; } = 2;
        public Modules(object p)
        {
            _instance = this;
            ActionsCreate();

        }

        public void Dispose()
        {
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = null;
        }



        private void ActionsCreate()
        {
            // The modules window is registered for the Allways show case. The Z reset is
            // registered for ObjectsSelected, in both the model view and the project tree.
            Actions = new List<RengaAction>
            {
                new RengaAction("Модули",
                    ActionRengaMenu.Modules,
                    ActionRengaShowCase.Allways,
                    ActionRengaViewType.None,
                    @"\Modules.png",
                    param => ShowWebExportForm(param),
                    0,
                    999),
                new RengaAction("Сбросить Z",
                    ActionRengaMenu.ResetZGroup,
                    ActionRengaShowCase.ObjectsSelected,
                    ActionRengaViewType.ModelView | ActionRengaViewType.ProjectTree,
                    @"\ResetZ.png",
                    param => ResetSelectedZ(param),
                    0,
                    999)
            };
        }
        public bool ShowWebExportForm(object param)
        {
            // The statistic is published before Renga is opened, so it goes out even when the
            // window then fails to open.
            _broker?.Publish(new Message("renga/stat/Modules/Show/", null));

            var openParam = new OpenParam(){
                               Mode = OpenMode.Modules,
                               Param = param 
                            };

            OpenRenga(param);
            if ( _import == null)
            {
                _logger.Error("Renga import is not available");
                return false;
            }

            var form = ModulesWeb.GetInstance();
            // The Renga main window becomes the form's owner. A zero handle gives no owner, so the
            // form is not shown and false is returned.
            int hwnd = _import.GetWindowHandle();
            if (hwnd == 0)
            {
                _logger.Error("Failed to get Renga window handle");
                return false;
            }
            var owner = new IntPtr(hwnd);
            form.ShowWithOwner(owner);

            return true;
        }

        public bool ResetSelectedZ(object param)
        {
            try
            {
                OpenRenga(param);
                if (_import == null)
                {
                    _logger.Error("Renga import is not available");
                    return false;
                }

                _broker?.Publish(new Message("renga/stat/Modules/ResetZ/", null));

                var project = _import.GetProject();
                if (project == null)
                {
                    _import.ShowMessage("Сброс Z", "Проект не открыт");
                    return false;
                }

                // A null ComGuard also fails this check, because null is not equal to true. The
                // command therefore runs only when a guard exists and reports the model ready.
                if (_import.ComGuard?.CanQueryModel() != true)
                {
                    _import.ShowMessage("Сброс Z", "Модель Renga ещё не готова — повторите после загрузки проекта");
                    return false;
                }

                var ids = _import.GetSelectedObjects() ?? new List<int>();
                if (ids.Count == 0)
                {
                    _import.ShowMessage("Сброс Z", "Нет выделенных объектов");
                    return false;
                }

                var result = ResetZService.ResetZ(project, ids);
                // A report is shown only on failure, skipped objects or warnings. A clean reset
                // finishes silently.
                if (!result.Success || result.Skipped.Count > 0 || result.Warnings.Count > 0)
                {
                    var lines = new List<string>();
                    if (!string.IsNullOrEmpty(result.Error))
                        lines.Add(result.Error);
                    lines.Add($"Сброшено: {result.Moved}, уже 0: {result.AlreadyZero}, пропущено: {result.Skipped.Count}");
                    var diag = result.Skipped.Concat(result.Warnings).ToList();
                    // Skipped entries are listed before warnings, at most 15 in all. For example,
                    // 10 skipped plus 8 warnings gives 18 diagnostics: 15 are shown, followed by a
                    // line reporting 3 more.
                    lines.AddRange(diag.Take(15).Select(d => "• " + d));
                    if (diag.Count > 15)
                        lines.Add($"… и ещё {diag.Count - 15} (см. лог)");
                    _import.ShowMessage("Сброс Z", string.Join(Environment.NewLine, lines));
                }

                // Skipped objects and warnings do not affect the return value; only the service's
                // Success flag does.
                return result.Success;
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "ResetSelectedZ failed");
                // The error dialog is wrapped too, so that a failing message box cannot let an
                // exception escape the menu callback.
                try { _import?.ShowMessage("Сброс Z", "Ошибка при сбросе Z: " + exc.Message); } catch { }
                return false;
            }
        }

        public void OpenRenga(object param)
        {
            // Only the first call creates the import object. Later calls keep it and ignore their
            // param.
            if (_import == null)
            {
                var openParam = new OpenParam()
                {
                    Mode = OpenMode.Modules,
                    Param = param
                };
                Start(new OpenParam() { Mode = openParam.Mode, Param = openParam.Param });
            }
        }

        /// <summary>
        /// Unlike OpenRenga, this replaces whatever _import held, without checking.
        /// </summary>
        public void Start(OpenParam openParam)
        {
            _import = new Velveren.Import.Renga.App();
            _import.Open(openParam);
        }

        /// <see cref="IBrokerClient.InitBrokerClient"/>
        public void InitBrokerClient(IMessageBroker broker)
        {
            _broker = broker;
            // The old subscription is disposed before resubscribing, so repeated initialisation
            // leaves exactly one subscription. A null broker leaves none.
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = broker == null
                ? null
                : RengaProjectLifecycle.Subscribe(broker, this, "Модули");
        }

        public void OnProjectBeforeClose() { }

        /// <summary>
        /// Both opening and closing a project drop the cached IDs, so the next GetAllObjectIds call
        /// reloads them from the model.
        /// </summary>
        public void OnProjectClosed() => InvalidateObjectIdsCache();

        public void OnProjectOpened(string filePath) => InvalidateObjectIdsCache();

        /// <summary>
        /// Сбрасывает кэш ID объектов. Вызывать при открытии нового проекта.
        /// </summary>
        public void InvalidateObjectIdsCache()
        {
            _cachedAllObjectIds = null;
            _cachedProjectPath = null;
        }

        /// <summary>
        /// Получает все ID объектов в модели (с кэшированием).
        /// Использует кэш если проект не изменился.
        /// </summary>
        public List<int> GetAllObjectIds()
        {
            if (_import == null)
            {
                return new List<int>();
            }

            var currentProjectName = _import.GetProjectName();
            // Example: IDs are cached for project "A", then the call is made while "B" is open.
            // The list is cleared, "B" is recorded and the IDs are reloaded. A null name matches
            // the initial null key, but the list still loads because it is null.
            bool cacheValid = _cachedProjectPath == currentProjectName;

            if (!cacheValid)
            {
                _cachedAllObjectIds = null;
                _cachedProjectPath = currentProjectName;
            }

            if (_cachedAllObjectIds == null)
            {
                // A null result is cached as an empty list, so the model is not queried again
                // until the name changes or the cache is invalidated.
                _cachedAllObjectIds = _import.GetObjectIdsInModel() ?? new List<int>();
            }

            // The cached list itself is returned, so a caller that changes it also changes what
            // later calls receive.
            return _cachedAllObjectIds;
        }
    }
}
