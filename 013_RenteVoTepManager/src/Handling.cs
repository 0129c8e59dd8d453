/*
 * Exposes a menu action that opens a TepManagerWeb window owned by the host window, and relays
 * camera and project events between a message broker and that window. The constructor stores
 * itself as the static instance and builds the action. InitBrokerClient then wires a
 * project-lifecycle subscription and a camera-change handler; until it runs, every publish is a
 * silent no-op. Camera events are deserialized, cached and pushed to the window only if it already
 * exists. Lifecycle callbacks reset or reload that same window. Dispose removes both
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Velveren.Import;
using Velveren.Interface;
using Velveren.Common;

using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Import.Renga;
using Renga;

namespace RenteVo.TepManager
{
    /// <summary>
    /// The TepManager
    /// </summary>
    public partial class Handling : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        #region Fields

        /// <summary>
        /// Current Logger.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stays null until InitBrokerClient is called; every publish below goes through ?. and
        /// does nothing while it is null.
        /// </summary>
        private IMessageBroker _broker;
        /// <summary>
        /// Owns the subscription returned by RengaProjectLifecycle.Subscribe; it is disposed before
        /// being replaced or cleared.
        /// </summary>
        private IDisposable _lifecycleSubscription;
        /// <summary>
        /// Holds the exact delegate instance passed to Subscribe, so the same reference can later
        /// be passed to Unsubscribe.
        /// </summary>
        private Action<Velveren.Interface.Message> _cameraStateHandler;
        /// <summary>
        /// Last snapshot that deserialized successfully; it stays null until the first camera event
        /// arrives.
        /// </summary>
        private CameraStateSnapshot _latestCameraState;
        /// <summary>
        /// Created lazily by Start through OpenRenga; ShowWebForm needs it for the owner window
        /// handle.
        /// </summary>
        private Velveren.Import.Renga.App _import;
        #endregion

        #region Properties
        /// <summary>
        /// Set by the constructor, so the most recently constructed instance wins; GetInstance
        /// returns null before any construction.
        /// </summary>
        private static RenteVo.TepManager.Handling _instance;

        public IMessageBroker Broker => _broker;

        internal CameraStateSnapshot LatestCameraState => _latestCameraState;

        public static Handling GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Gets the import Renga.
        /// </summary>
        /// <value>
        /// The import.
        /// </value>
        public Velveren.Import.Renga.App Import => _import;

        /// <summary>
        /// Gets the actions.
        /// </summary>
        /// <value>
        /// The actions.
        /// </value>
        public List<RengaAction> Actions { get; set; }

        /// <summary>
        /// Gets the identifier menu.
        /// </summary>
        /// <value>
        /// The identifier menu.
        /// </value>
        public byte MenuId { get; } = 2;

        #endregion

        #region Instance

        /// <summary>
        /// Initializes a new instance of the <see cref="Handling"/> class.
        /// </summary>
        /// <param name="p">The p.</param>
        public Handling(object p)
        {
            _instance = this;
            ActionsCreate();
        }
        public void Dispose()
        {
            // Unsubscribing only happens when both a broker and a handler exist; a failure is
            // logged at Debug and swallowed so the lifecycle subscription below is still disposed.
            if (_broker != null && _cameraStateHandler != null)
            {
                try
                {
                    _broker.Unsubscribe("renga/event/view/camera_changed", _cameraStateHandler);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "TepManager camera state unsubscribe failed");
                }
                _cameraStateHandler = null;
            }
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = null;
        }
        /// <summary>
        /// Actionses the create.
        /// </summary>
        private void ActionsCreate()
        {
            // Holds a single widget action; its callback forwards the parameter to ShowWebForm and
            // drops the bool result.
            Actions = new List<RengaAction>
            {
                new RengaAction
                    (
                        "Менеджер ТЭП",
                        ActionRengaMenu.Widget,
                        ActionRengaShowCase.Show,
                        ActionRengaViewType.Model,
                        @"\TepManager.png",
                        (param) =>
                        {
                            ShowWebForm(param);
                        },
                        0,
                        999
                    ),
            };
        }

        public bool ShowWebForm(object param)
        {
            // The statistics message is published before any checks, so it goes out even when the
            // window later fails to open.
            _broker?.Publish(new Velveren.Interface.Message("renga/stat/TepManager/Show/", "{}"));
            // Creates the import only on the first call; later calls reuse the existing _import.
            OpenRenga(param);
            if (_import == null)
            {
                LogManager.GetCurrentClassLogger().Error("TepManager: Renga import is not available");
                return false;
            }

            var form = TepManagerWeb.GetInstance();
            // A handle of 0 is treated as failure, and the window is not shown.
            var ownerHandle = _import.GetWindowHandle();
            if (ownerHandle == 0)
            {
                LogManager.GetCurrentClassLogger().Error("TepManager: failed to get Renga window handle");
                return false;
            }

            // Shows the window with the host window as its owner, using the handle wrapped in an
            // IntPtr.
            form.ShowWithOwner(new IntPtr(ownerHandle));
            return true;
        }

        /// <summary>
        /// Opens the renga. -Запуск
        /// </summary>
        /// <param name="param">The param.</param>
        public void OpenRenga(object param)
        {
            // Guards Start so repeated menu clicks do not create a second App.
            if (_import == null)
                Start(new OpenParam()
                {
                    Mode = OpenMode.Renga,
                    Param = param
                });
        }

        /// <summary>
        /// Starts the specified open parameter.
        /// </summary>
        /// <param name="openParam">The open parameter.</param>
        public void Start(OpenParam openParam)
        {
            // Replaces _import unconditionally, so calling Start directly while one exists creates
            // a fresh App.
            _import = new Velveren.Import.Renga.App();
            _import.Open(openParam);
        }
        #endregion
        /// <summary>
        /// May be called repeatedly. The old lifecycle subscription is disposed and any earlier
        /// camera handler is unsubscribed before a new delegate is made, so repeated calls with the
        /// same broker do not stack handlers. Passing null clears both.
        /// </summary>
        public void InitBrokerClient(IMessageBroker broker)
        {
            _broker = broker;
            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = broker == null
                ? null
                : RengaProjectLifecycle.Subscribe(broker, this, "Менеджер ТЭП");
            if (_cameraStateHandler != null)
            {
                try
                {
                    // At this point _broker already holds the argument just assigned, so the
                    // unsubscribe goes to that broker.
                    _broker?.Unsubscribe("renga/event/view/camera_changed", _cameraStateHandler);
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "TepManager camera state resubscribe failed");
                }
            }

            _cameraStateHandler = broker == null
                ? null
                : new Action<Velveren.Interface.Message>(OnCameraStateChanged);
            if (_cameraStateHandler != null)
            {
                broker.Subscribe("renga/event/view/camera_changed", _cameraStateHandler);
            }
        }

        /// <summary>
        /// Payload null becomes an empty string, which deserializes to null and is ignored.
        /// Malformed JSON throws, and that exception is logged at Debug, so the cached snapshot
        /// keeps its previous value.
        /// </summary>
        private void OnCameraStateChanged(Velveren.Interface.Message message)
        {
            try
            {
                var snapshot = JsonConvert.DeserializeObject<CameraStateSnapshot>(message?.Payload ?? string.Empty);
                if (snapshot == null)
                {
                    return;
                }

                _latestCameraState = snapshot;
                // Uses GetInstanceIfExists so a camera event never creates the window; the
                // snapshot is still cached for later use.
                TepManagerWeb.GetInstanceIfExists()?.PushCameraOrientation(snapshot);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "TepManager camera state message failed");
            }
        }

        public void RequestCameraState()
        {
            try
            {
                // Sends an empty JSON object as the payload; this does nothing before a broker is
                // set.
                _broker?.Publish(new Velveren.Interface.Message("renga/request/view/camera_state", "{}"));
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "TepManager camera state request failed");
            }
        }

        public void RequestCameraReset(JToken data = null)
        {
            try
            {
                // Serializes data compactly; a null token sends "{}".
                _broker?.Publish(new Velveren.Interface.Message(
                    "renga/request/view/camera_reset_world_up",
                    data?.ToString(Formatting.None) ?? "{}"));
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "TepManager camera reset request failed");
            }
        }

        public void OnProjectBeforeClose()
        {
            // Only resets an existing window; no window is created.
            TepManagerWeb.GetInstanceIfExists()?.ResetForProjectChange();
        }

        public void OnProjectClosed()
        {
            var form = TepManagerWeb.GetInstanceIfExists();
            if (form == null)
            {
                return;
            }

            // Resets the state first, then notifies the UI through RunOnForm, which receives the
            // failure message to use; the Info log is written only when a window existed.
            form.ResetForProjectChange();
            RengaProjectLifecycle.RunOnForm<TepManagerWeb>(form, f => f.NotifyProjectClosed(),
                "TepManager: notify UI about closed project failed");
            _logger.Info("TepManager state reset after project closed");
        }

        public void OnProjectOpened(string filePath)
        {
            var form = TepManagerWeb.GetInstanceIfExists();
            if (form == null)
            {
                return;
            }

            // Only reloads a window that already exists; filePath is not passed on.
            RengaProjectLifecycle.RunOnForm<TepManagerWeb>(form, f => f.ReloadAfterProjectOpened(),
                "TepManager: reload after project opened failed");
        }
    }
}
