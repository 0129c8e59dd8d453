/*
 * Hosts an embedded HTML page in WebView2 inside a WinForms window that sets up and runs a Renga
 * IFC export. GetInstance keeps one live form and reuses it until it is disposed. The constructor
 * points the web view at an embedded resource page and starts web view setup; setup then exposes a
 * form model built from saved config. On Shown, the form checks Renga's IFC geometry settings and
 * may walk the user through web dialogs that offer to fix them. Page messages mark readiness, save
 * the path, run the export with per-step progress and answer dialogs, which are matched to waiting
 * tasks by request id. On close, the current field values are read back by script and written to
 * config.
 */
using Aw.Common;
using Velveren.Import;
using Velveren.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Renga.NET8.PluginUtility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenteVo.Export.Model;

namespace RenteVo.Export
{
    public class ExportIfcWeb : WebForm
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Runs inside the page and returns the three field values, with a fallback for each
        /// missing control. A missing path becomes an empty string and a missing HideRooms becomes
        /// true. ExportMode becomes 1 when the control is missing, holds non-numeric text (NaN) or
        /// holds 0, because of the `|| 1` fallback. ExecuteScriptAsync hands the object back as
        /// JSON text.
        /// </summary>
        private static readonly string JsReadIfcExportFormFields = @"
(() => {
  const p = document.getElementById('Path');
  const m = document.getElementById('ExportMode');
  const h = document.getElementById('HideRooms');
  return {
    Path: p ? p.value : '',
    ExportMode: m ? parseInt(m.value, 10) || 1 : 1,
    HideRooms: h ? h.checked : true
  };
})()".TrimStart();
        /// <summary>
        /// The tool id and page path are used together both to build StartURL and to register the
        /// embedded source, so the two calls must receive the same pair.
        /// </summary>
        private const string PluginToolId = "ExportIfc";
        private const string PluginUiPath = "UI/html/exportIfc.html";

        private Handling _handling;
        private Configuration<Config> _config;
        private System.ComponentModel.IContainer components;

        protected override bool HideWindowOnCloseKeepWebView => true;

        protected override bool UseCoreWebView2Controller => true;
        protected override string NativeWindowIconFile => "obnobex-logo.ico";
        /// <summary>
        /// Single shared form, created and revived only through GetInstance.
        /// </summary>
        private static ExportIfcWeb _instance;
        public static ExportIfcWeb Instance => _instance;
        /// <summary>
        /// Static, so it outlives a form instance; the Export message copies Mode and Param from
        /// whatever value it holds when an export starts.
        /// </summary>
        public static OpenParam param { get; set; } = null;
        /// <summary>
        /// Incremented with Interlocked, so the first dialog gets id 1; id 0 is never issued.
        /// </summary>
        private int _dialogRequestId;
        /// <summary>
        /// Polled by the wait helpers while the message handler sets it; false until the page sends
        /// HostPageReady and reset on every navigation.
        /// </summary>
        private volatile bool _pageReady = false;

