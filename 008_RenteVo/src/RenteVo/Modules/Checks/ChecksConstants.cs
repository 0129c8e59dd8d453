namespace RenteVo.Modules.Checks
{
    /// <summary>
    /// Константы модуля «Мастер проверок».
    /// </summary>
    internal static class ChecksConstants
    {
        /// <summary>Идентификатор проверки расхождений свойств и override-параметров.</summary>
        public const string CheckIdPropertyOverrides = "property-overrides";

        /// <summary>Область проверки: вся модель.</summary>
        public const string ScopeModel = "model";

        /// <summary>Область проверки: только выделенные объекты.</summary>
        public const string ScopeSelection = "selection";

        #region Сообщения WebView → C#

        /// <summary>Запросить фильтры (диапазоны свойств) для новой проверки.</summary>
        public const string MSG_GET_FILTERS = "Checks.GetFilters";

        /// <summary>Запустить проверку с собранными фильтрами.</summary>
        public const string MSG_RUN = "Checks.Run";

        /// <summary>Выделить в модели объекты выбранных строк результата.</summary>
        public const string MSG_SELECT = "Checks.Select";

        /// <summary>Сбросить значения в выбранных строках результата.</summary>
        public const string MSG_RESET = "Checks.Reset";

        /// <summary>Начать слежение за выделением в модели.</summary>
        public const string MSG_START_SELECTION_WATCH = "Checks.StartSelectionWatch";

        /// <summary>Остановить слежение за выделением.</summary>
        public const string MSG_STOP_SELECTION_WATCH = "Checks.StopSelectionWatch";

        #endregion

        #region Сообщения C# → WebView

        /// <summary>Список фильтров для формы создания проверки.</summary>
        public const string MSG_FILTERS = "Checks.Filters";

        /// <summary>Результат запуска проверки.</summary>
        public const string MSG_RESULTS = "Checks.Results";

        /// <summary>Результат сброса значений.</summary>
        public const string MSG_RESET_RESULT = "Checks.ResetResult";

        /// <summary>Информация о текущем выделении в модели.</summary>
        public const string MSG_SELECTION_INFO = "Checks.SelectionInfo";

        #endregion

        #region Сообщения об ошибках

        /// <summary>Проект не открыт.</summary>
        public const string ERROR_PROJECT_NOT_OPEN = "Проект не открыт";

        /// <summary>Модель Renga ещё не готова.</summary>
        public const string ERROR_MODEL_NOT_READY =
            "Модель Renga ещё не готова — повторите через несколько секунд";

        /// <summary>Нет выбранных объектов для проверки в области «Выделение».</summary>
        public const string ERROR_NO_SELECTION = "Нет выбранных объектов";

        /// <summary>Нет выбранных строк для действия.</summary>
        public const string ERROR_NO_ITEMS = "Нет выбранных строк";

        /// <summary>Общая ошибка при выполнении проверки.</summary>
        public const string ERROR_RUN_FAILED = "Ошибка при проверке";

        /// <summary>Общая ошибка при сбросе значений.</summary>
        public const string ERROR_RESET_FAILED = "Ошибка при сбросе значений";

        /// <summary>Не удалось выделить объекты в модели.</summary>
        public const string ERROR_SELECT_FAILED = "Не удалось выделить объекты в модели";

        #endregion
    }
}
