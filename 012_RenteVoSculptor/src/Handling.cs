/*
 * Plugs the Sculptor tool into Renga as one menu action and tears it down again on dispose. The
 * constructor builds GeneratorServices from the host application and registers the action. If the
 * constructor fails, the error is only logged, which leaves _services and Actions null. Show opens
 * the window from SculptorWeb.GetInstance, owned by Renga's main window, and Dispose stops the
 * services and closes that window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Velveren.Interface;
using RenteVo.Generator.Services;
using NLog;
using Renga;

namespace RenteVo.Sculptor
{
    public class Handling : IRengaPlugin, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly GeneratorServices _services;

        public List<RengaAction> Actions { get; set; }
        public byte MenuId { get; } = 1;

        public Handling(object parameter)
        {
            try
            {
                // A parameter that is not an IApplication throws here and lands in the catch
                // below, so the plugin still loads but has no services and no actions.
                var application = parameter as IApplication
                    ?? throw new InvalidOperationException("Renga application is not available");

                _services = new GeneratorServices(application, application.UI);
                Actions = new List<RengaAction>
                {
                    new RengaAction("Скульптор", ActionRengaMenu.Collaboration, ActionRengaShowCase.Close,
                        ActionRengaViewType.None, @"\Sculptor.png", Show, 0, 999)
                };
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to initialise Sculptor plugin");
            }
        }

        public void Dispose()
        {
            try
            {
                // The null-conditional call covers a failed constructor, and a Stop error is only
                // logged so the window below is still closed.
                _services?.Stop();
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Sculptor stop failed");
            }

            var window = SculptorWeb.Instance;
            if (window != null && !window.IsDisposed)
            {
                window.WindowState = FormWindowState.Normal;
                window.Close();
            }
        }

        private void Show(object param)
        {
            try
            {
                // This guard catches the case where construction failed and _services stayed null.
                if (_services?.Application == null)
                {
                    Logger.Error("Renga Application is not available");
                    return;
                }

                var window = SculptorWeb.GetInstance(_services);
                // Renga's main window handle is passed as the owner, which ties the Sculptor
                // window to the host window.
                window.ShowWithOwner(new IntPtr(_services.Application.GetMainWindowHandle()));
                window.Activate();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to open Sculptor UI");
            }
        }
    }
}
