namespace RenteVo.Modules.PropertyConstructor
{
    /// <summary>
    /// Константы, используемые в модуле "Конструктор свойств".
    /// Строки-литералы централизованы, чтобы избежать опечаток
    /// при проверке сообщений и обработке ошибок.
    /// </summary>
    internal static class PropertyConstructorConstants
    {
        #region Имена сообщений входящих

        /// <summary>Запрос от UI: получить данные выделенного объекта.</summary>
        public const string MSG_GET_SELECTED_OBJECT = "GetSelectedObject";

        /// <summary>Запрос от UI: получить данные объекта по его идентификатору.</summary>
        public const string MSG_GET_OBJECT_BY_ID = "GetObjectById";

        /// <summary>Запрос от UI: обновить данные объекта в UI-дереве.</summary>
        public const string MSG_REFRESH_OBJECT = "RefreshObject";

        /// <summary>Универсальное сообщение от UI для действий модуля.</summary>
        public const string MSG_PROPERTY_BUILDER_ACTION = "PropertyBuilderAction";

        /// <summary>Запрос: список всех шаблонов.</summary>
        public const string MSG_GET_TEMPLATES = "GetTemplates";

        /// <summary>Запрос: данные одного шаблона.</summary>
        public const string MSG_GET_TEMPLATE = "GetTemplate";

        /// <summary>Запрос: создание нового шаблона.</summary>
        public const string MSG_CREATE_TEMPLATE = "CreateTemplate";

        /// <summary>Запрос: удаление шаблона.</summary>
        public const string MSG_DELETE_TEMPLATE = "DeleteTemplate";

        /// <summary>Запрос: переименование шаблона.</summary>
        public const string MSG_RENAME_TEMPLATE = "RenameTemplate";

        /// <summary>Запрос: обновление свойств шаблона.</summary>
        public const string MSG_UPDATE_TEMPLATE = "UpdateTemplate";

        /// <summary>Запрос: дублирование шаблона.</summary>
        public const string MSG_DUPLICATE_TEMPLATE = "DuplicateTemplate";

        /// <summary>Запрос: сохранение всех шаблонов на диск.</summary>
        public const string MSG_SAVE_TEMPLATES = "SaveTemplates";

        /// <summary>Запрос: добавление строки (значения) в шаблон.</summary>
        public const string MSG_ADD_ROW = "AddRow";

        /// <summary>Запрос: удаление строки из шаблона.</summary>
        public const string MSG_DELETE_ROW = "DeleteRow";

        /// <summary>Запрос: обновление строки.</summary>
        public const string MSG_UPDATE_ROW = "UpdateRow";

        /// <summary>Запрос: перемещение строки (drag-and-drop).</summary>
        public const string MSG_MOVE_ROW = "MoveRow";

        /// <summary>Запрос: выполнение шаблона для объекта.</summary>
        public const string MSG_EXECUTE_TEMPLATE = "ExecuteTemplate";

        /// <summary>Запрос: получение списка возможных источников значений.</summary>
        public const string MSG_GET_SOURCE_OPTIONS = "GetSourceOptions";

        /// <summary>Запрос: запись формулы в свойство объекта.</summary>
        public const string MSG_WRITE_FORMULA = "WriteFormula";

        /// <summary>Запрос: запись значения в свойство объекта.</summary>
        public const string MSG_WRITE_PROPERTY_VALUE = "WritePropertyValue";

        /// <summary>Запрос: обновление значения существующего свойства.</summary>
        public const string MSG_UPDATE_PROPERTY_VALUE = "UpdatePropertyValue";

        /// <summary>Запрос: обновление параметров.</summary>
        public const string MSG_UPDATE_PARAMETER_VALUE = "UpdateParameterValue";

        /// <summary>Запрос: экспорт шаблонов в файл.</summary>
        public const string MSG_EXPORT_TEMPLATE = "ExportTemplate";

        /// <summary>Запрос: импорт шаблонов из файла.</summary>
        public const string MSG_IMPORT_TEMPLATE = "ImportTemplate";

        #endregion

        #region Имена сообщений исходящих

        /// <summary>Ответ: информация об объекте (в т.ч. свойства).</summary>
        public const string MSG_OBJECT_INFO = "ObjectInfo";

        /// <summary>Сообщение: выбор объекта очищен (0 выбранных объектов).</summary>
        public const string MSG_SELECTION_CLEARED = "SelectionCleared";

