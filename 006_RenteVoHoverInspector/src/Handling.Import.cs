using Velveren.Import.Renga;

namespace RenteVo.HoverInspector
{
    public sealed partial class Handling
    {
        /// <summary>
        /// Импорт из хоста; null, если параметр плагина не приложение хоста или Open не удался
        /// </summary>
        private App _import;
    }
}