        public static ExportIfcWeb GetInstance(OpenParam openParam = null)
        {
            // Only a non-null argument replaces param, so a later call without one keeps the
            // earlier value; an already open form still picks up a new value at its next export.
            if (openParam is not null) param = openParam;

            // A closed and disposed form is rebuilt; a live one is only restored from minimized
            // and brought to the front.
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new ExportIfcWeb(param);
            }
            else
            {
                if (_instance.WindowState == FormWindowState.Minimized)
                {
                    _instance.WindowState = FormWindowState.Normal;
                }
                _instance.Activate();
            }
            return _instance;
        }
        /// <summary>
        /// Pending dialog answers keyed by request id. Entries are added in ShowWebDialogAsync and
        /// removed on reply, timeout or send failure, always under a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<string>> _dialogRequests = new();
        public ExportIfcWeb(OpenParam openParam) : base(10000)
        {
            _pageReady = false;
            StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl(PluginToolId, PluginUiPath);
            RegisterEmbeddedUiSource(Assembly.GetExecutingAssembly(), PluginToolId, PluginUiPath);
            // Captures the context of the constructing thread, which is the UI thread when the
            // form is created there.
            synchronizationContext = SynchronizationContext.Current;


            _config = Configuration<Config>.Instance;
            _handling = Handling.GetInstance();

            #region Children's visual components

            InitializeComponent();
            this.Name = "ExportIfcWeb";
            this.LoadWindowProperty(_config, false);
            Shown += ExportIfcWeb_Shown;
            // The returned Task is not awaited, so the constructor can finish before the web view
            // exists; ExportIfcWeb_Shown polls for it for this reason.
            InitializeWebView2();

            #endregion
        }

        private void WebView2_NavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            // Clears readiness so dialogs wait for the new page to announce itself before they are
            // sent.
            _pageReady = false;
        }

        /// <summary>
        /// Registers the IFC form model as a host object for the page and resets
        /// page readiness on every navigation.
        /// </summary>
        protected override async Task InitializeWebView2()
        {
            await base.InitializeWebView2();

            // Without a core web view, no host object is registered, and later readiness waits run
            // until their timeout.
            if (ActiveCoreWebView2 == null)
            {
                Logger.Error("ExportIfcWeb: CoreWebView2 is not initialized");
                return;
            }

            ActiveCoreWebView2.NavigationStarting += WebView2_NavigationStarting;
            // The model is a one-time snapshot of config taken when the web view is set up.
            FormIfc modelIfcExportForm = PrepareIfcFormModel();
            ActiveCoreWebView2.AddHostObjectToScript("modelIfcExportForm", modelIfcExportForm);
        }

        /// <summary>
        /// Load IFC export fields from config only (no Renga file/object data).
        /// </summary>
        private FormIfc PrepareIfcFormModel()
        {
            var ex = _config.ConfigObject?.Export;
            var modelForm = new FormIfc();

            // With no Export section, the FormIfc defaults are returned unchanged.
            if (ex == null)
                return modelForm;

            modelForm.Path = ex.ifcFilePath ?? "";

            // A null mode means All, and values outside 1..3 also fall back to All: a stored 2
            // becomes its enum member, while 0 or 7 become All.
            var mode = ex.ifcExportMode ?? (int)ExportIfcMode.All;
            modelForm.ExportMode = mode is >= 1 and <= 3
                ? (ExportIfcMode)mode
                : ExportIfcMode.All;

            // Defaults to true, matching the default in the read-back script.
            modelForm.HideRooms = ex.ifcHideRooms ?? true;

            return modelForm;
        }

        private async void ExportIfcWeb_Shown(object sender, EventArgs e)
        {
            try
            {
                // Gives up silently if the web view is not there within one second.
                if (!await WaitForWebViewReadyAsync(1000))
                    return;

                await Task.Delay(50);

                IReadOnlyList<string> pathsToEvaluate = RengaIfcGeometrySettingsChecker.GetPathsToEvaluate();
                // When every evaluated path is compliant, no dialog is shown.
                if (!RengaIfcGeometrySettingsChecker.AllPathsCompliant(pathsToEvaluate, out _))
                {
                    while (true)
                    {
                        // Each dialog waits up to two minutes; timeout, send failure or
                        // page-not-ready come back as non-button strings.
                        string userChoice = await ShowWebDialogAsync(
                            "Настройки экспорта Renga не соответствуют рекомендуемым.\n\n" +
                            "Мы исправим настройки Экспорта IFC в системных настройках Renga.\n\n" +
                            "При нажатии \"Исправить\" - Renga перезапустится автоматически.\n\n" +
                            "Исправить?",
                            kind: "warning",
                            primaryButtonText: "Исправить",
                            secondaryButtonText: "Отмена",
                            timeoutMs: 2 * 60 * 1000);

                        // "Fix" tries to schedule a Renga restart; success or failure, the loop
                        // ends after this branch.
                        if (string.Equals(userChoice, "primary", StringComparison.OrdinalIgnoreCase))
                        {
                            bool restartScheduled = _handling.TryScheduleRengaRestart(pathsToEvaluate, out string restartErr);
                            if (!restartScheduled)
                            {
                                await ShowWebDialogAsync(
                                    string.IsNullOrEmpty(restartErr)
                                        ? "Не удалось перезапустить Renga. Следует сделать это вручную."
                                        : restartErr,
                                    kind: "error",
                                    primaryButtonText: "Понятно",
                                    secondaryButtonText: null,
                                    timeoutMs: 2 * 60 * 1000);
                            }
                            break;
                        }

                        string secondaryChoice = await ShowWebDialogAsync(
                            "Если не исправить - загрузка проекта в Т-Server может происходить с ошибками.",
                            kind: "warning",
                            primaryButtonText: "Принимаю риск",
                            secondaryButtonText: "Вернуться",
                            timeoutMs: 2 * 60 * 1000);

                        // Only an explicit "secondary" (return) goes back to the first dialog;
                        // accepting the risk, closing or a timeout ends the check.
                        if (!string.Equals(secondaryChoice, "secondary", StringComparison.OrdinalIgnoreCase))
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The handler is async void, so exceptions are caught here instead of reaching the
                // UI message loop.
                Logger.Error(ex, "Проверка ifc_geometry_type_settings при открытии экспорта IFC");
            }
        }

        private async void ExportIfcWeb_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The export handler is disposed before the page fields are read.
            _handling.Dispose();
            try
            {
                if (ActiveCoreWebView2 != null)
                {
                    // ConfigureAwait(true) resumes on the UI thread, so config writes and the base
                    // closing handler run there.
                    string json = await ActiveCoreWebView2
                        .ExecuteScriptAsync(JsReadIfcExportFormFields)
                        .ConfigureAwait(true);

                    // The script result is the JSON text "null" when the script produced no value,
                    // so that case is skipped along with empty output.
                    if (!string.IsNullOrEmpty(json) && json != "null")
                    {
                        var model = JsonConvert.DeserializeObject<FormIfc>(json);
                        if (model != null)
                        {
                            _config.SetValues(new Dictionary<string, object>
                            {
                                { "export.ifcFilePath", model.Path ?? "" },
                                { "export.ifcExportMode", (int)model.ExportMode },
                                { "export.ifcHideRooms", model.HideRooms }
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ExportIfcWeb: не удалось сохранить поля формы при закрытии");
            }

            // The base closing handler runs even when reading or saving the fields failed.
            WebForm_FormClosing(sender, e);
        }

        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            var jsonObject = JObject.Parse(webMessageAsJson);
            // If the envelope has no Name key, FirstOrDefault gives a default pair with a null
            // Value, so messageName is null and no case runs.
            string messageName = (string)jsonObject.Where(a => a.Key == "Name").FirstOrDefault().Value;
            // Data may arrive as a JSON object or as JSON text; each case below handles both.
            object data = jsonObject.Where(a => a.Key == "Data").FirstOrDefault().Value;
            switch (messageName)
            {
                case "HostPageReady":
                    _pageReady = true;
                    break;
                case "PersistIfcExportPath":
                    try
                    {
                        // Missing Data is parsed as "{}", which saves an empty path.
                        var dataObj = data as JObject
                                      ?? JObject.Parse(data?.ToString() ?? "{}");
                        string path = dataObj["Path"]?.ToString() ?? "";
                        _config.SetValue("export.ifcFilePath", path);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "PersistIfcExportPath");
                    }
                    break;

                case "Export":
                    // The chosen fields are saved before the export runs, so they persist even if
                    // it fails.
                    FormIfc modelIfcForm = JsonConvert.DeserializeObject<FormIfc>(data.ToString());
                    _config.SetValues(new Dictionary<string, object>
                    {
                        { "export.ifcFilePath", modelIfcForm.Path ?? "" },
                        { "export.ifcExportMode", (int)modelIfcForm.ExportMode },
                        { "export.ifcHideRooms", modelIfcForm.HideRooms }
                    });

                    // Показать сразу все этапы как pending один раз перед стартом.
                    SendIfcExportProgress("download", "pending", "Скачивание конфига...");
                    SendIfcExportProgress("merge", "pending", "Мёрдж конфига...");
                    SendIfcExportProgress("exportStart", "pending", "Подготовка старта экспорта...");
                    SendIfcExportProgress("exportFinish", "pending", "Ожидание завершения экспорта...");

                    // StartFilter runs on this call; each step it reports is sent to the page, and
                    // step states not listed in ToUiState are shown as pending.
                    var exportResult = _handling.StartFilter(
                        [new OpenParam { Mode = param.Mode, Param = param.Param }, null, null, false],
                        UpdateForm,
                        modelIfcForm.Path,
                        modelIfcForm.ExportMode,
                        modelIfcForm.HideRooms,
                        step => SendIfcExportProgress(step.Step, ToUiState(step.State), step.Message));

                    if (exportResult.Notifications != null)
                    {
                        // Each non-blank notification gets its own warning toast, shown before the
                        // overall result toast.
                        foreach (var notification in exportResult.Notifications)
                        {
                            if (!string.IsNullOrWhiteSpace(notification))
                                SendMessageToast("Экспорт IFC", "warning", [notification]);
                        }
                    }

                    if (!exportResult.Success)
                    {
                        SendMessageToast("Экспорт IFC", "warning", ["Экспорт IFC завершился с ошибкой."]);
                    }
                    else
                    {
                        SendMessageToast("Экспорт IFC", "body", ["Экспорт IFC выполнен успешно."]);
                    }
                    // Sent after the result toast whether the export succeeded or not.
                    SendMessageJobDone();
                    break;

                case "HostDialogResult":
                    try
                    {
                        var dataObj = data as JObject ?? JObject.Parse(data?.ToString() ?? "{}");

                        // A missing requestId becomes 0, which no request uses, so the answer is
                        // ignored; a missing result counts as "close".
                        int requestId = (int?)dataObj["requestId"] ?? 0;
                        string result = dataObj["result"]?.Value<string>() ?? "close";

                        lock (_dialogRequests)
                        {
                            // Answers that arrive after a timeout find no entry and are dropped.
                            if (_dialogRequests.TryGetValue(requestId, out var tcs))
                            {
                                _ = _dialogRequests.Remove(requestId);
                                tcs.TrySetResult(result);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "HostDialogResult parse error");
                    }
                    break;

            }
        }

        /// <summary>
        /// Returns the page's answer ("primary" or "secondary" for the callers above), "close" if
        /// the web view or page is not ready within one second, "send_failed" if the message cannot
        /// be posted, or "timeout".
        /// </summary>
        private async Task<string> ShowWebDialogAsync(
            string text,
            string kind = "info",
            string primaryButtonText = "Понятно",
            string secondaryButtonText = null,
            int timeoutMs = 120_000)
        {
            if (!await WaitForWebViewReadyAsync(1000))
                return "close";

            if (!await WaitForPageReadyAsync(1000))
                return "close";

            int requestId = Interlocked.Increment(ref _dialogRequestId);
            // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside
            // the message handler's lock when TrySetResult is called.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Registered before sending so a fast reply already finds its entry.
            lock (_dialogRequests) { _dialogRequests[requestId] = tcs; }

            var sent = SendMessage(
                "HostDialogRequest",
                new { requestId, kind, text, primaryButtonText, secondaryButtonText },
                requestId);

            if (!sent)
            {
                lock (_dialogRequests) { _ = _dialogRequests.Remove(requestId); }
                Logger.Warn("HostDialogRequest send failed for requestId={0}", requestId);
                return "send_failed";
            }

            // Whichever finishes first wins; on timeout the entry is removed so a late reply is
            // ignored.
            if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task)
                return await tcs.Task;

            lock (_dialogRequests) { _ = _dialogRequests.Remove(requestId); }
            Logger.Warn("HostDialogRequest timeout for requestId={0}, timeoutMs={1}", requestId, timeoutMs);
            return "timeout";
        }

        /// <summary>
        /// The send result is ignored; progress is best effort.
        /// </summary>
        private void SendIfcExportProgress(string step, string state, string message)
        {
            SendMessage(
                "IfcExportProgress",
                new { step, state, message });
        }

        private static string ToUiState(IfcPipelineStepState state)
        {
            return state switch
            {
                IfcPipelineStepState.Success => "success",
                IfcPipelineStepState.Warning => "warning",
                IfcPipelineStepState.Error => "error",
                _ => "pending"
            };
        }

        private async Task<bool> WaitForWebViewReadyAsync(int timeoutMs = 1000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // Polls every 50 ms; the check after the loop catches a value set during the last
                // delay.
                if (ActiveCoreWebView2 != null)
                    return true;
                await Task.Delay(50);
            }
            return ActiveCoreWebView2 != null;
        }

        private async Task<bool> WaitForPageReadyAsync(int timeoutMs = 1000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // Same 50 ms polling as WaitForWebViewReadyAsync, but on the HostPageReady flag.
                if (_pageReady)
                    return true;
                await Task.Delay(50);
            }
            return _pageReady;
        }

        protected override void Dispose(bool disposing)
        {
            // The designer container is released only on explicit disposal, and the base form is
            // disposed after it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets an 800x450 client area and Manual start position, so the form uses its Location
        /// instead of a default placement; it also attaches the closing handler that saves the
        /// fields.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // ExportIfcWeb
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Name = "ExportIfcWeb";
            StartPosition = FormStartPosition.Manual;
            FormClosing += ExportIfcWeb_FormClosing;
            ResumeLayout(false);
        }
    }
}
