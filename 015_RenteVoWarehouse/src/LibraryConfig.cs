using Velveren.Common;

namespace RenteVo.Warehouse;

/// <summary>
/// Настройки склада (tools/Warehouse/config.json): библиотеки, каждая - своим пунктом меню и окном
/// </summary>
public class WarehouseConfig
{
    public List<LibraryConfig> Libraries { get; set; } = new();

    /// <summary>Ожидание WebView2, мс</summary>
    public int Timeout { get; set; } = 10000;
}

public class LibraryConfig
{
    public string Id { get; set; }
    public string Title { get; set; }
    /// <summary>Адрес каталога (страница библиотеки)</summary>
    public string Url { get; set; }
    /// <summary>Адрес REST API склада</summary>
    public string ApiUrl { get; set; }
    /// <summary>"local" - сервер склада; иное - сайт каталога</summary>
    public string BackendMode { get; set; }
    public byte MenuId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Top { get; set; }
    public int Left { get; set; }
    public double Zoom { get; set; }
}
