namespace RenteVo.Modules.Handlers
{
    /// <summary>
    /// Интерфейс для регистрации модулей в плагине RenteVo.Modules
    /// </summary>
    internal interface IModule
    {
        /// <summary>
        /// Уникальный идентификатор модуля
        /// </summary>
        string Id { get; }
        
        /// <summary>
        /// Отображаемое имя модуля
        /// </summary>
        string Name { get; }
        
        /// <summary>
        /// Порядок отображения модуля в списке (меньшее значение - выше в списке)
        /// </summary>
        int Order { get; }
        
        /// <summary>
        /// Путь к HTML файлу модуля относительно корня плагина
        /// </summary>
        string HtmlPath { get; }
        
        /// <summary>
        /// Путь к JS файлу модуля относительно корня плагина
        /// </summary>
        string JsPath { get; }
        
        /// <summary>
        /// Путь к CSS файлу модуля (опционально, null если не нужен)
        /// </summary>
        string CssPath { get; }
        
        /// <summary>
        /// Видимость модуля в списке (false - скрыт)
        /// </summary>
        bool IsVisible { get; }
        
        /// <summary>
        /// Создаёт обработчик для этого модуля
        /// </summary>
        IModulesMessageHandler CreateHandler(ModulesWeb modulesWeb, Modules handling);
    }
}
