using Velveren.Import.Renga;

namespace RenteVo.ViewportOverlay
{
    public sealed partial class Handling
    {
        /// <summary>
        /// Импорт из хоста; null, если параметр плагина не приложение хоста
        /// </summary>
        private App _import;
    }
}
