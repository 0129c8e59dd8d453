namespace RenteVo.Modules.AutoNumbering
{
    /// <summary>
    /// Константы для модуля "Автонумератор универсальный"
    /// </summary>
    internal static class AutoNumberingConstants
    {
        #region Типы сообщений (Data[1] от WebView)

        /// <summary>WebView → C#: запросить информацию о выбранных объектах.</summary>
        public const string MSG_GET_SELECTED_OBJECTS = "GetSelectedObjects";

        /// <summary>WebView → C#: запросить список доступных свойств для нумерации.</summary>
        public const string MSG_GET_AVAILABLE_PROPERTIES = "GetAvailableProperties";

        /// <summary>WebView → C#: запустить нумерацию выбранных объектов.</summary>
        public const string MSG_NUMBER_OBJECTS = "NumberObjects";

        /// <summary>WebView → C#: начать слежение за выделением в модели Renga (подписка на события).</summary>
        public const string MSG_START_SELECTION_WATCH = "AN.StartSelectionWatch";

        /// <summary>WebView → C#: остановить слежение за выделением в модели.</summary>
        public const string MSG_STOP_SELECTION_WATCH = "AN.StopSelectionWatch";

        #endregion

        #region Типы сообщений (Data[0] C# → WebView)

        /// <summary>C#: информация о выбранных объектах (count, ObjectIds).</summary>
        public const string MSG_SELECTED_OBJECTS_INFO = "SelectedObjectsInfo";

        /// <summary>C#: список свойств, доступных для нумерации.</summary>
        public const string MSG_AVAILABLE_PROPERTIES = "AvailableProperties";

        /// <summary>C#: результат нумерации (successCount/failCount и список ошибок).</summary>
        public const string MSG_NUMBERING_RESULT = "NumberingResult";

        #endregion

        #region Сообщения об ошибках

        /// <summary>Ошибка: нет выбранных объектов для нумерации.</summary>
        public const string ERROR_NO_SELECTION = "Нет выбранных объектов";

        /// <summary>Ошибка: проект не открыт.</summary>
        public const string ERROR_PROJECT_NOT_OPEN = "Проект не открыт";

        /// <summary>Ошибка: не удалось найти нужное свойство для нумерации.</summary>
        public const string ERROR_PROPERTY_NOT_FOUND = "Свойство не найдено";

        /// <summary>Ошибка: некорректный стартовый номер.</summary>
        public const string ERROR_INVALID_START_NUMBER = "Неверное значение начального номера";

        /// <summary>Ошибка: свойство не выбрано пользователем.</summary>
        public const string ERROR_PROPERTY_NOT_SELECTED = "Свойство не выбрано";

        /// <summary>Общая ошибка при выполнении нумерации.</summary>
        public const string ERROR_NUMBERING_FAILED = "Ошибка при нумерации";

        #endregion
    }
}
