using Velveren.Import.Renga;

namespace RenteVo.ViewportOverlay;

internal sealed partial class PropertyStampService
{
    /// <summary>
    /// Импорт из хоста, которым пишутся значения штампа; null - хоста нет, очередь не копится
    /// </summary>
    private readonly App? _import;
}
