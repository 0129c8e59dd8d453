/*
 * Registers one Tools menu action that opens a web configurator window owned by the Renga main
 * window. The action publishes a statistics message, then reads the site URL from the user config.
 * It then attaches to Renga and passes Renga's window handle to the shared configurator form. The
 * broker is set by InitBrokerClient and cleared by Dispose, so the statistics message is skipped
 * before initialization and after disposal.
 */
namespace RenteVo.ControlPanel
{
    using Velveren.Common;
    using Velveren.Interface;
    using NLog;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Класс обработки событий для плагина.
    /// </summary>
    public class Handling : IRengaPlugin, IDisposable, IBrokerClient
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IMessageBroker _broker;
        /// <summary>
        /// Holds the most recently constructed instance, returned by GetInstance; a later
        /// construction replaces it.
        /// </summary>
        private static Handling _instance;

        /// <summary>
        /// Assigned on the first call to OpenRenga and reused by every later action call.
        /// </summary>
        private Velveren.Import.Renga.App _import;
    
        /// <summary>
        /// Получить экземпляр плагина.
        /// </summary>
        /// <returns>Экземпляр плагина.</returns>
        public static Handling GetInstance()
        {
            return _instance;
        }

        public IMessageBroker Broker => _broker;

        #region IRengaPlugin Members
        /// <summary>
        /// Id меню.
        /// </summary>
        public byte MenuId { get; } = 1;

        /// <summary>
        /// Действия.
        /// </summary>
        public List<RengaAction> Actions { get; set; }

        /// <summary>
        /// Конструктор Handling.
        /// </summary>
        /// <param name="p">Параметр.</param>
        public Handling(object p)
        {
            _instance = this;

            // The single action, id 0, calls ShowWebForm with the parameter Renga supplies and
            // ignores its boolean result.
            Actions = new List<RengaAction>()
            {
                new RengaAction(
                    caption: "Конфигуратор",
                    menu: ActionRengaMenu.Tools,
                    showCase: ActionRengaShowCase.Any,
                    viewType: ActionRengaViewType.AnyView,
                    icon: @"\ControlPanel.png",
                    actionHandler:(object param) => { ShowWebForm(param); },
                    id: 0,
                    priority: 999
                    )
            };
        }

        /// <summary>
        /// Реализация интерфейса IDisposable.
        /// </summary>
        public void Dispose()
        {
            _broker = null;
        }

        /// <summary>
        /// Инициализация клиента брокера.
        /// </summary>
        /// <param name="broker">Брокер сообщений.</param>
        public void InitBrokerClient(IMessageBroker broker)
        {
            _broker = broker;
        }

        #endregion
        /// <summary>
        /// Получить и отобразить форму.
        /// </summary>
        /// <param name="param">Параметр.</param>
        public bool ShowWebForm(object param)
        {
            // статистика
            _broker?.Publish(new Message("renga/stat/ControlPanel/Show/", "{}"));
            // The URL is checked before attaching to Renga, so a missing or invalid siteUrl only
            // shows a warning and leaves _import untouched.
            if (!TryReadSiteUrl(out var siteUrl))
            {
                _logger.Warn("ControlPanel: siteUrl is missing or not an http(s) URL");
                System.Windows.Forms.MessageBox.Show(
                    "Не задан адрес конфигуратора. Проверьте siteUrl в настройках плагина.",
                    "Конфигуратор",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
            OpenRenga(param);
            if (_import == null)
            {
                _logger.Error("ControlPanel: Renga import is not available");
                return false;
            }

            var renga = _import.GetWindowHandle();
            // A zero handle leaves no owner window for the form, so nothing is shown and false is
            // returned.
            if (renga == 0)
            {
                _logger.Error("ControlPanel: failed to get Renga window handle");
                return false;
            }

            // The form is created or fetched with the normalized URL and shown as a child of
            // Renga's window.
            ControlPanelWeb.GetInstance(siteUrl).ShowWithOwner((IntPtr)renga);
            return true;
        }

        private static bool TryReadSiteUrl(out string siteUrl)
        {
            siteUrl = null;
            // The tool's config layout is ensured before the user config is loaded from its
            // relative path.
            ToolPackageConventions.EnsureToolConfigLayout("ControlPanel");
            Configuration<Config> cfg = Configuration<Config>.Instance;
            cfg.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath("ControlPanel"), true);
            // A null ConfigObject passes null here, leaving the accept-or-reject decision to
            // TryNormalizeSiteUrl.
            return ControlPanelWeb.TryNormalizeSiteUrl(cfg.ConfigObject?.SiteUrl, out siteUrl);
        }

        private void OpenRenga(object param)
        {
            // Открыть Renga для любого типа аргументов запуска
            if (_import != null)
            {
                return;
            }

            _import = new Velveren.Import.Renga.App();
            // Attaches locally to the running application, passing the action parameter through
            // unchanged.
            _import.Open(new Velveren.Import.OpenParam
            {
                Mode = Velveren.Import.OpenMode.LocalAttach,
                Param = param
            });
        }
    }
}
