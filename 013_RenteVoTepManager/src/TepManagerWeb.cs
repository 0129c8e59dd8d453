/*
 * Hosts the TepManager HTML UI in one reusable WebView2 window and routes messages coming from the
 * page. GetInstance creates the window or, when it already exists, restores it and pushes fresh
 * camera and session state. The constructor wires the flatography handler, session events, config
 * and window layout, then starts WebView2 without waiting. Incoming messages are ignored, handled
 * here for camera and page-load events, passed to SimpleFlatographyHandler, or logged as unknown.
 * Pushes to the page are marshalled onto the UI thread with BeginInvoke when called from another
 * thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velveren.Common;
using Velveren.Interface;
using NLog;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager
{
    public class TepManagerWeb : WebForm
    {
        private const string PluginToolId = "TepManager";
        private const string PluginUiPath = "UI/html/tep-manager.html";

        /// <summary>
        /// The single shared window; it is replaced only when missing or disposed.
        /// </summary>
        private static TepManagerWeb _instance;
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly Handling _handling;
        private readonly SimpleFlatographyHandler _flatographyHandler;
        private Configuration<Config> _config;
        private IContainer components = null;

        protected override bool HideWindowOnCloseKeepWebView => true;

        protected override bool PinZiqquratWindowChrome => true;

        protected override bool DeferWebViewRevealUntilFirstFrameMessage => true;

        protected override bool UseCoreWebView2Controller => true;

        protected override string NativeWindowIconFile => "ziqqurat-logo.ico";

        public static TepManagerWeb GetInstance()
        {
            // A new instance gets no pushes here: its session arrives through the Shown handler,
            // and camera state through the request in InitializeWebView2 and the PageLoaded
            // message.
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new TepManagerWeb();
            }
            else
            {
                if (_instance.WindowState == FormWindowState.Minimized)
                    _instance.WindowState = FormWindowState.Normal;
                _instance.Activate();
                // A fresh camera state is requested, and the cached LatestCameraState is pushed
                // straight away without waiting for that request.
                _instance._handling?.RequestCameraState();
                _instance.PushLatestCameraOrientation();
                _instance.PushSessionAfterOrgRefresh();
            }

            return _instance;
        }

        public static TepManagerWeb GetInstanceIfExists()
        {
            if (_instance == null || _instance.IsDisposed)
                return null;
            return _instance;
        }

        /// <summary>
        /// Project lifecycle calls go straight to the flatography handler, which the constructor
        /// always creates.
        /// </summary>
        internal void ResetForProjectChange()
        {
            _flatographyHandler.ResetForProjectChange();
        }

        internal void NotifyProjectClosed()
        {
            _flatographyHandler.NotifyProjectClosed();
        }

        internal void ReloadAfterProjectOpened()
        {
            _flatographyHandler.ReloadAfterProjectOpened();
        }

        /// <summary>
        /// Order matters: the URL and embedded source are registered before WebView2 starts at the
        /// end, and the handler exists before the two event lambdas that use it are attached.
        /// </summary>
        private TepManagerWeb() : base(10000)
        {
            _handling = Handling.GetInstance();

            StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl(PluginToolId, PluginUiPath);
            RegisterEmbeddedUiSource(Assembly.GetExecutingAssembly(), PluginToolId, PluginUiPath);
            InitializeComponent();
            Name = "TepManagerWeb";
            Text = "Менеджер ТЭП";
            // Falls back to a plain SynchronizationContext when the creating thread has none.
            synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();

            _flatographyHandler = new SimpleFlatographyHandler(this, _handling);
            ZigguratDesktopSession.Instance.SessionChanged += (_, _) => PushZigguratSessionToUiOnUiThread();
            Shown += (_, _) => PushSessionAfterOrgRefresh();

            _config = Configuration<Config>.Instance;
            ToolPackageConventions.EnsureToolConfigLayout(PluginToolId);
            // This is the same relative path SimpleFlatographySettingsStorage uses for its session
            // file, since both pass "TepManager".
            _config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(PluginToolId), true);
            LoadWindowProperty(_config, false);

            // Started without awaiting, so the constructor returns before WebView2 is ready; an
            // exception rethrown there lands on the discarded task.
            _ = InitializeWebView2();
        }

        private void PushSessionAfterOrgRefresh()
        {
            try
            {
                void push()
                {
                    _flatographyHandler.PushZigguratSessionToUiAsync();
                }

                // Calls from other threads are queued onto the UI thread. The try covers only the
                // scheduling or the direct call; a queued push runs later, outside it.
                if (InvokeRequired)
                    BeginInvoke((Action)push);
                else
                    push();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "TepManagerWeb: push ziggurat session after refresh failed");
            }
        }

        /// <summary>
        /// Completes at once, although the push itself may still be queued on the UI thread.
        /// </summary>
        public override Task ApplyHostSessionAsync()
        {
            PushSessionAfterOrgRefresh();
            return Task.CompletedTask;
        }

        protected override async Task InitializeWebView2()
        {
            try
            {
                await base.InitializeWebView2();
                _handling?.RequestCameraState();

                // A null controller after base initialization is only logged, and the window stays
                // open.
                if (ActiveCoreWebView2 != null)
                {
                    _logger.Info("TepManagerWeb initialized, URL: {Url}", StartURL);
                }
                else
                {
                    _logger.Error("TepManagerWeb: WebView2 is null after initialization");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TepManagerWeb: failed to initialize WebView2");
                throw;
            }
        }

        private void PushLatestCameraOrientation()
        {
            var state = _handling?.LatestCameraState;
            if (state != null)
                PushCameraOrientation(state);
        }

        public void PushCameraOrientation(CameraStateSnapshot state)
        {
            // Skips null state or a disposed window. From another thread it reposts itself to the
            // UI thread and returns.
            if (state == null || IsDisposed) return;
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => PushCameraOrientation(state)));
                    return;
                }

                // Each vector is sent as an {x, y, z} object next to the snapshot's scalar fields.
                SendMessage("CameraOrientation", new
                {
                    schemaVersion = state.SchemaVersion,
                    sequence = state.Sequence,
                    timestampUtc = state.TimestampUtc,
                    viewId = state.ViewId,
                    viewKind = state.ViewKind,
                    isValid = state.IsValid,
                    reason = state.Reason,
                    position = new { x = state.Position.X, y = state.Position.Y, z = state.Position.Z },
                    target = new { x = state.Target.X, y = state.Target.Y, z = state.Target.Z },
                    upVector = new { x = state.UpVector.X, y = state.UpVector.Y, z = state.UpVector.Z },
                    forward = new { x = state.Forward.X, y = state.Forward.Y, z = state.Forward.Z }
                });
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "PushCameraOrientation failed");
            }
        }

        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            try
            {
                // A blank message gets a job-done reply and nothing else.
                if (string.IsNullOrWhiteSpace(webMessageAsJson))
                {
                    SendMessageJobDone();
                    return;
                }

                var json = JObject.Parse(webMessageAsJson);
                var name = json["Name"]?.ToString();
                var data = json["Data"];

                // These names return with no job-done reply and no logging.
                if (name == "SetWindowColors" || name == "DirectoryDialog" || name == "ColorDialog"
                    || name == "SaveFileDialog" || name == "OpenExternalUrl" || name == "WindowChrome"
                    || name == "WebViewFirstFrameReady")
                {
                    return;
                }

                if (name == "ResetCameraOrientation")
                {
                    _handling?.RequestCameraReset(data);
                    return;
                }

                // Pushes the cached camera state, asks for a fresh one and ends the job.
                if (name == "PageLoaded")
                {
                    PushLatestCameraOrientation();
                    _handling?.RequestCameraState();
                    SendMessageJobDone();
                    return;
                }

                // The message is rebuilt with only Name and Data, so any other top-level fields
                // are dropped. No job-done reply is sent here.
                if (_flatographyHandler.CanHandle(name))
                {
                    _flatographyHandler.Handle(new JObject
                    {
                        ["Name"] = name,
                        ["Data"] = data
                    });
                    return;
                }

                // Unknown names and any exception while routing still end with a job-done reply.
                _logger.Warn("TepManagerWeb: unknown message {Name}", name);
                SendMessageJobDone();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "TepManagerWeb message error");
                SendMessageJobDone();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1280, 800);
            Name = "TepManagerWeb";
            StartPosition = FormStartPosition.Manual;
            Text = "Менеджер ТЭП";
            ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Synchronous counterpart of PushSessionAfterOrgRefresh, used for SessionChanged events,
        /// which may be raised on any thread.
        /// </summary>
        private void PushZigguratSessionToUiOnUiThread()
        {
            try
            {
                void push()
                {
                    _flatographyHandler.PushZigguratSessionToUi();
                }

                if (InvokeRequired)
                    BeginInvoke((Action)push);
                else
                    push();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "TepManagerWeb: push ziggurat session failed");
            }
        }
    }
}
