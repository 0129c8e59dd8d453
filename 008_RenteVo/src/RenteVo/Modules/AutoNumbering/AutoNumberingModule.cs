using RenteVo.Modules.Handlers;

namespace RenteVo.Modules.AutoNumbering
{
    /// <summary>
    /// Модуль "Автонумератор универсальный" для RenteVo.Modules
    /// Автоматическая нумерация объектов по выбранному свойству
    /// </summary>
    internal class AutoNumberingModule : IModule
    {
        /// <summary>
        /// Уникальный идентификатор модуля
        /// </summary>
        public string Id => "AutoNumbering";

        /// <summary>
        /// Отображаемое имя модуля
        /// </summary>
        public string Name => "Автонумератор универсальный";

        /// <summary>
        /// Порядок отображения модуля в списке (меньшее значение - выше в списке)
        /// </summary>
        public int Order => 1;

        /// <summary>
        /// Путь к HTML файлу модуля относительно корня плагина
        /// </summary>
        public string HtmlPath => "UI/html/Modules/AutoNumbering.html";

        /// <summary>
        /// Путь к JS файлу модуля относительно корня плагина
        /// </summary>
        public string JsPath => "UI/js/Modules/AutoNumbering.js";

        /// <summary>
        /// Путь к CSS файлу модуля (опционально, null если не нужен)
        /// </summary>
        public string CssPath => "UI/css/Modules/AutoNumbering.css";

        /// <summary>
        /// Видимость модуля в списке (false - скрыт для обычного пользователя)
        /// </summary>
        public bool IsVisible => true;

        /// <summary>
        /// Создаёт обработчик для этого модуля
        /// </summary>
        public IModulesMessageHandler CreateHandler(ModulesWeb modulesWeb, Modules handling)
        {
            return new AutoNumberingHandler(modulesWeb, handling);
        }
    }
}
