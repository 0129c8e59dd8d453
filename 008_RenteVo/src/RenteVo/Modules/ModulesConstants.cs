namespace RenteVo.Modules
{
    /// <summary>
    /// Константы для модуля RenteVo.Modules
    /// </summary>
    internal static class ModulesConstants
    {
        /// <summary>
        /// Имя панели, доступное в Renga как плагин.
        /// </summary>
        public const string PLUGIN_NAME = "Модули";

        #region Типы сообщений от браузера

        /// <summary>Страница WebView полностью загружена, можно отправлять сообщения.</summary>
        public const string MSG_PAGE_LOADED = "PageLoaded";

        #endregion

        #region Типы сообщений к браузеру

        /// <summary>Список доступных модулей для меню.</summary>
        public const string MSG_MODULES_LIST = "ModulesList";

        /// <summary>Модуль загружен и готов к использованию.</summary>
        public const string MSG_MODULE_LOADED = "ModuleLoaded";

        /// <summary>Вкладка модулей активна (для обновления выделения в UI).</summary>
        public const string MSG_MODULES_TAB_ACTIVE = "ModulesTabActive";

        /// <summary>Обработку хоста завершили.</summary>
        public const string MSG_JOB_DONE = "JobDone";

        /// <summary>Toast-статусы оставлены для совместимости с модулями.</summary>
        public const string MSG_STATUS = "Status";
        /// <summary>
        /// These values are matched by the UI and kept for modules that still send Status toasts.
        /// </summary>
        public const string TOAST_STATUS_WARNING = "warning";
        /// <summary>
        /// The success status is a style name, not a word like the other two, and must match what
        /// the UI expects.
        /// </summary>
        public const string TOAST_STATUS_SUCCESS = "gray-100";
        public const string TOAST_STATUS_ERROR = "error";

        #endregion

        #region Сообщения об ошибках

        /// <summary>Общая ошибка.</summary>
        public const string ERROR_GENERAL = "Произошла ошибка";

        #endregion

        #region Сообщения об успехе

        /// <summary>Операция выполнена успешно.</summary>
        public const string SUCCESS_OPERATION = "Операция выполнена успешно";

        #endregion
    }
}
