namespace RenteVo.Library
{
    /// <summary>
    /// Слот меню плагина, которого требует IRengaPlugin
    /// </summary>
    public partial class Handling
    {
        public byte MenuId => 0;
    }
}
