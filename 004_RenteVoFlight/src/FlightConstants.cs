/*
 * Holds the plugin's shared constants: the name shown on toasts, generation defaults, the names of
 * messages exchanged with the web UI, toast status values, the Russian error, warning and success
 * texts users see, default name prefixes, and file dialog settings. Handlers such as ViewHandler
 * match incoming message names against these strings and pass the texts to toasts or to exception
 * messages. Changing a value therefore changes both the message protocol and what users read.
 */
namespace RenteVo.Flight;

/// <summary>
/// Константы плагина Полет - настройки, пути, сообщения и типы генерации
/// </summary>
internal static class FlightConstants
{
    #region Основные константы

    /// <summary>
    /// Passed as the toast title in every SendMessageToast call in ViewHandler.
    /// </summary>
    public const string PLUGIN_NAME = "Полет";

    #endregion

    #region Константы генерации

    /// <summary>
    /// Integer and float defaults for frame generation; the code that uses them decides their
    /// units.
    /// </summary>
    public const int DEFAULT_FRAMES = 60;
    public const int DEFAULT_INTERVAL = 11;
    public const int DEFAULT_SLEEP = 33;
    public const int DEFAULT_SCREENSHOT_WIDTH = 600;
    public const int DEFAULT_SCREENSHOT_HEIGHT = 600;
    public const float DEFAULT_SMOOTHNESS = 0.5f;
    public const float FRAME_PADDING_FACTOR = 1.2f;
    public const float FRAME_DISTANCE_FACTOR = 0.02f;

    #endregion

    #region Режимы генерации

    /// <summary>
    /// The mode strings have the same text as MSG_GENERATE and MSG_GENERATE_SMOOTH, so a mode value
    /// and the matching message name compare equal.
    /// </summary>
    public const string GENERATION_TYPE_GENERATE = "Generate";
    public const string GENERATION_TYPE_SMOOTH = "GenerateSmooth";

    #endregion

    #region Константы сообщений

    /// <summary>
    /// Message names are compared with ordinal, case-sensitive equality, as in
    /// ViewHandler.CanHandle, so the web page must send exactly these spellings; a misspelled name
    /// on either side matches no case.
    /// </summary>
    public const string MSG_PAGE_LOADED = "PageLoaded";
    public const string MSG_SET_POINT = "SetPoint";
    public const string MSG_DELETE_POINT = "DeletePoint";
    public const string MSG_CLEAR_POINTS = "ClearPoints";
    public const string MSG_SAVE_POINTS = "SavePoints";
    public const string MSG_LOAD_POINTS = "LoadPoints";
    public const string MSG_GENERATE = "Generate";
    public const string MSG_GENERATE_SMOOTH = "GenerateSmooth";
    public const string MSG_CLEAR_GENERATED = "ClearGenerated";
    public const string MSG_ADD_VIEW = "AddView";
    public const string MSG_UPDATE_VIEW = "UpdateView";
    public const string MSG_DELETE_VIEW = "DeleteView";
    public const string MSG_RENAME_VIEW = "RenameView";
    public const string MSG_UPDATE_VIEW_DESCRIPTION = "UpdateViewDescription";
    public const string MSG_APPLY_VIEW = "ApplyView";
    public const string MSG_LIST_CLOUD_VIEW_PACKS = "ListCloudViewPacks";
    public const string MSG_SELECT_CLOUD_VIEW_PACK = "SelectCloudViewPack";
    public const string MSG_CREATE_CLOUD_VIEW_PACK = "CreateCloudViewPack";
    public const string MSG_DELETE_CLOUD_VIEW_PACK = "DeleteCloudViewPack";
    public const string MSG_ADD_CLOUD_VIEW = "AddCloudView";
    public const string MSG_UPDATE_CLOUD_VIEW = "UpdateCloudView";
    public const string MSG_DELETE_CLOUD_VIEW = "DeleteCloudView";
    public const string MSG_RENAME_CLOUD_VIEW = "RenameCloudView";
    public const string MSG_UPDATE_CLOUD_VIEW_DESCRIPTION = "UpdateCloudViewDescription";
    public const string MSG_APPLY_CLOUD_VIEW = "ApplyCloudView";
    /// <summary>
    /// SetStartView toggles: ViewHandler clears the start view when the same source and id arrive
    /// again.
    /// </summary>
    public const string MSG_SET_START_VIEW = "SetStartView";
    public const string MSG_CLOUD_VIEWS_UPDATED = "CloudViewsUpdated";
    public const string MSG_CREATE_FLIGHT_PATH = "CreateFlightPath";
    public const string MSG_SAVE_FLIGHT_PATH = "SaveFlightPath";
    public const string MSG_SWITCH_FLIGHT_PATH = "SwitchFlightPath";
    public const string MSG_DELETE_FLIGHT_PATH = "DeleteFlightPath";
    public const string MSG_RENAME_FLIGHT_PATH = "RenameFlightPath";
    public const string MSG_PLAY = "Play";
    public const string MSG_SET_CAMERA_POSITION = "SetCameraPosition";
    public const string MSG_SET_CAMERA_POSITION_FROM_SLIDER = "SetCameraPositionFromSlider";
    public const string MSG_POINTS_UPDATED = "PointsUpdated";
    public const string MSG_GENERATED_UPDATED = "GeneratedUpdated";
    public const string MSG_VIEWS_UPDATED = "ViewsUpdated";
    public const string MSG_FLIGHT_PATHS_UPDATED = "FlightPathsUpdated";
    public const string MSG_INITIAL_PARAMETERS = "InitialParameters";
    public const string MSG_CURRENT_FLIGHT_PATH_CHANGED = "CurrentFlightPathChanged";
    public const string MSG_JOB_DONE = "JobDone";
    public const string MSG_STATUS = "Status";

