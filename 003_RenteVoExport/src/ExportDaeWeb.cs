/*
 * Hosts a WebView2 page that exports models in a chosen format, and keeps the chosen folder and
 * format in the shared configuration. GetInstance reuses a single form. The constructor caches the
 * configured folder and format, and InitializeWebView2 gives the page a FormDae, built by
 * PrepareData, as the script object modelExportForm. Page messages arrive in
 * OnPluginWebMessageReceived. PersistDaeExportPath only stores the folder and format. Export also
 * saves the checked templates, runs the handling job, shows a toast and signals job done. Closing
 * the form writes the cached folder and format once more.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velveren.Common;
using Velveren.Config;
using Velveren.Import;
using RenteVo.Export.Model;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace RenteVo.Export
{
    public partial class ExportDaeWeb : WebForm
    {
        /// <summary>
        /// Taken from Handling.GetInstance in the constructor; its Start runs the export.
        /// </summary>
        Handling _handling;
        /// <summary>
        /// Shared form returned by GetInstance; it is rebuilt only when null or disposed.
        /// </summary>
        static ExportDaeWeb _instance;
        protected override bool HideWindowOnCloseKeepWebView => true;
        protected override bool UseCoreWebView2Controller => true;
        Configuration<Config> _config;

        public static ExportDaeWeb Instance { get { return _instance; } }
        /// <summary>
        /// Static and shared by every instance. GetInstance overwrites it only for a non-null
        /// argument, so a later call without one keeps the earlier value. Export copies its Mode
        /// and Param, so it must be set before the first export.
        /// </summary>
        public static OpenParam param { get; set; }

        /// <summary>
        /// Creates the form when none exists or the old one is disposed. Otherwise it restores a
        /// minimized window and activates it, and the new param applies without rebuilding the
        /// form.
        /// </summary>
        public static ExportDaeWeb GetInstance(OpenParam openParam = null)
        {
            if (openParam != null)
                param = openParam;

            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new ExportDaeWeb(param);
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
        /// Last folder and format known to the form. They mirror the config entries so that
        /// FormClosing can write them even when no page message arrived.
        /// </summary>
        string _daeCachedPath;
        string _daeCachedFormat;

        /// <summary>
        /// URL and embedded source are set before InitializeWebView2, and the config is read before
        /// LoadWindowProperty uses it.
        /// </summary>
        public ExportDaeWeb(OpenParam openParam) : base(10000)
        {
            StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl("ExportDae", "UI/html/exportDae.html");
            RegisterEmbeddedUiSource(System.Reflection.Assembly.GetExecutingAssembly(), "ExportDae", "UI/html/exportDae.html");
            synchronizationContext = SynchronizationContext.Current;

            _config = Configuration<Config>.Instance;
            var expCfg = _config.ConfigObject?.Export;
            _daeCachedPath = expCfg?.daeFolder;
            // Fallback chain: daeFolder, then folder, then "". For example, daeFolder " " and
            // folder "C:\out\" give "C:\out\".
            if (string.IsNullOrWhiteSpace(_daeCachedPath))
                _daeCachedPath = expCfg?.folder ?? "";
            _daeCachedFormat = expCfg?.format ?? "DAE";

            _handling = Handling.GetInstance();

            InitializeComponent();

            LoadWindowProperty(_config, false);

            InitializeWebView2();
        }

        /// <summary>
        /// Messages are JSON objects with a Name string and a Data token; names other than the two
        /// below are ignored.
        /// </summary>
        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            JObject obj = JObject.Parse(webMessageAsJson);

            var name = obj.Where<KeyValuePair<string, JToken>>(a => a.Key == "Name").FirstOrDefault().Value.ToString();
            var data = obj.Where<KeyValuePair<string, JToken>>(a => a.Key == "Data").FirstOrDefault().Value;

            if (name == "PersistDaeExportPath")
            {
                try
                {
                    // Data may arrive as an object or as a JSON string; a null Data parses as
                    // "{}", so all fields take their defaults.
                    var d = data as JObject ?? JObject.Parse((data?.ToString() ?? "{}"));
                    bool inProj = d["InProjectPath"]?.Value<bool>() ?? false;
                    string path = d["Path"]?.ToString() ?? "";
                    // InProjectPath clears the path. A non-empty path without a trailing separator
                    // gains a backslash, so "D:\exp" becomes "D:\exp\", while "D:/exp/" and ""
                    // stay as they are.
                    if (inProj) path = "";
                    else if (!string.IsNullOrEmpty(path) && !path.EndsWith("\\") && !path.EndsWith("/"))
                        path += "\\";
                    string fmt = d["FormatSelected"]?.ToString() ?? "DAE";
                    _daeCachedPath = path;
                    _daeCachedFormat = fmt;
                    // The same path goes to both folder keys so that either lookup finds it.
                    _config.SetValues(new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["export.daeFolder"] = path,
                        ["export.folder"] = path,
                        ["export.format"] = fmt
                    });
                }
                catch (System.Exception ex) { _logger.Warn(ex, "PersistDaeExportPath"); }
                // Persisting ends here; it never starts an export.
                return;
            }

            if (name == "Export")
            {
                var formObj = JsonConvert.DeserializeObject<Model.FormDae>(data.ToString());

                // TrimEnd then append leaves exactly one backslash, so "D:\exp\\" becomes
                // "D:\exp\". An empty path becomes "\".
                formObj.Path = formObj.InProjectPath 
                    ? "" 
                    : formObj.Path.TrimEnd('\\') + "\\";

                // Names of the checked templates replace the stored list before the export runs.
                var temps = formObj.Templates.Where(p => p.Checked).Select(p => p.Name).ToList();
                SaveUsingTemplates(temps);

                var formatSel = formObj.FormatSelected ?? "DAE";
                _config.SetValues(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["export.daeFolder"] = formObj.Path,
                    ["export.folder"] = formObj.Path,
                    ["export.format"] = formatSel
                });
                _daeCachedPath = formObj.Path;
                _daeCachedFormat = formatSel;

                // Receives a copy of the static param, the raw FormatSelected (not the
                // "DAE"-defaulted value), the normalized path and false, with UpdateForm as
                // callback.
                List<string> statusErrList = _handling.Start(
                    new object[] { 
                        new OpenParam() { Mode = param.Mode, Param = param.Param },
                        formObj.FormatSelected,
                        formObj.Path,
                        false //? обьекты из проекта + обьекты вне проекта (OutProject + InProject)
                    }
                    , UpdateForm, true);

                // An empty list means success; otherwise each returned entry is shown in a warning
                // toast.
                if (statusErrList.Count <= 0)
                    SendMessageToast("Успешно", "body", new List<string> { $"Данные выгружены успешно" });
                else
                    SendMessageToast("Ошибка", "warning", statusErrList);

                //обязательное условие. Отправка того, что мы закончили обработку
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// The host object is added only after the base initialization has produced a CoreWebView2;
        /// otherwise the method logs and returns.
        /// </summary>
        protected override async Task InitializeWebView2()
        {
            await base.InitializeWebView2();

            if (ActiveCoreWebView2 == null)
            {
                _logger.Error("CoreWebView2 is not initialized");
                return;
            }

            var obj = PrepareData();
            ActiveCoreWebView2.AddHostObjectToScript("modelExportForm", obj);
        }

        /// <summary>
        /// Uses the same folder fallback as the constructor, but leaves FormatSelected null when no
        /// format is configured.
        /// </summary>
        private FormDae PrepareData()
        {
            var config = Configuration<Config>.Instance;

            FormDae o = new FormDae();
            var exp = config.ConfigObject?.Export;
            string daeFolder = exp?.daeFolder;
            if (string.IsNullOrWhiteSpace(daeFolder))
                daeFolder = exp?.folder;
            o.Path = daeFolder ?? "";
            o.FormatSelected = exp?.format;

            var templates = LoadTemplates();
            o.Templates = new List<Model.Template>();

            // When LoadTemplates returns null, the page gets an empty template list.
            if (templates != null)
                foreach (var t in templates)
                {
                    o.Templates.Add(new Model.Template()
                    {
                        Name = t.id,
                        Title = t.name,
                        Checked = t.cheked
                    });
                }

            return o;
        }

        /// <summary>
        /// Reads the meshselector section and marks a template checked when its id is listed in
        /// export.templates. Returns null when the section has no templates list.
        /// </summary>
        private List<(string id, string name, bool cheked)> LoadTemplates()
        {
            var list = new List<(string id, string name, bool cheked)>();

            MeshSelector configTemplates = JsonConvert.DeserializeObject<MeshSelector>(Configuration<Root>.Instance.GetElementJson("transform.meshselector"));

            //бывает необходимо, что бы выгружалась только часть шаблонов
            //загружаем список разрешенных шаблонов из export.config
            var checkedTemps = configTemplates.export.templates;

            if (configTemplates.templates != null)
            {
                foreach (var temp in configTemplates.templates)
                {
                    list.Add((temp.id, temp.name, checkedTemps.Contains(temp.id)));
                }
                _logger.Debug("Прочитаны настройки MeshSelector-а");
                return list;
            }
            else
            {
                _logger.Error("На найден файл настроек MeshSelector-а");
                return null;
            }
        }

        /// <summary>
        /// Failures are only logged, so the base closing logic always runs.
        /// </summary>
        protected void WebForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                _config.SetValues(new Dictionary<string, object>
                {
                    ["export.daeFolder"] = _daeCachedPath,
                    ["export.folder"] = _daeCachedPath,
                    ["export.format"] = _daeCachedFormat
                });
            }
            catch (Exception ex) { _logger.Warn(ex, "ExportDaeWeb: не удалось сохранить поля формы при закрытии"); }

            base.WebForm_FormClosing(sender, e);
        }

        /// <summary>
        /// Replaces export.templates with the given names, writes the whole meshselector object
        /// back, and returns false after logging any exception.
        /// </summary>
        private bool SaveUsingTemplates(List<string> templates)
        {
            try
            {
                MeshSelector configTemplates = JsonConvert.DeserializeObject<MeshSelector>(Configuration<Root>.Instance.GetElementJson("transform.meshselector"));

                configTemplates.export.templates.Clear();

                foreach (var t in templates)
                    configTemplates.export.templates.Add(t);

                Configuration<Root>.Instance.SetValue("transform.meshselector", configTemplates);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Ошибка сохранения конфигурации meshselector");
                return false;
            }
        }
    }
}
