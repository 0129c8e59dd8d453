namespace RenteVo.Modules.ResetZ
{
    /// <summary>
    /// Константы модуля «Сброс Z».
    /// </summary>
    internal static class ResetZConstants
    {
        #region Сообщения WebView → C#

        /// <summary>Начать слежение за выделением в модели.</summary>
        public const string MSG_START_SELECTION_WATCH = "ResetZ.StartSelectionWatch";

        /// <summary>Остановить слежение за выделением.</summary>
        public const string MSG_STOP_SELECTION_WATCH = "ResetZ.StopSelectionWatch";

        /// <summary>Запросить текущее состояние вертикального смещения выделенных объектов.</summary>
        public const string MSG_GET_SELECTION_Z = "ResetZ.GetSelectionZ";

        /// <summary>Сбросить Z выделенных объектов.</summary>
        public const string MSG_RESET = "ResetZ.Reset";

        #endregion

        #region Сообщения C# → WebView

        /// <summary>Текущее состояние выделения по Z.</summary>
        public const string MSG_SELECTION_Z = "ResetZ.SelectionZ";

        /// <summary>Результат сброса Z.</summary>
        public const string MSG_RESET_RESULT = "ResetZ.ResetResult";

        #endregion

        /// <summary>Текст кнопки действия.</summary>
        public const string ACTION_TITLE = "Сбросить Z";

        /// <summary>Заголовок окна подтверждения при ручном вводе высоты.</summary>
        public const string MESSAGE_HEADER = "Сброс Z";

        #region Ошибки и статусы

        /// <summary>Проект не открыт.</summary>
        public const string ERROR_PROJECT_NOT_OPEN = "Проект не открыт";

        /// <summary>Модель ещё не готова.</summary>
        public const string ERROR_MODEL_NOT_READY =
            "Модель Renga ещё не готова — повторите после загрузки проекта";

        /// <summary>Нет выделенных объектов.</summary>
        public const string ERROR_NO_SELECTION = "Нет выделенных объектов";

        /// <summary>Ошибка сброса Z.</summary>
        public const string ERROR_RESET_FAILED = "Ошибка при сбросе Z";

        #endregion

        #region Допуски

        /// <summary>Допуск сравнения высоты, мм.</summary>
        public const double Z_TOLERANCE_MM = 0.01;

        /// <summary>Допуск сравнения смещения.</summary>
        public const double OFFSET_TOLERANCE = 1e-06;

        #endregion
    }

    /// <summary>
    /// Источник вертикальной координаты объекта.
    /// </summary>
    internal enum ZSourceKind
    {
        /// <summary>Источник не определён.</summary>
        None = 0,

        /// <summary>Положение объекта.</summary>
        Placement = 1,

        /// <summary>3D-генеральная линия.</summary>
        Baseline3D = 2,
    }
}
