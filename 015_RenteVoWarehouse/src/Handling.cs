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

    // Задачи окна, которые еще не написаны (см. отчет сессии): регистрация устройств, шаблоны
    // свойств, вставка и копирование через буфер обмена хоста, фото и ссылки на изображения.
    private static Exception NotWritten(string job) => new NotImplementedException("Склад: задача не написана - " + job);

    public void AddDevice(string libraryId) => throw NotWritten(nameof(AddDevice));
    public void AddDeviceSingle(string libraryId) => throw NotWritten(nameof(AddDeviceSingle));
    public object ProbeRequiredProperties(object data) => throw NotWritten(nameof(ProbeRequiredProperties));
    public object CreateRequiredProperties(object data) => throw NotWritten(nameof(CreateRequiredProperties));
    public object FillRequiredProperties(object data) => throw NotWritten(nameof(FillRequiredProperties));
    public object PropertyTemplatesCaptureList() => throw NotWritten(nameof(PropertyTemplatesCaptureList));
    public object PropertyTemplatesCapture(object data) => throw NotWritten(nameof(PropertyTemplatesCapture));
    public object PropertyTemplatesEvaluate(object data) => throw NotWritten(nameof(PropertyTemplatesEvaluate));
    public object PropertyTemplatesApply(object data) => throw NotWritten(nameof(PropertyTemplatesApply));
    public void SetClipboard2(byte[] bin, string format, int deviceId, LibraryConfig library) => throw NotWritten(nameof(SetClipboard2));
    public string GetPhoto() => throw NotWritten(nameof(GetPhoto));
    public (byte[] bin, string format) GetDeviceClipboard(int deviceId) => throw NotWritten(nameof(GetDeviceClipboard));
    public object ProbeRengaClipboardForRegistration() => throw NotWritten(nameof(ProbeRengaClipboardForRegistration));
    public Task<object> ResolveImageRefsAsync(object data) => throw NotWritten(nameof(ResolveImageRefsAsync));

    public void Dispose()
    {
        _broker?.Unsubscribe(RstApplyRequestTopic, OnRstApplyRequest);
        foreach (var library in _config?.ConfigObject?.Libraries ?? new List<LibraryConfig>())
            LibraryWeb.CloseInstance(library.Id, true);
    }
}
