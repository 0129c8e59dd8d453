using NLog;
using Velveren.Common;
using Velveren.Import;
using Velveren.Interface;

namespace RenteVo.Warehouse;

/// <summary>
/// Плагин склада: пункт меню "Библиотека" на каждую библиотеку из настроек; окно LibraryWeb
/// вызывает его члены
/// </summary>
public class Handling : IRengaPlugin, IBrokerClient
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private const string ToolId = "Warehouse";

    private IMessageBroker _broker;
    public Configuration<WarehouseConfig> _config;
    public Velveren.Import.Renga.App _import;

    public List<RengaAction> Actions { get; set; }
    public byte MenuId => 1;

    public string VersionRenga { get; private set; }
    public int BuildNumber { get; private set; }
    /// <summary>Формат буфера обмена объектов модели этой версии Renga</summary>
    public string VersionClipboard { get; private set; }

    public Handling(object parameter)
    {
        try
        {
            ReloadUserConfig();
            _import = new Velveren.Import.Renga.App();
            if (!_import.Open(new OpenParam { Mode = OpenMode.Plugin, Param = parameter }))
                throw new Exception("Нет подключения к Renga");
            var version = ((Renga.Application)parameter).Version;
            VersionRenga = $"{version.Major}.{version.Minor}";
            BuildNumber = version.BuildNumber;
            VersionClipboard = "application/renga-modelData-v" + _import.GetVersion();
            Actions = _config.ConfigObject.Libraries.Select(library => new RengaAction(
                "Библиотека", ActionRengaMenu.ObnobexPluginMenu, ActionRengaShowCase.Any, ActionRengaViewType.AnyView, "\\Warehouse.png",
                _ => ShowLibrary(library.Id, ""), library.MenuId, 999)).ToList();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Склад: ошибка инициализации");
        }
    }

    private const string RstApplyRequestTopic = "renga/request/warehouse/rst-apply";
    private const string RstApplyResponseTopic = "renga/response/warehouse/rst-apply";

    public void InitBrokerClient(IMessageBroker broker)
    {
        _broker = broker;
        _broker.Subscribe(RstApplyRequestTopic, OnRstApplyRequest);
    }

    /// <summary>
    /// Запрос конфигуратора (002): файл запроса - RstStyleApplyRequest. Ответ - сначала stage
    /// "accepted", затем результат применения стиля первой библиотекой.
    /// </summary>
    private void OnRstApplyRequest(Message message)
    {
        var packet = Newtonsoft.Json.Linq.JObject.Parse(string.IsNullOrWhiteSpace(message.Payload) ? "{}" : message.Payload);
        var correlationId = (string)packet["correlationId"];
        if (string.IsNullOrEmpty(correlationId)) return;
        void Reply(object reply) => _broker.Publish(new Message(RstApplyResponseTopic, Newtonsoft.Json.JsonConvert.SerializeObject(reply)));
        Reply(new { correlationId, stage = "accepted" });
        _ = Task.Run(async () =>
        {
            try
            {
                var request = Newtonsoft.Json.JsonConvert.DeserializeObject<Rst.RstStyleApplyRequest>(File.ReadAllText((string)packet["requestFile"]));
                var rstBin = string.IsNullOrWhiteSpace(request.RstBinBase64) ? null : Convert.FromBase64String(request.RstBinBase64);
                var service = new Rst.RstStyleService(GetApiClient(_config.ConfigObject.Libraries.First().Id), _import);
                var result = await service.ApplyAsync(request.PackageId, request.VariantId, request.Overrides, request.Payload, rstBin).ConfigureAwait(false);
                Reply(new
                {
                    correlationId, stage = "done",
                    status = result.Success ? "success" : result.Cancelled ? "cancelled" : "error",
                    message = result.Message, styleId = result.StyleId, styleName = result.StyleName,
                    isCategoryUpdate = result.IsCategoryUpdate, isCategoryFork = result.IsCategoryFork, warnings = result.Warnings,
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Склад: rst-apply");
                Reply(new { correlationId, stage = "done", status = "error", message = ex.Message });
            }
        });
    }

    public void ReloadUserConfig()
    {
        ToolPackageConventions.EnsureToolConfigLayout(ToolId);
        _config = Configuration<WarehouseConfig>.Instance;
        _config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath(ToolId), true);
    }

    private LibraryConfig Library(string libraryId) =>
        _config.ConfigObject.Libraries.FirstOrDefault(l => l.Id == libraryId) ?? throw new ArgumentException("Нет библиотеки " + libraryId);

    /// <summary>Окно библиотеки на странице page (пусто - адрес каталога библиотеки)</summary>
    public void ShowLibrary(string libraryId, string page)
    {
        var library = Library(libraryId);
        LibraryWeb.EnsureProfileMatchesRengaVersion(libraryId, this);
        var web = LibraryWeb.GetInstance(libraryId, this, library, _config.ConfigObject.Timeout);
        web.Navigate(string.IsNullOrEmpty(page) ? library.Url : page);
        web.Show();
        _broker?.Publish(new Message($"renga/stat/{ToolId}/Show/", Newtonsoft.Json.JsonConvert.SerializeObject(new { libraryId })));
    }

    public string GetBackendMode(string libraryId) => Library(libraryId).BackendMode ?? "local";

    public RestApiClient GetApiClient(string libraryId) => new RestApiClient(Library(libraryId).ApiUrl);

    public WebFormConfig BuildLibraryWebFormConfig(LibraryConfig library) => new WebFormConfig
    {
        Width = library.Width, Height = library.Height, Top = library.Top, Left = library.Left, Zoom = library.Zoom,
        Title = library.Title,
        TitleBarColor = WebFormConfig.CreateZiqquratTitleBarColor(), BorderColor = WebFormConfig.CreateZiqquratBorderColor(),
    };

    public void PublishSessionBridge(string method) => Telemetry.PublishSessionBridge(_broker, ToolId, method, "warehouse_webview");

    public void PublishAuthSuccess(string method) => Telemetry.PublishAuthSuccess(_broker, ToolId, method, "warehouse_webview");

    // ---- Буфер обмена хоста: Ctrl+C / Ctrl+V в окно Renga ----

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    private const string RengaClipboardPrefix = "application/renga-modelData";

    /// <summary>Ctrl+key сообщениями клавиатуры в окно Renga</summary>
    private void SendCtrlKey(System.Windows.Forms.Keys key)
    {
        var hwnd = (IntPtr)_import.GetWindowHandle();
        PostMessageW(hwnd, 0x100, (IntPtr)0x11, IntPtr.Zero);
        PostMessageW(hwnd, 0x100, (IntPtr)(int)key, IntPtr.Zero);
        PostMessageW(hwnd, 0x101, (IntPtr)(int)key, IntPtr.Zero);
        PostMessageW(hwnd, 0x101, (IntPtr)0x11, IntPtr.Zero);
    }

    private static bool Pump(Func<bool> done, int timeoutMs = 3000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!done() && DateTime.Now < until)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }

    /// <summary>Данные объектов Renga в буфере обмена и их формат; (null, "") - их нет</summary>
    private static (byte[] bin, string format) ReadRengaClipboard()
    {
        var data = System.Windows.Forms.Clipboard.GetDataObject();
        var format = data?.GetFormats().FirstOrDefault(f => f.StartsWith(RengaClipboardPrefix, StringComparison.Ordinal));
        return format != null && data.GetData(format) is MemoryStream stream ? (stream.ToArray(), format) : (null, "");
    }

    /// <summary>Объекты модели через буфер обмена Renga (выделить, Ctrl+C)</summary>
    private (byte[] bin, string format) CopyObjects(List<int> ids)
    {
        if (!_import.SelectObject(ids)) throw new Exception("Ошибка выделения объекта");
        System.Windows.Forms.Clipboard.Clear();
        SendCtrlKey(System.Windows.Forms.Keys.C);
        Pump(() => ReadRengaClipboard().bin != null);
        return ReadRengaClipboard();
    }

    /// <summary>Вставка устройства: данные в буфер обмена в формате Renga, Ctrl+V в окно Renga</summary>
    public void SetClipboard2(byte[] bin, string format, int deviceId, LibraryConfig library)
    {
        var data = new System.Windows.Forms.DataObject();
        data.SetData(string.IsNullOrEmpty(format) ? VersionClipboard : format, new MemoryStream(bin));
        System.Windows.Forms.Clipboard.SetDataObject(data, true);
        var before = _import.GetObjectIdsInModel().Count;
        SendCtrlKey(System.Windows.Forms.Keys.V);
        if (!Pump(() => _import.GetObjectIdsInModel().Count != before))
            throw new Exception($"Renga не вставила устройство {deviceId} ({library?.Id})");
        _logger.Info("Устройство {DeviceId} вставлено из библиотеки {LibraryId}", deviceId, library?.Id);
    }

    /// <summary>Буфер обмена объекта модели deviceId</summary>
    public (byte[] bin, string format) GetDeviceClipboard(int deviceId) => CopyObjects(new List<int> { deviceId });

    /// <summary>Снимок активного вида во временный PNG (путь)</summary>
    public string GetPhoto()
    {
        var path = Path.Combine(Path.GetTempPath(), "warehouse_" + Guid.NewGuid().ToString("N") + ".png");
        _import.MakeScreenShot(800, 600, path);
        return path;
    }

    /// <summary>Что лежит в буфере обмена для регистрации устройства: объекты Renga и их формат</summary>
    public object ProbeRengaClipboardForRegistration()
    {
        var (bin, format) = ReadRengaClipboard();
        if (bin == null)
            return new { status = "empty", message = "В буфере обмена нет объектов Renga: скопируйте объект в Renga (Ctrl+C)" };
        return new
        {
            status = "success", message = "Объекты Renga в буфере обмена", format, verClipboard = VersionClipboard,
            sameVersion = format == VersionClipboard, size = bin.Length, bin = Convert.ToBase64String(bin),
        };
    }

    // ---- Регистрация устройств на сервере склада ----

    /// <summary>Каждый выделенный объект - устройство склада</summary>
    public void AddDevice(string libraryId) => AddDevices(libraryId, _import.GetSelectedObjects().Select(id => new List<int> { id }).ToList());

    /// <summary>Выделенные объекты вместе - одно устройство склада</summary>
    public void AddDeviceSingle(string libraryId) => AddDevices(libraryId, new List<List<int>> { _import.GetSelectedObjects() });

    /// <summary>
    /// Устройства на сервер (POST devices): буфер обмена объектов, имя первого объекта, свойства по
    /// описаниям сервера (RengaGuid свойства); категория и производитель - те, чье имя равно
    /// значению свойства объекта. Итог - сообщением Renga
    /// </summary>
    private void AddDevices(string libraryId, List<List<int>> groups)
    {
        var rows = new List<string>();
        try
        {
            groups = groups.Where(g => g.Count > 0).ToList();
            if (groups.Count == 0) throw new Exception("Выделите объекты в модели");
            var client = GetApiClient(libraryId);
            var descriptions = client.GetJson("descriptions");
            var categories = client.GetJson("categories");
            var vendors = client.GetJson("vendors");
            foreach (var ids in groups)
            {
                try
                {
                    var (bin, format) = CopyObjects(ids);
                    if (bin == null) throw new Velveren.Common.Error.ClipboardDataMissingException();
                    var name = _import.GetProject().Model.GetObjects().GetById(ids[0]).Name;
                    var values = PropertiesOf(ids[0]).Where(p => p.Value != null).ToList();
                    int IdOf(Newtonsoft.Json.Linq.JToken list, string id, string name) => (int?)list.FirstOrDefault(x =>
                        values.Any(v => string.Equals(v.Value.ToString(), (string)x[name], StringComparison.OrdinalIgnoreCase)))?[id] ?? 0;
                    var device = new Dto.DeviceAdd
                    {
                        Code = "", Bin = Convert.ToBase64String(bin), VerClipboard = format, DeviceName = name ?? "", Article = "", Img = "", UrlImages = "",
                        CategoryId = IdOf(categories, "CategoryId", "CategoryName"), VendorId = IdOf(vendors, "VendorId", "VendorName"),
                        Properties = descriptions.Select(d => (id: (int)d["DescriptionId"], value: values.FirstOrDefault(v => v.Guid.ToString() == ((string)d["RengaGuid"])?.ToLowerInvariant()).Value))
                            .Where(d => d.value != null).ToDictionary(d => d.id, d => d.value),
                    };
                    var reply = client.PostJson("devices", device);
                    rows.Add($"{name}: {(string)reply["MessageDescription"] ?? (string)reply["message"]}");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Склад: устройство из объектов {Ids} не добавлено", string.Join(",", ids));
                    rows.Add($"{string.Join(",", ids)}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Склад: добавление устройств");
            rows.Add(ex.Message);
        }
        _import.ShowMessage("Склад", string.Join(Environment.NewLine, rows));
    }

    // ---- Обязательные свойства: {properties: [{guid, name, type}], values: {guid: value}} ----

    private static Newtonsoft.Json.Linq.JObject Data(object data) =>
        data as Newtonsoft.Json.Linq.JObject ?? Newtonsoft.Json.Linq.JObject.Parse(data?.ToString() ?? "{}");

    private static List<(Guid guid, string name, string type)> RequiredProperties(object data) =>
        (Data(data)["properties"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
            .Select(p => (Guid.Parse((string)p["guid"]), (string)p["name"], (string)p["type"] ?? "String")).ToList();

    private List<(Guid Guid, string Name, object Value)> PropertiesOf(int id)
    {
        var container = _import.GetProject().Model.GetObjects().GetById(id).GetProperties();
        var ids = container.GetIds();
        return Enumerable.Range(0, ids.Count).Select(i => container.GetS(ids.Get(i).ToString()))
            .Select(p => (p.Id, p.Name, Velveren.Import.Renga.Helper.GetValueByPropertyType(p))).ToList();
    }

    /// <summary>Какие свойства не зарегистрированы в проекте и у каких выделенных объектов их нет или они пусты</summary>
    public object ProbeRequiredProperties(object data)
    {
        var manager = _import.GetProject().PropertyManager;
        var registered = Enumerable.Range(0, manager.PropertyCount).Select(i => manager.GetPropertyIdS(i).ToLowerInvariant()).ToList();
        var ids = _import.GetSelectedObjects();
        return new
        {
            status = "success", selected = ids.Count,
            properties = RequiredProperties(data).Select(p => new
            {
                guid = p.guid, p.name, p.type, registered = registered.Contains(p.guid.ToString()),
                missingOn = ids.Where(id => !PropertiesOf(id).Any(x => x.Guid == p.guid)).ToList(),
                emptyOn = ids.Where(id => PropertiesOf(id).Any(x => x.Guid == p.guid && string.IsNullOrEmpty(x.Value?.ToString()))).ToList(),
            }).ToList(),
        };
    }

    /// <summary>Регистрирует недостающие свойства и назначает их типам выделенных объектов</summary>
    public object CreateRequiredProperties(object data)
    {
        var manager = _import.GetProject().PropertyManager;
        var registered = Enumerable.Range(0, manager.PropertyCount).Select(i => manager.GetPropertyIdS(i).ToLowerInvariant()).ToList();
        var created = new List<Guid>();
        var objects = _import.GetProject().Model.GetObjects();
        var types = _import.GetSelectedObjects().Select(id => objects.GetById(id).ObjectType).Distinct().ToList();
        foreach (var (guid, name, type) in RequiredProperties(data))
        {
            if (!registered.Contains(guid.ToString()))
            {
                if (!Enum.TryParse<Renga.PropertyType>("PropertyType_" + type, true, out var propertyType)
                    || !_import.CreateProperty<object>(name, propertyType, guid, null))
                    return new { status = "error", message = $"Свойство «{name}» не создано", created };
                created.Add(guid);
            }
            var operation = _import.GetProject().CreateOperation();
            operation.Start();
            foreach (var objectType in types) manager.AssignPropertyToTypeS(guid.ToString(), objectType.ToString());
            operation.Apply();
        }
        return new { status = "success", message = $"Создано свойств: {created.Count}", created, assignedTypes = types.Count };
    }

    /// <summary>Записывает значения values в выделенные объекты</summary>
    public object FillRequiredProperties(object data)
    {
        var values = (Data(data)["values"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject()).Properties()
            .ToDictionary(p => Guid.Parse(p.Name), p => (object)p.Value.ToString());
        var ids = _import.GetSelectedObjects();
        var errors = _import.SetMeshesPropertyValues(ids.ToDictionary(id => id, _ => values), true);
        return new
        {
            status = errors.Count == 0 ? "success" : "error",
            message = errors.Count == 0 ? $"Заполнено объектов: {ids.Count}" : "Не все значения записаны",
            filled = ids.Where(id => !errors.ContainsKey(id)).ToList(), errors = errors.Keys.ToList(),
        };
    }

    // ---- Шаблоны свойств: {template: {guid: "текст с {Имя свойства}"}} ----

    /// <summary>Свойства первого выделенного объекта (из них строится шаблон)</summary>
    public object PropertyTemplatesCaptureList()
    {
        var id = _import.GetSelectedObjects().FirstOrDefault();
        if (id == 0) return new { status = "error", message = "Выделите объект" };
        return new { status = "success", objectId = id, properties = PropertiesOf(id).Select(p => new { guid = p.Guid, name = p.Name, value = p.Value?.ToString() }).ToList() };
    }

    /// <summary>Значения свойств guids первого выделенного объекта - шаблон</summary>
    public object PropertyTemplatesCapture(object data)
    {
        var id = _import.GetSelectedObjects().FirstOrDefault();
        if (id == 0) return new { status = "error", message = "Выделите объект" };
        var guids = (Data(data)["guids"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).Select(g => Guid.Parse((string)g)).ToList();
        return new { status = "success", objectId = id, template = PropertiesOf(id).Where(p => guids.Contains(p.Guid)).ToDictionary(p => p.Guid.ToString(), p => p.Value?.ToString() ?? "") };
    }

    /// <summary>Значения шаблона для каждого выделенного объекта: {Имя} - значение его свойства</summary>
    private Dictionary<int, Dictionary<Guid, object>> EvaluateTemplate(object data)
    {
        var template = (Data(data)["template"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject()).Properties().ToList();
        return _import.GetSelectedObjects().ToDictionary(id => id, id =>
        {
            var properties = PropertiesOf(id);
            return template.ToDictionary(t => Guid.Parse(t.Name), t => (object)System.Text.RegularExpressions.Regex.Replace(t.Value.ToString(), @"\{([^{}]+)\}",
                m => properties.FirstOrDefault(p => string.Equals(p.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Value?.ToString() ?? ""));
        });
    }

    public object PropertyTemplatesEvaluate(object data) => new
    {
        status = "success",
        items = EvaluateTemplate(data).Select(kv => new { id = kv.Key, values = kv.Value.ToDictionary(v => v.Key.ToString(), v => v.Value) }).ToList(),
    };

    public object PropertyTemplatesApply(object data)
    {
        var values = EvaluateTemplate(data);
        var errors = _import.SetMeshesPropertyValues(values, true);
        return new
        {
            status = errors.Count == 0 ? "success" : "error",
            message = errors.Count == 0 ? $"Шаблон применен к объектам: {values.Count}" : "Не все значения записаны",
            applied = values.Keys.Where(id => !errors.ContainsKey(id)).ToList(), errors = errors.Keys.ToList(),
        };
    }

    /// <summary>
    /// Ссылки на изображения {items: [{ref}]}: адрес (http) - скачать, путь к файлу - прочитать;
    /// ответ - data URL каждой или ошибка
    /// </summary>
    public async Task<object> ResolveImageRefsAsync(object data)
    {
        var items = new List<object>();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        foreach (var item in Data(data)["items"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
        {
            var reference = (string)item["ref"] ?? "";
            try
            {
                var bytes = Uri.TryCreate(reference, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https")
                    ? await http.GetByteArrayAsync(uri).ConfigureAwait(false)
                    : File.ReadAllBytes(uri?.IsFile == true ? uri.LocalPath : reference);
                var type = reference.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || reference.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";
                items.Add(new { @ref = reference, status = "success", dataUrl = $"data:{type};base64,{Convert.ToBase64String(bytes)}" });
            }
            catch (Exception ex)
            {
                items.Add(new { @ref = reference, status = "error", message = ex.Message });
            }
        }
        return new { status = "success", items };
    }

    public void Dispose()
    {
        _broker?.Unsubscribe(RstApplyRequestTopic, OnRstApplyRequest);
        foreach (var library in _config?.ConfigObject?.Libraries ?? new List<LibraryConfig>())
            LibraryWeb.CloseInstance(library.Id, true);
    }
}
