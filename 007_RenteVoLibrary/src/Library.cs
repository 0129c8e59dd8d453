/*
 * Hosts a single WinForms window whose WebView2 page talks to the host through JSON messages, and
 * defines the configuration and report types that window uses. GetInstance creates or reactivates
 * the one window. Its constructor takes the Handling object and the configuration, and
 * InitializeWebView2 exposes vendor and category lists and the server address to page script as a
 * host object. Each message from the page carries a Name that selects the action and a Data
 * payload that is deserialized into a Model type and passed to Handling. Most cases answer with
 * SendMessage or a toast, followed by SendMessageJobDone. Window properties are loaded from
 * configuration at construction and saved on closing.
 */
using Velveren.Common;
using RenteVo.Library.Model;
using RenteVo.Library.RestApi;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Image = System.Drawing.Image;

namespace RenteVo.Library
{
    /// <summary>
    /// Root configuration object, read through ConfigObject of the Configuration&lt;Config&gt;
    /// singleton; Forms is typed as object, so its shape is not fixed by this class.
    /// </summary>
    public class Config
    {
        #region Метод публичные

        public object Forms { get; set; }
        public Library Library { get; set; }
        public Security Security { get; set; }

        #endregion
    }

    /// <summary>
    /// Library section of Config; within this window only Addr is read, and it becomes the Domain
    /// of the model handed to page script.
    /// </summary>
    public class Library
    {
        #region Метод публичные

        /// <summary>
        /// Время кэширования изображений (часы)
        /// </summary>
        public int CacheImgHour { get; set; }

        /// <summary>
        /// Время кэширования данных буфера (часы)
        /// </summary>
        public int CacheBinHour { get; set; }

        /// <summary>
        /// Помещать курсор в место вставки
        /// </summary>
        public bool SetCursor { get; set; }

        /// <summary>
        /// Отправлять комманду Paste
        /// </summary>
        public bool SendPaste { get; set; }

        /// <summary>
        /// Метод отправки Paste
        /// </summary>
        public int SendPasteMethod { get; set; } 

        /// <summary>
        /// Очищать буфер после вставки
        /// </summary>
        public bool ClearAfter { get; set; }

        /// <summary>
        /// Адрес сервера 
        /// </summary>
        public string Addr { get; set; }

        /// <summary>
        /// Заголовок окна родительского приложения
        /// </summary>
        public string RengaWindowTitle { get; set; }

        /// <summary>
        /// Временная папка
        /// </summary>
        public string TempDir { get; set; }

        /// <summary>
        /// Папка отчетов
        /// </summary>
        public string ReportDir { get; set; }

        /// <summary>
        /// Идентификатор Renga по умолчанию
        /// </summary>
        public string RengaGuid { get; set; }

        /// <summary>
        /// Идентификатор по умолчанию поля Категория
        /// </summary>
        public string CategoryGuid { get; set; }

        /// <summary>
        /// Идентификатор по умолчанию поля Производитель
        /// </summary>
        public string VendorGuid { get; set; }

        /// <summary>
        /// Идентификатор по умолчанию поля Название 
        /// </summary>
        public string NameGuid { get; set; }

        /// <summary>
        /// Идентификатор по умолчанию поля Ссылки
        /// </summary>
        public string UrlGuid { get; set; }

        /// <summary>
        /// Идентификатор по умолчанию поля Файлы и документация
        /// </summary>
        public string UrlImagesGuid { get; set; }        

        /// <summary>
        /// Версия реализации буфера обмена
        /// </summary>
        public string ClipboardVersion { get; set; }
        #endregion
    }

    public class Security
    {
        public Guid Token { get; set; }
    }

    #region Модели  

    /// <summary>
    /// One row of a device-append report; Uid is nullable, so a row may carry no GUID, and both
    /// statuses are kept as plain text.
    /// </summary>
    public class DeviceAppendRow
    {
        public int Id { get; set; }
        public Guid? Uid { get; set; }
        public string Vendor { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public string LastStatus { get; set; }
        public string DbStatus { get; set; }
    }

    /// <summary>
    /// Report returned by Handling.GetReport and sent to the page under a data property; Dt is held
    /// as a string, not a DateTime.
    /// </summary>
    public class DeviceAppendReport
    {
        public string Dt { get; set; }
        public List<DeviceAppendRow> Rows { get; set; }
    }

    /// <summary>
    /// Single-instance web window: the constructor is private, so new windows come only from
    /// GetInstance, which keeps the current one in _instance.
    /// </summary>
    public class LibraryWeb : WebForm
    {
        private static LibraryWeb _instance;
        public static LibraryWeb Instance => _instance;

        /// <summary>
        /// Obtained from Handling.GetInstance in the constructor; every message case delegates its
        /// work to this object.
        /// </summary>
        private Handling _handling;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Builds a new window only when none exists or the previous one is disposed, so at most
        /// one undisposed window exists at a time.
        /// </summary>
        public static LibraryWeb GetInstance()
        {
            if (_instance == null || _instance.IsDisposed)
                _instance = new LibraryWeb();
            else
            {
                // An existing window is restored from minimized and brought to the front instead
                // of creating a second one.
                if (_instance.WindowState == FormWindowState.Minimized)
                    _instance.WindowState = FormWindowState.Normal;

                _instance.Activate();
            }
            return _instance;
        }

