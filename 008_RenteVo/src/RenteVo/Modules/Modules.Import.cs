namespace RenteVo.Modules
{
    /// <summary>
    /// Вторая часть плагина «Модули»: подключение к хосту
    /// </summary>
    public partial class Modules
    {
        private Velveren.Import.Renga.App _import;
    }
}
