/*
 * Connects the generator to the host application. The constructor builds the shared
 * GeneratorServices from the host object and registers two Collaboration menu actions. Each
 * action's handler publishes a usage message through the broker, then opens a window owned by the
 * host's main window. The broker arrives later, through InitBrokerClient, and is passed on to the
 * services; until then the null-conditional publishes do nothing. A static field holds the most
 * recently constructed instance until Dispose stops its services.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;
using RenteVo.Generator.Services;
using Velveren.Interface;

namespace RenteVo.Generator
{
    /// <summary>
    /// The Generator plug-in: builds the generator services for the host application and offers
    /// the generator window and the object-replacement window.
    /// </summary>
    public partial class Handling : IRengaPlugin, IBrokerClient, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static Handling _instance;
        private readonly GeneratorServices _services;
        private IMessageBroker _broker;

        public List<RengaAction> Actions { get; set; }
        public byte MenuId { get; } = 1;

        public static Handling GetInstance() => _instance;

        public Handling(object parameter)
        {
            // Any failure, including a host object that is not an IApplication, is only logged.
            // That leaves _services and Actions null and _instance unset, and the handlers then
            // return early.
            try
            {
                var application = parameter as IApplication
                    ?? throw new InvalidOperationException("Renga application is not available");

                _services = new GeneratorServices(application, application.UI);
                Actions = new List<RengaAction>
                {
                    new RengaAction("Генератор", ActionRengaMenu.Collaboration, ActionRengaShowCase.Close,
                        ActionRengaViewType.None, @"\Generator.png", ShowGenerator, 0, 999),
                    new RengaAction("Заменить объект", ActionRengaMenu.Collaboration, ActionRengaShowCase.Close,
                        ActionRengaViewType.None, @"\ObjectReplace.png", ShowObjectReplace, 0, 999),
                };
                // _instance is assigned only after the services and actions exist, so GetInstance
                // never hands out a half-built object.
                _instance = this;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to initialise Generator plugin");
            }
        }

        public void InitBrokerClient(IMessageBroker broker)
        {
            _broker = broker;
            // _services is null if construction failed; the broker is still stored so
            // RequestCameraReset can publish.
            _services?.SetBroker(broker);
        }

        public void RequestCameraReset(JToken data = null)
        {
            try
            {
                // With no data the payload is an empty JSON object; otherwise the token is written
                // compactly with Formatting.None.
                _broker?.Publish(new Message("renga/request/view/camera_reset_world_up", data?.ToString(Formatting.None) ?? "{}"));
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Generator camera reset request failed");
            }
        }

        public void Dispose()
        {
            try
            {
                _services?.Stop();
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Generator stop failed");
            }
            // The static reference is cleared only if it still points here, so disposing an older
            // instance does not drop a newer one.
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Needs _services, so callers check it before calling; the handle makes the opened window
        /// owned by the host main window.
        /// </summary>
        private IntPtr Owner() => new IntPtr(_services.Application.GetMainWindowHandle());

        private void ShowGenerator(object param)
        {
            if (_services?.Application == null) return;
            _broker?.Publish(new Message("renga/stat/Generator/Show/", "{}"));
            OpenGeneratorWindow(Owner());
        }

        /// <summary>Opens the generator window (Handling.GeneratorWeb.cs, built with the GeneratorWeb pieces).</summary>
        partial void OpenGeneratorWindow(IntPtr owner);

        private void ShowObjectReplace(object param)
        {
            try
            {
                if (_services?.Application == null) return;
                _broker?.Publish(new Message("renga/stat/Generator/ObjectReplace/", "{}"));
                var window = ObjectReplaceWeb.ShowSingleton(_services);
                window.ShowWithOwner(Owner());
                window.Activate();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to open the object replacement window");
            }
        }
    }
}