        /// <summary>
        /// The same configuration object is used to load window properties in the constructor and
        /// to save them in LibraryWeb_FormClosing.
        /// </summary>
        private Velveren.Common.Configuration<Config> _config;
        
        /// <summary>
        /// _handling and _config are assigned before InitializeComponent and LoadWindowProperty,
        /// which receives _config; the message handler is attached last.
        /// </summary>
        private LibraryWeb()
        {
            _handling = Handling.GetInstance();
            _config = Velveren.Common.Configuration<Config>.Instance;
            InitializeComponent();
            LoadWindowProperty(_config);
            webView2.WebMessageReceived += WebView2_WebMessageReceived;
        }

        /// <summary>
        /// Shows the error page from the UI/html folder next to this assembly; unlike Navigate, it
        /// sets only Source and leaves StartURL unchanged.
        /// </summary>
        public void Error()
        {
            // Backslashes become slashes so the folder forms a URI path, e.g. folder C:\App\bin
            // yields C:/App/bin/UI/html/error.html after the file scheme prefix.
            string uri = "file:///" +
                Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)).Replace("\\", "/") +
                "/UI/html/error.html";

            webView2.Source = new Uri(uri);
        }

        /// <summary>
        /// Fills a Model.Form with the server address and the Handling vendor and category lists,
        /// mapping each item to a Vocabulary with its Sort value as Order, then registers it for
        /// page script as modelLibraryForm.
        /// </summary>
        protected override async Task InitializeWebView2()
        {
            // Model.Form is qualified because System.Windows.Forms also supplies a Form type.
            Model.Form mw = new Model.Form();
            mw.Domain = _config.ConfigObject.Library.Addr;
            // A null list is skipped, which leaves the matching Vocabulary list empty rather than
            // null, because the Model.Form constructor creates both lists.
            if(_handling.Vendors is not null)
            foreach (var a in _handling.Vendors)
            {
                mw.Vendors.Add(new Vocabulary { Id = a.VendorId, Text = a.VendorName, Order = a.Sort});
            }

            if (_handling.Categories is not null)
            foreach (var a in _handling.Categories)
            {
                mw.Categories.Add(new Vocabulary { Id = a.CategoryId, Text = a.CategoryName, Order = a.Sort});
            }
            
            // CoreWebView2 is accessed only after the base initialisation has been awaited, since
            // it is unavailable until the WebView2 core exists.
            await base.InitializeWebView2();
            // Model.Form is marked ComVisible, which WebView2 requires of .NET objects passed to
            // AddHostObjectToScript.
            webView2.CoreWebView2.AddHostObjectToScript("modelLibraryForm", mw);
        }