        /// <summary>Сообщение: выбрано несколько объектов.</summary>
        public const string MSG_MULTIPLE_SELECTION = "MultipleSelection";

        /// <summary>Сообщение об ошибке получения информации об объекте.</summary>
        public const string MSG_OBJECT_INFO_ERROR = "ObjectInfoError";

        /// <summary>Список всех шаблонов.</summary>
        public const string MSG_TEMPLATES_LIST = "TemplatesList";

        /// <summary>Данные одного шаблона.</summary>
        public const string MSG_TEMPLATE_DATA = "TemplateData";

        /// <summary>Шаблон создан.</summary>
        public const string MSG_TEMPLATE_CREATED = "TemplateCreated";

        /// <summary>Шаблон удалён.</summary>
        public const string MSG_TEMPLATE_DELETED = "TemplateDeleted";

        /// <summary>Шаблон обновлён.</summary>
        public const string MSG_TEMPLATE_UPDATED = "TemplateUpdated";

        /// <summary>Шаблоны сохранены.</summary>
        public const string MSG_TEMPLATES_SAVED = "TemplatesSaved";

        /// <summary>Строка добавлена.</summary>
        public const string MSG_ROW_ADDED = "RowAdded";

        /// <summary>Строка удалена.</summary>
        public const string MSG_ROW_DELETED = "RowDeleted";

        /// <summary>Строка обновлена.</summary>
        public const string MSG_ROW_UPDATED = "RowUpdated";

        /// <summary>Строка перемещена.</summary>
        public const string MSG_ROW_MOVED = "RowMoved";

        /// <summary>Результат выполнения шаблона.</summary>
        public const string MSG_EXECUTION_RESULT = "ExecutionResult";

        /// <summary>Список возможных источников значений.</summary>
        public const string MSG_SOURCE_OPTIONS = "SourceOptions";

        /// <summary>Свойство успешно записано.</summary>
        public const string MSG_PROPERTY_VALUE_WRITTEN = "PropertyValueWritten";

        /// <summary>Шаблон экспортирован.</summary>
        public const string MSG_TEMPLATE_EXPORTED = "TemplateExported";

        /// <summary>Шаблон импортирован.</summary>
        public const string MSG_TEMPLATE_IMPORTED = "TemplateImported";

        #endregion

        #region Сообщения об ошибках

        /// <summary>Ошибка в модуле Конструктора свойств</summary>
        public const string ERROR_PROPERTY_BUILDER = "Ошибка в модуле 'Конструктор свойств'";

        /// <summary>Объект не найден</summary>
        public const string ERROR_OBJECT_NOT_FOUND = "Объект не найден";

        /// <summary>Нет выделенных объектов</summary>
        public const string ERROR_NO_SELECTION = "Нет выбранных объектов";

        /// <summary>Проект не открыт</summary>
        public const string ERROR_PROJECT_NOT_OPEN = "Проект не открыт";

        /// <summary>Шаблон не найден</summary>
        public const string ERROR_TEMPLATE_NOT_FOUND = "Шаблон не найден";

        /// <summary>Строка не найдена</summary>
        public const string ERROR_ROW_NOT_FOUND = "Строка не найдена";

        /// <summary>Ошибка сохранения</summary>
        public const string ERROR_SAVE_FAILED = "Ошибка сохранения";

        /// <summary>Ошибка импорта</summary>
        public const string ERROR_IMPORT_FAILED = "Ошибка импорта";

        /// <summary>Ошибка выполнения шаблона</summary>
        public const string ERROR_EXECUTION_FAILED = "Ошибка выполнения шаблона";

        #endregion

        #region Сообщения об успехе

        /// <summary>Данные объекта загружены</summary>
        public const string INFO_OBJECT_LOADED = "Данные объекта загружены";

        /// <summary>Выбор сброшен / выбор обновлен</summary>
        public const string INFO_SELECTION_UPDATED = "Выбор обновлён";

        /// <summary>Шаблоны сохранены</summary>
        public const string INFO_TEMPLATES_SAVED = "Шаблоны сохранены";

        /// <summary>Шаблон создан</summary>
        public const string INFO_TEMPLATE_CREATED = "Шаблон создан";

        /// <summary>Шаблон удален</summary>
        public const string INFO_TEMPLATE_DELETED = "Шаблон удалён";

        #endregion
    }
}
