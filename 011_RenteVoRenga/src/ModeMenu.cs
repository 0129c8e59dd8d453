namespace RenteVo.Renga
{
    /// <summary>
    /// Перечисление режимов отображения плагина в интерфейсе Renga.
    /// </summary>
    enum ModeMenu
    {
        /// <summary>
        /// Режим кнопки на панели инструментов.
        /// </summary>
        Button = 1,

        /// <summary>
        /// Режим меню с подменю.
        /// </summary>
        Menu = 2,
    }
}