    #endregion

    #region Константы UI

    /// <summary>
    /// Passed as the status argument of SendMessageToast; ViewHandler uses only the warning value.
    /// </summary>
    public const string TOAST_STATUS_WARNING = "warning";
    public const string TOAST_STATUS_SUCCESS = "gray-100";

    #endregion

    #region Константы ошибок

    /// <summary>
    /// These texts are used both as toast messages and as InvalidOperationException messages.
    /// ViewHandler.CloudError shows an exception's message unchanged when it matches none of its
    /// patterns, so these texts reach the user as written.
    /// </summary>
    public const string ERROR_ADDING_POINT = "Ошибка добавления точки";
    public const string ERROR_DELETING_POINT = "Ошибка удаления точки";
    public const string ERROR_INVALID_POINT_INDEX = "Неверный индекс точки";
    public const string ERROR_SAVING_FILE = "Ошибка сохранения файла";
    public const string ERROR_LOADING_FILE = "Ошибка загрузки файла";
    public const string ERROR_GENERATION = "Ошибка генерации точек";
    public const string ERROR_SMOOTH_GENERATION = "Ошибка плавной генерации";
    public const string ERROR_CREATING_VIEW = "Ошибка создания вида";
    public const string ERROR_ADDING_VIEW = "Ошибка добавления вида";
    public const string ERROR_UPDATING_VIEW = "Ошибка обновления вида";
    public const string ERROR_DELETING_VIEW = "Ошибка удаления вида";
    public const string ERROR_RENAMING_VIEW = "Ошибка переименования вида";
    public const string ERROR_UPDATING_VIEW_DESCRIPTION = "Ошибка обновления описания";
    public const string ERROR_APPLYING_VIEW = "Ошибка применения вида";
    public const string ERROR_INVALID_VIEW_INDEX = "Неверный индекс вида";
    public const string ERROR_CREATING_PATH = "Ошибка создания маршрута";
    public const string ERROR_SAVING_PATH = "Ошибка сохранения варианта";
    public const string ERROR_SWITCHING_PATH = "Ошибка переключения варианта";
    public const string ERROR_DELETING_PATH = "Ошибка удаления варианта";
    public const string ERROR_RENAMING_PATH = "Ошибка переименования варианта";
    public const string ERROR_PLAYBACK = "Ошибка воспроизведения";
    public const string ERROR_SETTING_CAMERA = "Ошибка установки позиции камеры";
    /// <summary>
    /// Thrown by ViewHandler when the cloud client reports no login, before any cloud edit or apply
    /// starts.
    /// </summary>
    public const string ERROR_CLOUD_LOGIN = "Войдите с помощью Зиккурат";
    public const string ERROR_CLOUD_NO_ORG = "Нет активной организации";
    public const string ERROR_CLOUD_PACK_ID = "Некорректный id набора";
    public const string ERROR_CLOUD_NO_PROJECT = "Нет идентификатора проекта";
    /// <summary>
    /// Thrown by LoadOwnedPackAsync when the pack owner differs from the login parsed from the
    /// scope; updating, deleting, renaming and describing cloud views go through that check, while
    /// applying a view does not.
    /// </summary>
    public const string ERROR_CLOUD_NOT_OWNER = "Изменять вид может только автор";
    /// <summary>
    /// Fallback text for cloud failures; CloudError appends " (таймаут)" to it for a cancelled
    /// operation.
    /// </summary>
    public const string ERROR_CLOUD_GENERIC = "Ошибка облачных видов";
    /// <summary>
    /// Chosen by CloudError whenever IsOffline finds a connection failure anywhere in the exception
    /// chain, including after the single automatic retry.
    /// </summary>
    public const string ERROR_CLOUD_OFFLINE = "Нет связи с облаком. Повторите через несколько секунд.";
    /// <summary>
    /// Chosen by CloudError when the exception message contains "422" or "unknown plugin".
    /// </summary>
    public const string ERROR_CLOUD_PLUGIN_NOT_READY =
        "Облако ещё не готово для Полёта (pluginId flight не в allowlist). Локальные виды работают.";
    public const string WARN_VIEW_OBJECTS_GONE =
        "Объекты этого вида в модели не найдены (удалены или заменены).";
    public const string WARN_START_VIEW_MISSING =
        "Не удалось открыть стартовый вид.";

    #endregion

    #region Константы успеха

    public const string SUCCESS_POINTS_SAVED = "Точки сохранены";
    public const string SUCCESS_POINTS_LOADED = "Точки загружены";
    /// <summary>
    /// {0} is a composite format placeholder, so this text needs string.Format with one argument,
    /// the path name.
    /// </summary>
    public const string SUCCESS_PATH_SAVED = "Вариант '{0}' сохранён";

    #endregion

    #region Константы имен по умолчанию

    /// <summary>
    /// The trailing space separates the prefix from the number: ViewHandler builds "Вид 3" from the
    /// number 3.
    /// </summary>
    public const string DEFAULT_VIEW_NAME_PREFIX = "Вид ";
    public const string DEFAULT_PATH_NAME_PREFIX = "Маршрут ";
    public const string DEFAULT_CLOUD_PACK_NAME = "Виды";

    #endregion

    #region Константы диалогов

    /// <summary>
    /// Uses Windows file dialog filter syntax, with description and pattern pairs separated by '|':
    /// text files first, then all files.
    /// </summary>
    public const string FILE_FILTER_TEXT = "Текстовый файл (*.txt)|*.txt|Все файлы (*.*)|*.*";
    public const string DEFAULT_POINTS_FILENAME = "points.txt";

    #endregion
}