        /// <summary>
        /// Loads a page from the UI/html folder beside the assembly and records its URI in
        /// StartURL, e.g. report.html resolves to that folder's report.html.
        /// </summary>
        public void Navigate(string page)
        {
            StartURL = "file:///" +
                    Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)).Replace("\\", "/") +
                    "/UI/html/" + page;

            webView2.Source = new Uri(StartURL);
        }

        public void RefreshWebView()
        {
            webView2.Reload();
        }

        /// <summary>
        /// Отображает отчет после первой синхронизации
        /// </summary>
        /// <param name="list"></param>
        public void ShowDeviceAppendLog(List<DeviceAppendRow> list)
        {
            Navigate("report.html");
        }


        /// <summary>
        /// Обработка сообщений из скриптов html
        /// </summary>
        protected void WebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Malformed JSON or a missing Name or Data key ends in the outer catch, which only
            // logs the error, so the page then receives no job-done message; a missing Name gives
            // a default pair whose null Value makes ToString throw.
            try
            {
                base.WebView2_WebMessageReceived(sender, e);
                // Распарсить сообщение в формате JSON              

                var webMessageJson = JObject.Parse(e.WebMessageAsJson).Where((KeyValuePair<string, JToken> a) => a.Key == "Name").FirstOrDefault().Value.ToString();
                // The message is parsed a second time to take Data, which is kept as a JToken so
                // that each case can deserialize it into its own model type.
                var data = JObject.Parse(e.WebMessageAsJson).Where((KeyValuePair<string, JToken> a) => a.Key == "Data").FirstOrDefault().Value;

                // Names that match no case fall to default and get no reply at all.
                switch (webMessageJson)
                {
                    case "Search":
                        {
                            // A Vendors, Categories or Place list absent from the payload stays
                            // null, so the Where calls below throw and the outer catch logs the
                            // error.
                            SearchQuery searchQuery = JsonConvert.DeserializeObject<SearchQuery>(data.ToString());

                            List<int> categories = new List<int>();
                            List<int> vendors = new List<int>();
                            List<int> place = new List<int>();

                            // Only entries whose IsChecked string equals "true" exactly, with
                            // matching case, are kept; e.g. Categories [{Id 3, "true"}, {Id 5,
                            // "false"}] gives categories [3].
                            foreach (var c in searchQuery.Categories.Where(a => a.IsChecked == "true"))
                            {
                                categories.Add(c.Id);
                            }

                            foreach (var v in searchQuery.Vendors.Where(a => a.IsChecked == "true"))
                            {
                                vendors.Add(v.Id);
                            }

                            foreach (var p in searchQuery.Place.Where(a => a.IsChecked == "true"))
                            {
                                place.Add(p.Id);
                            }

                            // The three Id lists and the free text go to Handling.Search, and its
                            // result is sent unchanged as SearchResult.
                            var ret = _handling.Search(categories, vendors, place, searchQuery.Text);

                            SendMessage("SearchResult", ret);
                            SendMessageJobDone();
                            break;
                        }
                    case "DeviceSelect":
                        {                            
                            try
                            {
                                // Model.Device is written in full because RestApi.Device is
                                // imported as well.
                                Model.Device device = JsonConvert.DeserializeObject<Model.Device>(data.ToString());
                                _handling.SetClipboard(device.DeviceId, 0);                            
                                SendMessageJobDone();                            
                            }
                            catch (Exception ex)
                            {
                                // On failure a warning toast is shown and SendMessageJobDone is still sent.
                                _logger.Error(ex, "Ошибка обработки события DeviceSelect");
                                SendMessageToast("Ошибка", "warning", new() { "Ошибка при копировании в буфер обмена" }, true);
                                SendMessageJobDone();
                            }                            
                            break;
                        }
                    case "ClipBoardSaveToFile":
                        {
                            
                            // Clipboard resolves to the helper class in this namespace, which
                            // takes precedence over Model.Clipboard and RestApi.Clipboard from the
                            // using directives.
                            Clipboard.SaveClipboardToFile(@"d:\clipboard.bin");
                            SendMessageJobDone();
                            break;
                        }
                    case "DeviceDetail":
                        {
                            // Описание изделия
                            Identificator identificator = JsonConvert.DeserializeObject<Identificator>(data.ToString());
                            // The integer Id from the payload selects the device, and the detail
                            // object is sent without wrapping.
                            DeviceDetail ret = _handling.GetDeviceDetail(identificator.Id);
                            
                            SendMessage("DeviceDetail", ret);
                            SendMessageJobDone();
                            break;
                        }                    
                    case "GetReports":
                        {
                            // Each item from GetReports becomes a ReportTitle with that value as
                            // Name and an empty Dt, and the list is sent under a data property.
                            var fList = _handling.GetReports();
                            List<ReportTitle> reportTitles = new List<ReportTitle>();
                            foreach (var f in fList)
                            {
                                reportTitles.Add(new ReportTitle { Name = f, Dt = "" });
                            }

                            SendMessage("Reports", new { data = reportTitles });
                            SendMessageJobDone();
                            break;
                        }
                    case "GetReport":
                        {
                            // Unlike DeviceDetail, the report id is read as a string through
                            // IdentificatorAsString.
                            IdentificatorAsString identificator = JsonConvert.DeserializeObject<IdentificatorAsString>(data.ToString());                            
                            DeviceAppendReport ret = _handling.GetReport(identificator.Id);
                            
                            SendMessage("Report", new { data = ret });
                            SendMessageJobDone();
                            break;
                        }
                    case "SetFavorite":
                        {
                            // Установка/сброс признака избранного
                            SetFavorite setFavorite = JsonConvert.DeserializeObject<SetFavorite>(data.ToString());
                            // A false result from SetFavorite shows a warning toast and a true
                            // result a success toast; both paths then send the job-done message.
                            if (!_handling.SetFavorite(setFavorite.DeviceId, setFavorite.State))
                            {
                                SendMessageToast("Ошибка", "warning", new() { "Ошибка при изменение избранного" },true);                                                                   
                            }
                            else {
                                SendMessageToast("Успешно", "body", new() { "Содержимое избранного изменилось" },true);
                            }
                            SendMessageJobDone();
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка обработки сообщений от webview");
            }
        }

        /// <summary>
        /// The window returns to Normal before SaveWindowProperty, so that call reads restored
        /// bounds rather than those of a minimized or maximized window; the base closing logic runs
        /// afterwards.
        /// </summary>
        private void LibraryWeb_FormClosing(object sender, FormClosingEventArgs e)
        {
            WindowState = FormWindowState.Normal;
            SaveWindowProperty(_config);
            base.WebForm_FormClosing(sender, e);
        }

        /// <summary>
        /// Disposes designer components, if any, before the base form disposes itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// StartPosition is Manual, so the form opens at its Location property instead of a place
        /// chosen by Windows; closing is routed to LibraryWeb_FormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LibraryWeb));
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "LibraryWeb";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LibraryWeb_FormClosing);
            this.ResumeLayout(false);
        }
    }
    #endregion
}
