/*
 * Connects a plugin to its host modelling application, loads reference data from a REST library
 * service, and exposes menu actions for browsing the library and adding devices to it. The
 * constructor runs a fixed chain: load config, connect to the host, fetch role and lists, check
 * that the server knows the host's clipboard version, install the hook, then build actions for the
 * role. SetClipboard moves a stored device payload from cache or server onto the system clipboard
 * and can paste it into the host window. GrubDevice runs the other way: it copies selected objects
 * and uploads them. It then writes a JSON report that GetReports and GetReport read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Interface;
using NLog;
using Velveren.Common;

using RenteVo.Library.RestApi;
using Newtonsoft.Json;
using Velveren.Geometry;
using System.Reflection;
using System.IO;
using System.Globalization;

using Velveren.Import;



using System.Windows.Forms;

namespace RenteVo.Library
{
    public partial class Handling : IRengaPlugin
    {
        /// <summary>
        /// Class-scoped NLog logger. Most failure paths here log and return a flag or an empty
        /// value instead of rethrowing.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();



        /// <summary>
        /// Assigned at the start of the constructor's try block, before any step that can fail.
        /// GetInstance therefore returns this object even when initialization stopped partway, and
        /// it holds the instance constructed last.
        /// </summary>
        private static Handling _instance;


        #region properties
        /// <summary>
        /// Vendors, Categories and Descriptions are filled by InitData. Search joins against them
        /// by id and GrubDevice looks them up by name and GUID, so both need InitData to have
        /// succeeded.
        /// </summary>
        public List<Vendor> Vendors;
        public List<Category> Categories;
        /// <summary>
        /// Replaced by every Search call with the latest server result, or null when the server
        /// returned none.
        /// </summary>
        public List<RestApi.Device> Devices;
        public List<Description> Descriptions;
        /// <summary>
        /// Built by ActionsCreate. It stays null if the constructor failed before that step and is
        /// empty when the role is neither user nor admin.
        /// </summary>
        public List<RengaAction> Actions { get; set; }

        /// <summary>
        /// Host version from the import layer. It is used in cache file names, in clipboard
        /// requests, and as the filter value when ClipboardVersion is "current".
        /// </summary>
        public int VersionRenga;
        /// <summary>
        /// Role string the server returns for the configured token; only "user" and "admin" produce
        /// menu actions.
        /// </summary>
        public string Role;
        /// <summary>
        /// Guards InitHook so the hook is installed once, and lets Dispose skip DisposeHook when no
        /// hook was installed.
        /// </summary>
        private bool _hookInited = false;
        private Configuration<Config> _config;
        /// <summary>
        /// Directory of the executing assembly, empty until the constructor resolves it. Report
        /// paths are built as dir + ReportDir + file name with no separators added, so ReportDir
        /// must supply them.
        /// </summary>
        public string dir;
        private const string fileConfig = "\\library.json";
        #endregion


        public ExtendedObservableCollection<int> currentIds;
        /// <summary>
        /// Host connection created by Start; OpenRenga reconnects only while this is null.
        /// </summary>
        public Velveren.Import.Renga.App import;

        /// <summary>
        /// Rebuilds Actions from Role. "user" and "admin" get the main-menu library entry, and only
        /// "admin" also gets the context-menu entry for adding geometry. Any other role, including
        /// null, leaves the list empty.
        /// </summary>
        private void ActionsCreate()
        {
            Actions = new List<RengaAction>();

            if (Role == "user" || Role == "admin")
            {
                RengaAction library = new RengaAction("Библиотека", ActionRengaMenu.Main,
                    ActionRengaShowCase.Always,
                    ActionRengaViewType.Irrelevant, "\\Library.png",
                    new RengaAction.ActionHandler((param) =>
                    {
                        ShowLibrary("library.html");
                    }), 999);
                Actions.Add(library);
            }

            if (Role == "admin")
            {
                // Uploads the current selection first, then opens the report page so it shows the
                // results GrubDevice has just saved.
                RengaAction AddDevice = new RengaAction("Добавить устройство", ActionRengaMenu.Context,
                ActionRengaShowCase.ContextGeometry,
                ActionRengaViewType.Irrelevant, "\\Library.png",
                new RengaAction.ActionHandler((param) =>
                {
                    GrubDevice(param);
                    ShowLibrary("report.html");


                }), 200);
                Actions.Add(AddDevice);

            }
        }



        /// <summary>
        /// Returns the most recently constructed instance, or null if none has been constructed.
        /// </summary>
        public static Handling GetInstance()
        {

            return _instance;
        }

        /// <summary>
        /// The steps depend on their order. Config must load before any REST client reads the
        /// address and token. import must exist before DefineVersionClipboard and InitHook use it.
        /// Role must be set before ActionsCreate.
        /// </summary>
        public Handling(Object p)
        {
            dir = "";
            currentIds = new ExtendedObservableCollection<int>() { -1 };

            try
            {
                _instance = this;
                _config = Configuration<Config>.Instance;
                _config.LoadConfig(fileConfig, true);

                dir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));

                // Each failed step throws into the single catch below, so later steps never run
                // after a failure.
                if (!OpenRenga(p))
                    throw new Exception("Ошибка подключения к Renga");

                if (!InitData())
                    throw new Exception("Ошибка инициализации данных");

                if (!DefineVersionClipboard())
                    throw new Exception("Ошибка определения версии буфера обмена");

                InitHook();

                ActionsCreate();

            }
            catch (Exception ex)
            {
                // DisposeHook tolerates a null import, so this cleanup works even if connecting
                // failed. The exception is logged and not rethrown, which leaves the object
                // constructed with whatever state was reached.
                DisposeHook();
                _logger.Error(ex, "Невозможно инициализировать плагин");
            }
        }





        /// <summary>
        /// If the library window exists, it is restored to Normal before closing. The hook is
        /// removed only if InitHook completed.
        /// </summary>
        public void Dispose()
        {
            if (LibraryWeb.Instance != null)
            {
                Form form = (Form)LibraryWeb.GetInstance();
                form.WindowState = FormWindowState.Normal;
                form.Close();
            }
            if (_hookInited)
                DisposeHook();
        }



        #region Command



        /// <summary>
        /// Connects once. When import already exists it returns true and ignores param; otherwise
        /// it wraps the host-supplied object in an OpenParam in AppFromPluginLib mode and passes it
        /// to Start.
        /// </summary>
        public bool OpenRenga(object param)
        {
            if (import == null)
            {
                var openParam = new OpenParam()
                {
                    Mode = OpenMode.AppFromPluginLib,
                    Param = param
                };

                return Start(new OpenParam()
                {
                    Mode = openParam.Mode,
                    Param = openParam.Param
                });
            }
            return true;

        }

        /// <summary>
        /// Reads the host version from import and asks the server about clipboard data for it. A
        /// null reply makes this return false, and the constructor then aborts.
        /// </summary>
        public bool DefineVersionClipboard()
        {
            VersionRenga = import.GetVersion();
            RestApiClient client = new RestApiClient(_config.ConfigObject.Library.Addr, _config.ConfigObject.Security.Token);
            if (client.GetRengaClipboarVersion(VersionRenga) == null)
            {
                _logger.Error("Версия буфера обмена Renga неизвестна, работа библиотеки невозможна");
                return false;
            }
            return true;
        }




        /// <summary>
        /// import is replaced before Open runs, so after a failed open import is non-null and later
        /// OpenRenga calls return true without reconnecting.
        /// </summary>
        public bool Start(OpenParam openParam)
        {
            _logger.Info($"Подключение к источнику данных из {GetType().Namespace}");
            import = new Velveren.Import.Renga.App();
            var open = import.Open(openParam);
            if (!open)
            {

                _logger.Error("Невозможно подключиться к источнику данных");
            }
            return open;
        }

        /// <summary>
        /// Only checks that the server returns a description list; the list is discarded and
        /// Descriptions is not updated.
        /// </summary>
        public bool DefinePropertyDescriptions()
        {
            RestApiClient client = new RestApiClient(_config.ConfigObject.Library.Addr, _config.ConfigObject.Security.Token);
            if (client.GetDescriptions() == null)
            {
                _logger.Error("Невозможно загрузить список используемых свойств");
                return false;
            }
            return true;
        }



        /// <summary>
        /// Reuses the single LibraryWeb window. Asking for the page already shown refreshes it, a
        /// different page is navigated to and recorded in NamePage, and an empty argument just
        /// shows the window on its last page.
        /// </summary>
        public void ShowLibrary(string page = "")
        {
            LibraryWeb dlg = LibraryWeb.GetInstance();
            if (page != "")
            {
                if (dlg.NamePage == page)
                {
                    dlg.RefreshWebView();
                }
                else
                {
                    dlg.NamePage = page;
                    dlg.Navigate(page);
                }
            }

            dlg.Show();
        }


        #endregion Command




        #region Helpers
        /// <summary>
        /// Authenticates by asking the server for the role tied to the configured token; a null or
        /// empty role counts as failed authorization. With a role it loads categories, vendors and
        /// descriptions, and a null for any of them fails. Exceptions are logged and returned as
        /// false so the constructor chain stops.
        /// </summary>
        private bool InitData()
        {
            try
            {
                // ToString throws if Token is null, and that exception lands in the catch below.
                string token = _config.ConfigObject.Security.Token.ToString();
                RestApiClient client = new RestApiClient(_config.ConfigObject.Library.Addr, _config.ConfigObject.Security.Token);
                Role = client.GetRole(_config.ConfigObject.Security.Token);
                if (Role != null && Role != "")
                {
                    Categories = client.GetCategories();
                    Vendors = client.GetVendors();
                    Descriptions = client.GetDescriptions();


                    if (Categories == null || Vendors == null || Descriptions == null)
                        return false;

                    return true;
                }
                else
                {
                    _logger.Error("Ошибка авторизации по токену");
                    return false;
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Ошибка инициализации плагина");
                return false;
            }


        }
        /// <summary>
        /// Puts a device's stored clipboard payload on the system clipboard, brings the host window
        /// to the front, then optionally centres the cursor and sends Ctrl+V. cnt counts retries:
        /// any exception makes the method call itself until cnt reaches 3, so a call starting at 0
        /// makes at most four attempts.
        /// </summary>
        public void SetClipboard(int deviceId, int cnt = 0)
        {
            try
            {
                // The local dir shadows the field. Example: with TempDir "\\tmp\\", version 7 and
                // device 42 the cache file is dir + "\\tmp\\rv_7_dev_42.json", one file per host
                // version and device.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                //Сохрани буфер обмена в фаил
                string filePath = dir + _config.ConfigObject.Library.TempDir + "rv_" + VersionRenga + "_dev_" + deviceId.ToString() + ".json";
                byte[] data = null;
                string format = "";


                if (File.Exists(filePath))
                {
                    // Cache age is measured from the last write. With CacheBinHour 24, a file
                    // written 23 hours ago is used, while one written 25 hours ago is ignored and
                    // the server is asked again.
                    DateTime lastDateTime = File.GetLastWriteTime(filePath);
                    TimeSpan timeInterval = TimeSpan.FromHours(_config.ConfigObject.Library.CacheBinHour);
                    if (DateTime.Now - lastDateTime < timeInterval)
                    {
                        // The cache holds the server's JSON unchanged, so Bin is base64 of
                        // compressed bytes, decoded and decompressed exactly as a fresh download;
                        // .Result blocks until decompression ends.
                        ClipboardData cd = JsonConvert.DeserializeObject<ClipboardData>(File.ReadAllText(filePath));
                        data = Convert.FromBase64String(cd.Bin);
                        data = Velveren.Common.Compression.DecompressAsync(data).Result;
                        format = cd.Format;
                    }
                }

                // Still null here means there was no cache file or it had expired.
                if (data == null)
                {
                    RestApiClient client = new RestApiClient(_config.ConfigObject.Library.Addr, _config.ConfigObject.Security.Token);


                    ClipboardData dev = client.GetClipBoard(deviceId, VersionRenga, true);

                    format = dev.Format;
                    data = Convert.FromBase64String(dev.Bin);
                    data = Velveren.Common.Compression.DecompressAsync(data).Result;

                    // Only payloads longer than 10 bytes after decompression are cached; shorter
                    // ones are still loaded onto the clipboard below.
                    if (data != null && data.Length > 10)
                    {
                        string output = JsonConvert.SerializeObject(dev, Formatting.Indented);
                        File.WriteAllText(filePath, output);
                    }

                }




                // The clipboard is filled before the window search, so it holds the payload even
                // if no host window is found and nothing is pasted.
                Clipboard.LoadClipboardFromBytes(data, format);
                _logger.Debug("Данные в буфере");

                //Перейти в окно в Рендер - Найти  
                Application.DoEvents();

                // Windows are searched in the current process because the host window belongs to
                // it. A title containing RengaWindowTitle picks the handle, and FirstOrDefault
                // gives 0 when none matches.
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                _logger.Debug("Определен процесс");

                var list = Sys.GetWindowTitlesByProcessId(proc.Id);
                _logger.Debug("Определены окна процесса");
                int win_hwnd = list.Where(p => p.Item2.Contains(_config.ConfigObject.Library.RengaWindowTitle)).Select(p => p.Item1).FirstOrDefault();
                _logger.Debug("Определен вьюпорт процесса");
                if (win_hwnd != 0)
                {
                    var rect = Sys.GetWindowRect(win_hwnd);
                    _logger.Debug("Получены коорд окна");
                    Sys.SetWindowTop(win_hwnd);
                    _logger.Debug("Фокус на окне");
                    Application.DoEvents();
                    if (_config.ConfigObject.Library.SetCursor)
                    {
                        // Moves the cursor to the window centre, taking Item1/Item3 as x edges and
                        // Item2/Item4 as y edges. Example: rect (100, 50, 900, 650) gives x =
                        // 800/2 + 100 = 500 and y = 600/2 + 50 = 350.
                        Sys.SetCursorPos((rect.Item3 - rect.Item1) / 2 + rect.Item1, (rect.Item4 - rect.Item2) / 2 + rect.Item2);
                        _logger.Debug("Установлен курсор на окно");
                    }


                    if (_config.ConfigObject.Library.SendPaste)
                    {
                        // Pasting goes ahead only if the host window is still in front after
                        // SetWindowTop; otherwise the throw below starts a retry.
                        var curHwnd = Sys.GetWindowTop();
                        if (curHwnd != win_hwnd)
                        {
                            string err = "Ошибка активного окна при вставке из библиотеки, неесоотв хэндлов";
                            _logger.Error(err);
                            throw new Exception(err);
                        }

                        // 1 and 3 send Ctrl+V to the handle through Sys helpers, 2 sends
                        // keystrokes to the foreground window, and any other value sends nothing.
                        switch (_config.ConfigObject.Library.SendPasteMethod)
                        {
                            case 1:
                                Sys.SendCtrlV(win_hwnd);
                                _logger.Debug("Отправил SendCtrlV");
                                break;
                            case 2:
                                SendKeys.SendWait("^v");
                                _logger.Debug("Отправил SendWait ^v");
                                break;
                            case 3:
                                Sys.SendCtrlV2(win_hwnd);
                                _logger.Debug("Отправил SendCtrlV2");
                                break;
                            default:
                                break;
                        }

                    }

                }



            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Ошибка записи в буфер обмена и вставки в ренгу");
                // Recursing from the catch nests attempts, so the finally below runs once per
                // attempt, innermost first.
                if (cnt < 3)
                {
                    cnt += 1;
                    _logger.Info(ex, $"Повторная вставка: {cnt}");
                    SetClipboard(deviceId, cnt);
                }
            }
            finally
            {
                // When ClearAfter is set, the clipboard is emptied after each attempt, whether it
                // succeeded or failed.
                if (_config.ConfigObject.Library.ClearAfter)
                    Clipboard.Clear();
            }
        }
        /// <summary>
        /// Maps the ClipboardVersion setting to a server filter: "all" sends null (no filter),
        /// "current" sends VersionRenga, and a numeric string sends that number. Any other text
        /// also leaves null.
        /// </summary>
        public object Search(List<int> categories, List<int> vendors, List<int> places, string text)
        {
            int? verClipboard = default;
            switch (_config.ConfigObject.Library.ClipboardVersion)
            {
                case "all":
                    verClipboard = null;
                    break;
                case "current":
                    verClipboard = VersionRenga;
                    break;
                default:
                    int cbv;
                    if (int.TryParse(_config.ConfigObject.Library.ClipboardVersion, out cbv))
                        verClipboard = cbv;
                    break;
            }

            RestApiClient client = new RestApiClient(_config.ConfigObject.Library.Addr, _config.ConfigObject.Security.Token);
            Devices = client.GetDevices(categories, vendors, places, text, verClipboard);
            if (Devices != null)
            {
                // Builds a vendor → category → device tree as anonymous objects. The inner joins
                // drop devices whose vendor or category id is absent from the lists InitData
                // loaded. Vendors and the categories inside each vendor are ordered by Sort, and
                // devices keep server order. Example: A (vendor 1, cat 5), B (vendor 1, cat 5) and
                // C (vendor 2, cat 5) give two vendor nodes, the first with one category holding A
                // and B.
                return Devices
                 .Join(Vendors,
                     device => device.VendorId,
                     vendor => vendor.VendorId,
                     (device, vendor) => new { d = device, v = vendor }
                 )
                 .Join(Categories,
                     a => a.d.CategoryId,
                     category => category.CategoryId,
                     (a, category) => new
                     {
                         VendorId = a.v.VendorId,
                         VendorName = a.v.VendorName,
                         VendorOrder = a.v.Sort,
                         CategoryId = category.CategoryId,
                         CategoryName = category.CategoryName,
                         CategoryOrder = category.Sort,
                         DeviceId = a.d.DeviceId,
                         DeviceName = a.d.DeviceName
                     }
                 )
                 .GroupBy(
                     device => device.VendorId,
                     device => device)
                 .Select(vendorGroup => new
                 {
                     VendorId = vendorGroup.Key,
                     VendorName = vendorGroup.First().VendorName,
                     VendorOrder = vendorGroup.First().VendorOrder,
                     Categories = vendorGroup
                         .GroupBy(
                             device => device.CategoryId,
                             device => device)
                         .Select(categoryGroup => new
                         {
                             CategoryId = categoryGroup.Key,
                             CategoryName = categoryGroup.First().CategoryName,
                             CategoryOrder = categoryGroup.First().CategoryOrder,
                             Devices = categoryGroup
                                 .Select(device => new
                                 {
                                     DeviceId = device.DeviceId,
                                     DeviceName = device.DeviceName
                                 })
                                 .ToList()
                         })
                         .OrderBy(category => category.CategoryOrder)
                         .ToList()
                 })
                 .OrderBy(vendor => vendor.VendorOrder)
                 .ToList();

            }

            // Returned when the server gave no device list, which is distinct from an empty tree.
            return null;

        }
        /// <summary>
        /// Passes straight through to the client with no exception handling, so client failures
        /// reach the caller.
        /// </summary>
        public DeviceDetail GetDeviceDetail(int deviceId)
        {

            RestApiClient client = new RestApiClient(_config.ConfigObject.Library.Addr, _config.ConfigObject.Security.Token);

            return client.GetDevicesDetail(deviceId);
        }
        /// <summary>
        /// Copies whatever the host has selected by focusing its window and sending Ctrl+C, then
        /// reads the clipboard back as bytes and format. The DoEvents calls let queued messages run
        /// so the copy completes before the read. A 0 handle returns (null, "").
        /// </summary>
        private (byte[] data, string formats) GetObjectClipboard(int winHwnd)
        {
            if (winHwnd != 0)
            {
                Sys.SetWindowTop(winHwnd);
                Application.DoEvents();

                SendKeys.SendWait("^c");
                Application.DoEvents();

                var clipboard = Clipboard.GetClipboard();
                Application.DoEvents();
                return clipboard;

            }
            return (null, "");

        }
        /// <summary>
        /// Uploads each selected object as a new library device by selecting it alone, copying it,
        /// mapping its properties to server descriptions and posting it. A failing object gets a
        /// report row and visual style 1, while a success gets style 2, and the loop continues.
        /// status records the last step reached and becomes the row's LastStatus.
        /// </summary>
        public List<DeviceAppendRow> GrubDevice(object param)
        {
            var lDevApRow = new List<DeviceAppendRow>();
            try
            {
                var meshes = import.GetMeshesWithParamById(import.current_selection, true, true, true);
                // A missing host window throws before any object is processed; the outer catch
                // logs it and an empty report is still saved.
                int winHwnd = Sys.GetWindowTitlesByProcessId(System.Diagnostics.Process.GetCurrentProcess().Id)
                        .Where(p => p.Item2.Contains(_config.ConfigObject.Library.RengaWindowTitle))
                        .Select(p => p.Item1)
                        .FirstOrDefault();
                if (winHwnd == 0)
                    throw new Velveren.Common.Error.WrongWindowHandleException();
                if (meshes != null && meshes.Count > 0)
                {

                    string status = "init"; ;
                    RestApiClient client = new RestApiClient(_config.ConfigObject.Library.Addr, _config.ConfigObject.Security.Token);


                    foreach (var mesh in meshes)
                    {
                        string name = "";
                        string vendor = "";
                        string category = "";

                        try
                        {
                            // Selecting only this mesh makes the following Ctrl+C copy this object
                            // and nothing else.
                            if (!import.SelectObject(new List<int> { mesh.id }))
                            {
                                status = "selecting";
                                throw new Exception("Ошибка выделения обьекта");
                            }

                            Application.DoEvents();
                            status = "selected";

                            var clipboard = GetObjectClipboard(winHwnd);
                            status = "clipboarded";
                            status = "ziped";
                            if (clipboard.data == null)
                                throw new Velveren.Common.Error.ClipboardDataMissingException();
                            var data = Convert.ToBase64String(clipboard.data);
                            var listProps = Descriptions.Select(p => p.RengaGuid).ToList();



                            // Keeps only the object properties whose id matches a description
                            // GUID, pairing each value with its description id. The query is lazy,
                            // so each lookup below runs the join again.
                            var fiteredProp = Descriptions
                               .Join(mesh.properties,
                                   p => p.RengaGuid,
                                   c => c.Id,
                                   (p, c) => new { descriptionId = p.DescriptionId, value = (object)c.Value, guid = p.RengaGuid }
                               );
                            // Well-known fields are picked by comparing GUIDs as strings with
                            // configured values. A missing value becomes "", except url, which
                            // stays null.
                            name = fiteredProp.Where(p => p.guid.ToString() == _config.ConfigObject.Library.NameGuid).Select(p => p.value).FirstOrDefault()?.ToString() ?? "";
                            vendor = fiteredProp.Where(p => p.guid.ToString() == _config.ConfigObject.Library.VendorGuid).Select(p => p.value).FirstOrDefault()?.ToString() ?? "";
                            category = fiteredProp.Where(p => p.guid.ToString() == _config.ConfigObject.Library.CategoryGuid).Select(p => p.value).FirstOrDefault()?.ToString() ?? "";
                            string url = fiteredProp.Where(p => p.guid.ToString() == _config.ConfigObject.Library.UrlGuid).Select(p => p.value).FirstOrDefault()?.ToString();
                            string imgs = fiteredProp.Where(p => p.guid.ToString() == _config.ConfigObject.Library.UrlImagesGuid).Select(p => p.value).FirstOrDefault()?.ToString() ?? "";
                            var uidRenga = fiteredProp.Where(p => p.guid.ToString() == _config.ConfigObject.Library.RengaGuid).Select(p => p.value).FirstOrDefault();


                            // Ids are found by exact name. An unknown vendor or category name
                            // yields 0 from FirstOrDefault, and the device is sent with that 0.
                            int vendorId = Vendors.Where(p => p.VendorName == vendor).Select(p => p.VendorId).FirstOrDefault();
                            int categoryId = Categories.Where(p => p.CategoryName == category).Select(p => p.CategoryId).FirstOrDefault();

                            var properiesValues = new Dictionary<int, object>();
                            // Dictionary.Add throws on a duplicate key, so two properties mapped
                            // to one description id fail this object.
                            foreach (var a in fiteredProp)
                            {
                                properiesValues.Add(a.descriptionId, a.value);
                            }

                            // An existing GUID on the object is parsed and sent. Without one,
                            // RengaGuid is null and the GUID returned by the server is written
                            // back below.
                            var dev = new DeviceAdd()
                            {
                                RengaGuid = uidRenga != null ? System.Guid.Parse(uidRenga.ToString()) : null,
                                Article = "",
                                CategoryId = categoryId,
                                VendorId = vendorId,
                                DeviceName = name != null ? name.ToString() : "",
                                DeviceId = 0,
                                Bin = data,
                                VerClipboard = clipboard.formats,
                                Img = "",
                                Properties = properiesValues,
                                UrlImages = imgs
                            };
                            status = "prepeared";
                            var resp = client.CreateDevice(dev);
                            if (resp != null)
                            {
                                status = resp.Status;
                                // Only "commit" counts as stored; any other status throws with the
                                // server's message.
                                if (status == "commit")
                                {
                                    if (resp.RengaGuid == null)
                                        throw new Velveren.Common.Error.DatabaseWriteException();

                                    // The object had no GUID, so the server's GUID is written into
                                    // its property to link model and library.
                                    if (uidRenga == null)
                                    {
                                        Dictionary<Guid, object> propsUpdate = new Dictionary<Guid, object>()
                                        {
                                        {new Guid(_config.ConfigObject.Library.RengaGuid), resp.RengaGuid }
                                        };

                                        var propChange = import.SetMeshPropertyValues(mesh.id, propsUpdate, true);
                                        // A non-empty result is treated as a failed write. The
                                        // device just created is then deleted on the server, and a
                                        // 0 return from DeleteDevice means that deletion also
                                        // failed.
                                        if (propChange.Count > 0)
                                        {
                                            if (client.DeleteDevice(resp.RengaGuid.Value) == 0)
                                            {
                                                throw new Velveren.Common.Error.RengaWriteException("Невозможно записать UID устройства и удалить добавленное устройство из БД");
                                            }
                                            else
                                            {
                                                status = "deleted";
                                                throw new Velveren.Common.Error.RengaWriteException("Невозможно записать UID устройства");
                                            }

                                        }
                                        else
                                            status = "setrengaguid";
                                    }
                                    status = "success";
                                }

                                else
                                {
                                    throw new Velveren.Common.Error.DatabaseWriteException(resp.MessageDescription);
                                }
                            }
                            else
                                throw new Exception("Устройство не добавлено");


                            // The success row carries the server GUID and operation; style 2 marks
                            // the object as uploaded.
                            lDevApRow.Add(new DeviceAppendRow() { Id = mesh.id, Uid = resp.RengaGuid, Vendor = vendor, Category = category, Name = name, LastStatus = status, DbStatus = resp.Operation + " " + resp.MessageDescription });
                            import.MeshChangeVisualStyle(new List<int>() { mesh.id }, (byte)2);
                        }
                        catch (Exception exc)
                        {
                            // The failure row has no Uid and keeps the status reached when the
                            // exception occurred.
                            lDevApRow.Add(new DeviceAppendRow() { Id = mesh.id, Vendor = vendor, Category = category, Name = name, LastStatus = status, DbStatus = exc.Message });
                            import.MeshChangeVisualStyle(new List<int>() { mesh.id }, (byte)1);
                        }
                    }

                }
            }
            catch (Exception ex)
            {

                _logger.Error(ex);
            }

            _logger.Info("---Результаты импорта устройств---");

            foreach (var devap in lDevApRow)
            {
                _logger.Info($"{devap.Uid} {devap.Id} {devap.LastStatus} {devap.DbStatus}");
            }
            // Report names come from the current time to the second, so two runs within one second
            // write the same file.
            SaveReport(lDevApRow, dir + _config.ConfigObject.Library.ReportDir + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture) + ".json");
            return lDevApRow;
        }
        /// <summary>
        /// Wraps the rows with a timestamp and writes indented JSON; write failures are logged and
        /// not rethrown.
        /// </summary>
        public void SaveReport(List<DeviceAppendRow> lda, string fileName)
        {
            _logger.Info("Сохранение отчета загрузки устройств");
            var dt = DateTime.Now;
            var dar = new DeviceAppendReport() { Dt = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture), Rows = lda };
            try
            {
                string output = JsonConvert.SerializeObject(dar, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(fileName, output);
            }
            catch (Exception exc)
            {
                _logger.Error(exc, "Ошибка сохранения отчета загрузки устройств, имя файла: " + fileName);
            }

        }
        #endregion Helpers

        #region Hook
        /// <summary>
        /// Installs the host hook only once, however often it is called.
        /// </summary>
        private void InitHook()
        {
            if (!_hookInited)
            {

                import.InitHook(null);

                _hookInited = true;
            }
        }
        /// <summary>
        /// The null-conditional call makes this safe to use from the constructor's catch before
        /// import exists; the flag is reset either way.
        /// </summary>
        private void DisposeHook()
        {
            import?.DisposeHook();
            _hookInited = false;
        }
        #endregion
        #region old Reports
        /// <summary>
        /// Lists report file names, newest first by creation time. A missing report directory gives
        /// an empty list.
        /// </summary>
        public List<string> GetReports()
        {
            var lReport = new List<string>();
            var direct = dir + _config.ConfigObject.Library.ReportDir;
            if (!Directory.Exists(direct))
                return lReport;
            var filesSorted = Directory.GetFiles(dir + _config.ConfigObject.Library.ReportDir, "*.json")
                       .Select(file => new { FilePath = file, CreatedAt = File.GetCreationTime(file) })
                       .OrderByDescending(file => file.CreatedAt)
                       .Select(file => file.FilePath)
                       .ToArray();
            foreach (var file in filesSorted)
            {
                lReport.Add(Path.GetFileName(file));
            }
            return lReport;
        }
        public DeviceAppendReport GetReport(string name)
        {
            try
            {
                // name is appended to the report directory as given, matching the plain file names
                // GetReports returns.
                return JsonConvert.DeserializeObject<DeviceAppendReport>(File.ReadAllText(dir + _config.ConfigObject.Library.ReportDir + name));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка чтения файла отчета: " + name);
                // A missing or unreadable file gives an empty report instead of null.
                return new DeviceAppendReport();
            }
        }
        #endregion

        /// <summary>
        /// true only means the client call threw nothing; its result is not checked.
        /// </summary>
        public bool SetFavorite(int deviceId, bool state)
        {
            try
            {
                RestApiClient client = new RestApiClient(_config.ConfigObject.Library.Addr, _config.ConfigObject.Security.Token);
                client.SetFavorite(deviceId, state);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Ошибка установки устройства как избранного");
                return false;
            }

        }

    }

}
