/*
 * Keeps a per-project folder on disk that holds saved camera views, their PNG screenshots and
 * flight paths, with index.json as the table of contents that lists every stored item and the
 * optional start view. A constructor resolves the folder, binds every derived path and creates any
 * missing subfolders plus an empty index. SaveViews and SavePaths replace the whole indexed list,
 * write each item to a file named by its position, then save the index; views also pass through
 * the screenshot helpers, and afterwards any view or screenshot file the index no longer names is
 * deleted. Loading reads the index first and then only the files it references, skipping missing
 * or unreadable ones. Each change to the index loads it, edits it in memory and writes the whole
 * file back, and the start view is cleared or shifted whenever the local or cloud view it points
 * to disappears.
 */
using Velveren.Import.Renga;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using RenteVo.Flight.Models;

namespace RenteVo.Flight
{
    public class FlightStorage
    {
        /// <summary>
        /// All directory and file fields are set only by BindPaths, and every other method builds
        /// its paths from them, so BindPaths must run before anything else touches the disk.
        /// </summary>
        private string _storageDirectory;
        private string _viewsDirectory;
        /// <summary>
        /// Screenshots live inside the views folder, but Directory.GetFiles with a pattern searches
        /// only the top directory, so the *.json and view_*.json scans of the views folder never
        /// reach the PNGs.
        /// </summary>
        private string _screenshotsDirectory;
        private string _pathsDirectory;
        private string _indexFile;
        // Логгер определен локально
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        
        // Константы для имен папок
        private const string STORAGE_FOLDER_NAME = "ziqqurat";
        private const string VIEWS_FOLDER_NAME = "views";
        private const string SCREENSHOTS_FOLDER_NAME = "screenshots";
        private const string PATHS_FOLDER_NAME = "paths";
        /// <summary>
        /// TryOpenExisting treats the presence of this file alone as proof that a storage folder
        /// already exists.
        /// </summary>
        private const string INDEX_FILE_NAME = "index.json";

        /// <summary>
        /// Fails with InvalidOperationException when no project directory is available, so a
        /// FlightStorage built this way always has a bound folder and an initialized layout.
        /// </summary>
        public FlightStorage(Velveren.Import.Renga.App import)
        {
            string storageDirectory = ResolveStorageDirectory(import);

            // A null here covers both a null import and a project whose directory is empty.
            if (string.IsNullOrEmpty(storageDirectory))
            {
                throw new InvalidOperationException("Не удалось получить директорию проекта. Убедитесь, что проект открыт.");
            }

            BindPaths(storageDirectory);
            InitializeStorage();
        }

        /// <summary>
        /// Конструктор для работы с явно заданной папкой хранилища.
        /// </summary>
        internal FlightStorage(string storageDirectory)
        {
            // A whitespace-only path is rejected with ArgumentNullException as well, not only a
            // null one.
            if (string.IsNullOrWhiteSpace(storageDirectory))
            {
                throw new ArgumentNullException(nameof(storageDirectory));
            }

            BindPaths(storageDirectory);
            InitializeStorage();
        }

        /// <summary>
        /// Папка хранилища для текущего проекта Renga: рядом с проектом, имя проекта с расширением <c>.zqrt</c>.
        /// Возвращает null, если проект не открыт.
        /// </summary>
        internal static string ResolveStorageDirectory(Velveren.Import.Renga.App import)
        {
            if (import == null)
            {
                return null;
            }

            // Without a project directory there is nowhere to place the storage folder, so null is
            // returned rather than a relative path.
            string projectDirectory = import.GetProjectDirectory();
            if (string.IsNullOrEmpty(projectDirectory))
            {
                return null;
            }

            string projectName = import.GetProjectName();
            // Used only when the project name is empty, so such a project resolves to default.zqrt
            // inside its directory.
            string defaultName = "default";
            if (!string.IsNullOrEmpty(projectName))
            {
                // Example: a project name "House.rnp" loses its extension and gives the folder
                // "<projectDirectory>\House.zqrt".
                defaultName = Path.GetFileNameWithoutExtension(projectName);
            }

            return Path.Combine(projectDirectory, defaultName + ".zqrt");
        }

        /// <summary>
        /// Как <c>new FlightStorage(import)</c>, но только если файл <c>index.json</c> уже есть.
        /// Не создаёт пустое хранилище.
        /// </summary>
        internal static FlightStorage TryOpenExisting(Velveren.Import.Renga.App import)
        {
            // Passes a possible null straight on; the string overload returns null for it, so no
            // folder is created without a project.
            return TryOpenExisting(ResolveStorageDirectory(import));
        }

        /// <summary>
        /// Открывает хранилище по явной папке, только если <c>index.json</c> уже есть.
        /// </summary>
        internal static FlightStorage TryOpenExisting(string storageDirectory)
        {
            if (string.IsNullOrWhiteSpace(storageDirectory))
            {
                return null;
            }

            // Only index.json is checked; if it exists but subfolders are missing, the constructor
            // below recreates them and leaves the index untouched.
            bool hasIndex = File.Exists(Path.Combine(storageDirectory, INDEX_FILE_NAME));
            if (!hasIndex)
            {
                return null;
            }

            return new FlightStorage(storageDirectory);
        }

        private void BindPaths(string storageDirectory)
        {
            // Layout example for folder F: views in F\views, screenshots in F\views\screenshots,
            // paths in F\paths and the index at F\index.json.
            _storageDirectory = storageDirectory;
            _viewsDirectory = Path.Combine(_storageDirectory, VIEWS_FOLDER_NAME);
            _screenshotsDirectory = Path.Combine(_viewsDirectory, SCREENSHOTS_FOLDER_NAME);
            _pathsDirectory = Path.Combine(_storageDirectory, PATHS_FOLDER_NAME);
            _indexFile = Path.Combine(_storageDirectory, INDEX_FILE_NAME);
        }

        /// <summary>
        /// Инициализация хранилища - создание папок и индексного файла
        /// </summary>
        private void InitializeStorage()
        {
            // Directory.CreateDirectory would also succeed on an existing folder; the Exists
            // checks only decide whether a creation gets logged.
            try
            {
                 // Создаем папку хранилища
                if (!Directory.Exists(_storageDirectory))
                {
                    Directory.CreateDirectory(_storageDirectory);
                    _logger.Info($"Создана папка хранилища: {_storageDirectory}");
                }

                // Создаем папку для видов
                if (!Directory.Exists(_viewsDirectory))
                {
                    Directory.CreateDirectory(_viewsDirectory);
                    _logger.Info($"Создана папка видов: {_viewsDirectory}");
                }

                // Создаем папку для скриншотов
                if (!Directory.Exists(_screenshotsDirectory))
                {
                    Directory.CreateDirectory(_screenshotsDirectory);
                    _logger.Info($"Создана папка скриншотов: {_screenshotsDirectory}");
                }

                // Создаем папку для маршрутов
                if (!Directory.Exists(_pathsDirectory))
                {
                    Directory.CreateDirectory(_pathsDirectory);
                    _logger.Info($"Создана папка маршрутов: {_pathsDirectory}");
                }

                // Создаем индексный файл если его нет
                if (!File.Exists(_indexFile))
                {
                    // A fresh index carries Version 1, empty view and path lists and no start
                    // view, so later LoadIndex calls always find a file.
                    var emptyIndex = new StorageIndex();
                    SaveIndex(emptyIndex);
                    _logger.Info($"Создан файл индекса: {_indexFile}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка инициализации хранилища");
                // Rethrown so the constructor fails instead of returning an object whose folders
                // may not exist.
                throw;
            }
        }

        #region Работа с видами

        /// <summary>
        /// Сохраняет список видов в папку хранилища.
        /// Каждый вид сохраняется в отдельный JSON файл, скриншоты - в папку screenshots.
        /// </summary>
        /// <param name="views">Список видов для сохранения</param>
        public void SaveViews(List<ViewState> views)
        {
            try
            {
                // Saving an empty or null list means deleting every stored view, not leaving the
                // old ones in place.
                if (views == null || views.Count == 0)
                {
                    _logger.Warn("Список видов пуст, очищаем хранилище");
                    ClearViews();
                    return;
                }

                // Загружаем существующий индекс
                var index = LoadIndex();
                // Only the view entries are rebuilt; path entries and the start view in the same
                // index survive this save.
                index.Views.Clear();

                // Сохраняем каждый вид в отдельный файл
                for (int i = 0; i < views.Count; i++)
                {
                    var sourceView = views[i];
                    // EnsureId runs on the caller's object, not on the copy, so whatever id it
                    // leaves there is what DropOrphanLocalStart later compares with the start
                    // view.
                    sourceView.EnsureId();

                    // Делаем копию вида (скриншот сохраняется отдельно)
                    var viewCopy = new ViewState
                    {
                        Id = sourceView.Id,
                        Name = sourceView.Name,
                        Description = sourceView.Description,
                        ScreenshotPath = sourceView.ScreenshotPath, // Временно сохраняем путь, потом перезапишем
                        CameraPosition = sourceView.CameraPosition,
                        TargetPosition = sourceView.TargetPosition,
                        UpVector = sourceView.UpVector,
                        ViewVisualStyle = sourceView.ViewVisualStyle,
                        VisibleUniqueIds = sourceView.VisibleUniqueIds != null ? new List<string>(sourceView.VisibleUniqueIds) : new List<string>(),
                        ObjectVisibility = sourceView.ObjectVisibility != null ? new Dictionary<int, bool>(sourceView.ObjectVisibility) : null,
                        ObjectVisualStyles = sourceView.ObjectVisualStyles != null ? new Dictionary<int, byte>(sourceView.ObjectVisualStyles) : new Dictionary<int, byte>(),
                        ObjectVisualStylesByUniqueId =
                            sourceView.ObjectVisualStylesByUniqueId != null
                                ? new Dictionary<string, byte>(
                                    sourceView.ObjectVisualStylesByUniqueId,
                                    StringComparer.OrdinalIgnoreCase)
                                : null
                    };

                    // Генерируем имя файла для вида
                    var viewId = $"view_{(i + 1):D3}";

                    // Сохраняем вид (скриншот будет сохранен отдельно)
                    SaveView(viewCopy, viewId, i + 1);

                    // Добавляем в индекс
                    var viewMetadata = new ViewMetadata
                    {
                        Id = viewId,
                        Name = sourceView.Name ?? $"Вид {i + 1}",
                        Description = sourceView.Description ?? "",
                        File = $"{VIEWS_FOLDER_NAME}/{viewId}.json",
                        Screenshot = viewCopy.ScreenshotPath, // Относительный путь к скриншоту, установленный в SaveView
                        Created = DateTime.UtcNow,
                        Modified = DateTime.UtcNow
                    };

                    // The entry Id is the positional name view_NNN (i = 0 gives view_001, i = 1234
                    // gives view_1235), not the view's own Id; DeleteView matches on this name,
                    // while a local start view matches the view's own Id. Reordering the list
                    // therefore renames files on the next save.
                    index.Views.Add(viewMetadata);
                }

                // Сохраняем обновленный индекс
                DropOrphanLocalStart(index, views);
                // Called before SaveIndex so that a start view pointing at a view missing from the
                // new list is cleared in the same write.
                SaveIndex(index);
                // Must follow SaveIndex because it reads the new entries; e.g. going from five
                // views to three deletes view_004.json, view_005.json and their PNGs, and also the
                // old PNG of any view whose screenshot could not be saved this time.
                RemoveUnindexedViewFiles(index);

                _logger.Info($"Сохранено {views.Count} видов");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка сохранения видов");
                throw;
            }
        }

        /// <summary>
        /// Сохраняет скриншот вида как отдельный PNG файл в папку screenshots.
        /// </summary>
        /// <param name="originalScreenshotPath">Скриншот может храниться в формате base64 строки, которая начинается с "data:image".  Или по исходному пути где плагин сохранил bitmap.</param>
        /// <param name="viewId">Идентификатор вида (имя файла)</param>
        /// <returns>Относительный путь к скриншоту или null</returns>
        private string SaveScreenshot(string originalScreenshotPath, string viewId)
        {
            // A view without a screenshot gets a null path in its JSON and in the index entry.
            if (string.IsNullOrEmpty(originalScreenshotPath))
            {
                return null;
            }

            try
            {
                // The target name comes from the positional id, so it overwrites whatever PNG the
                // same slot held on the previous save.
                var screenshotFile = Path.Combine(_screenshotsDirectory, $"{viewId}.png");

                    // Если это путь к существующему файлу - копируем напрямую
                    byte[] imageData = null;
                    // An existing file wins over the data-URL check; views returned by LoadViews
                    // carry a data URL instead, so saving them again goes through the decoding
                    // branch.
                    if (File.Exists(originalScreenshotPath))
                    {
                        // Путь указывает на существующий файл - копируем
                        imageData = File.ReadAllBytes(originalScreenshotPath);
                    }
                    else if (originalScreenshotPath.StartsWith("data:image"))
                    {
                        // Это Data URL - конвертируем в байты
                        imageData = Convert.FromBase64String(
                            originalScreenshotPath.Substring(originalScreenshotPath.IndexOf(",") + 1)
                        );
                    }
                    else
                    {
                        // Не найден файл или невалидный формат
                        return null;
                    }

                    // The bytes are written unchanged under a .png name, whatever format the
                    // source held.
                    File.WriteAllBytes(screenshotFile, imageData);
                    // Example: for "data:image/png;base64,AAAA" only the text after the first
                    // comma is decoded; without a comma IndexOf gives -1, the whole string is
                    // decoded, that throws, and the catch below returns null.
                    _logger.Debug($"Сохранен скриншот: {screenshotFile}");

                    // Возвращаем относительный путь от корня хранилища
                    return Path.Combine(VIEWS_FOLDER_NAME, SCREENSHOTS_FOLDER_NAME, $"{viewId}.png");
            }
            catch (Exception ex)
            {
                // A screenshot failure never stops the view itself from being saved; the view just
                // ends up with no screenshot reference.
                _logger.Warn(ex, $"Не удалось сохранить скриншот для вида {viewId}");
                return null;
            }
        }

        /// <summary>
        /// Загружает скриншот из папки screenshots и конвертирует в base64 Data URL.
        /// </summary>
        private string LoadScreenshotAsBase64(string relativePath)
        {
            // Null or empty means the index entry had no screenshot, and the loaded view gets a
            // null ScreenshotPath.
            if (string.IsNullOrEmpty(relativePath))
            {
                return null;
            }

            try
            {
                // The relative path may use forward or back slashes (SaveScreenshot builds it with
                // Path.Combine), and both resolve here against the storage root.
                var screenshotPath = Path.Combine(_storageDirectory, relativePath);
                if (File.Exists(screenshotPath))
                {
                    var imageBytes = File.ReadAllBytes(screenshotPath);
                    var base64 = Convert.ToBase64String(imageBytes);
                    // The MIME type is always image/png, matching the .png names SaveScreenshot
                    // writes.
                    return $"data:image/png;base64,{base64}";
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"Не удалось загрузить скриншот: {relativePath}");
            }

            return null;
        }

        /// <summary>
        /// Сохраняет один ViewState в JSON файл.
        /// </summary>
        /// <param name="view">Вид для сохранения</param>
        /// <param name="viewId">Идентификатор вида</param>
        /// <param name="index">Порядковый номер (для логирования)</param>
        private void SaveView(ViewState view, string viewId, int index)
        {
            // Overwrites view.ScreenshotPath in place, which is why SaveViews passes a copy and
            // the caller's view keeps its original path or data URL.
            try
            {
                // Скриншот сохраняется отдельно, в ViewState оставляем относительный путь
                var originalScreenshotPath = view.ScreenshotPath;
                // From here on the JSON stores only the relative screenshot path or null, never
                // the image bytes.
                view.ScreenshotPath = SaveScreenshot(originalScreenshotPath, viewId);

                var filePath = Path.Combine(_viewsDirectory, $"{viewId}.json");
                // Written with Newtonsoft defaults and read back through ViewState.FromStorageJson
                // in LoadViews.
                var json = JsonConvert.SerializeObject(view, Formatting.Indented);
                File.WriteAllText(filePath, json);

                _logger.Debug($"Сохранен вид: {filePath}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Ошибка сохранения вида {viewId}");
                throw;
            }
        }

        /// <summary>
        /// Загружает все виды из папки хранилища.
        /// Скриншоты загружаются из папки screenshots и конвертируются в base64.
        /// </summary>
        /// <returns>Список загруженных видов</returns>
        public List<ViewState> LoadViews()
        {
            try
            {
                // Views come back in index order, which is the order of the last SaveViews call
                // minus any deleted entries.
                var index = LoadIndex();
                var views = new List<ViewState>();
                // Two index entries that point at the same file, in any letter case or slash
                // style, yield one loaded view.
                var loadedViewFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var viewMetadata in index.Views)
                {
                    try
                    {
                        var viewPath = Path.Combine(_storageDirectory, viewMetadata.File);
                        // A missing file is logged and skipped, so the returned list can be
                        // shorter than the index.
                        if (!File.Exists(viewPath))
                        {
                            _logger.Warn($"Файл вида не найден: {viewPath}");
                            continue;
                        }

                        var normalizedViewPath = Path.GetFullPath(viewPath);
                        if (!loadedViewFiles.Add(normalizedViewPath))
                        {
                            continue;
                        }

                        var json = File.ReadAllText(viewPath);
                        var view = ViewState.FromStorageJson(json);
                        // A file that parses to null is skipped silently, without a warning.
                        if (view == null)
                        {
                            continue;
                        }

                        view.EnsureId();

                        // Загружаем скриншот из папки screenshots
                        view.ScreenshotPath = LoadScreenshotAsBase64(viewMetadata.Screenshot);

                        views.Add(view);
                    }
                    catch (Exception ex)
                    {
                        // A broken view file is logged and skipped, and the remaining views still
                        // load.
                        _logger.Error(ex, $"Ошибка загрузки вида {viewMetadata.Id}");
                    }
                }

                // Any local start view whose view did not load, because its file is missing or
                // unreadable, is cleared and the index rewritten here.
                if (DropOrphanLocalStart(index, views))
                {
                    SaveIndex(index);
                }

                _logger.Info($"Загружено {views.Count} видов");
                return views;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка загрузки видов");
                // Failures outside the per-view loop, such as an unreadable index that LoadIndex
                // rethrows, give an empty list instead of an exception.
                return new List<ViewState>();
            }
        }

        /// <summary>
        /// Удаляет вид по его идентификатору: удаляет JSON файл, скриншот и запись из индекса.
        /// </summary>
        /// <param name="viewId">Идентификатор вида для удаления</param>
        public void DeleteView(string viewId)
        {
            try
            {
                var index = LoadIndex();
                // viewId must be the positional index id (view_001 and so on) and is compared
                // case-sensitively; an unknown id changes nothing and throws nothing.
                var viewMetadata = System.Linq.Enumerable.FirstOrDefault(index.Views, v => v.Id == viewId);
                
                if (viewMetadata != null)
                {
                    // Удаляем файл вида
                    var viewPath = Path.Combine(_storageDirectory, viewMetadata.File);
                    if (File.Exists(viewPath))
                    {
                        // Remaining files keep their numbers, so deleting view_002 of three leaves
                        // view_001 and view_003 until the next SaveViews renumbers them.
                        File.Delete(viewPath);
                    }

                    // Удаляем скриншот
                    if (!string.IsNullOrEmpty(viewMetadata.Screenshot))
                    {
                        var screenshotPath = Path.Combine(_storageDirectory, viewMetadata.Screenshot);
                        if (File.Exists(screenshotPath))
                        {
                            File.Delete(screenshotPath);
                        }
                    }

                    // Удаляем из индекса
                    index.Views.Remove(viewMetadata);
                    // The start view is not checked here; a local start on the deleted view is
                    // cleared only on the next LoadViews or SaveViews.
                    SaveIndex(index);

                    // Sweeps any other view or screenshot file that the index no longer lists.
                    RemoveUnindexedViewFiles(index);

                    _logger.Info($"Удален вид: {viewId}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Ошибка удаления вида {viewId}");
                throw;
            }
        }
        #endregion

        #region Работа с маршрутами

        /// <summary>
        /// Сохраняет список маршрутов в папку хранилища.
        /// Каждый маршрут сохраняется в отдельный JSON файл.
        /// </summary>
        /// <param name="paths">Список маршрутов для сохранения</param>
        public void SavePaths(List<FlightPath> paths)
        {
            try
            {
                // An empty or null list deletes every stored path file and empties the path
                // entries.
                if (paths == null || paths.Count == 0)
                {
                    _logger.Warn("Список маршрутов пуст, очищаем хранилище");
                    ClearPaths();
                    return;
                }

                var index = LoadIndex();
                // Only path entries are rebuilt; view entries and the start view stay as they
                // were.
                index.Paths.Clear();

                // Сохраняем каждый маршрут в отдельный JSON файл
                for (int i = 0; i < paths.Count; i++)
                {
                    var flightPath = paths[i];
                    // Unlike views, the entry Id is the path's own Id as text, and DeletePath
                    // matches on that.
                    var pathId = flightPath.Id.ToString();
                    // Files are numbered by position: i = 0 gives path_001.json.
                    var fileName = $"path_{(i + 1):D3}.json";

                    SavePath(flightPath, fileName);

                    var pathMetadata = new PathMetadata
                    {
                        Id = pathId,
                        Name = flightPath.Name ?? $"Маршрут {i + 1}",
                        File = $"{PATHS_FOLDER_NAME}/{fileName}",
                        Created = DateTime.UtcNow,
                        Modified = DateTime.UtcNow
                    };

                    index.Paths.Add(pathMetadata);
                }

                // No unindexed-file sweep follows, so going from five paths to three leaves
                // path_004.json and path_005.json on disk; LoadPaths reads only indexed files and
                // never returns them.
                SaveIndex(index);
                _logger.Info($"Сохранено {paths.Count} маршрутов");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка сохранения маршрутов");
                throw;
            }
        }

        /// <summary>
        /// Сохраняет один FlightPath в JSON файл.
        /// </summary>
        /// <param name="path">Маршрут для сохранения</param>
        /// <param name="fileName">Имя файла для сохранения</param>
        private void SavePath(FlightPath path, string fileName)
        {
            try
            {
                // Сохраняем опорные точки Points как есть, сгенерированные точки не сохраняем.
                var pathToSave = new FlightPath
                {
                    Id = path.Id,
                    Name = path.Name,
                    Points = path.Points != null ? new List<string>(path.Points) : new List<string>(),
                    GeneratedPoints = new List<string>(), // Очищаем сгенерированные точки
                    GenerationType = path.GenerationType,
                    Frames = path.Frames,
                    Interval = path.Interval
                };

                // GeneratedPoints is always zero in this log line because the copy above empties
                // it; loaded paths come back with an empty generated list and only the stored
                // Points.
                _logger.Debug($"Сохранение маршрута '{path.Name}': Points={pathToSave.Points?.Count ?? 0}, GeneratedPoints={pathToSave.GeneratedPoints?.Count ?? 0}");

                // The target name depends only on list position, so an existing file for the same
                // slot is overwritten.
                var filePath = Path.Combine(_pathsDirectory, fileName);
                var json = JsonConvert.SerializeObject(pathToSave, Formatting.Indented);
                File.WriteAllText(filePath, json);

                _logger.Debug($"Сохранен маршрут: {filePath}, размер JSON: {json.Length} байт");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Ошибка сохранения маршрута {fileName}");
                throw;
            }
        }

        /// <summary>
        /// Загружает все маршруты из папки хранилища.
        /// </summary>
        /// <returns>Список загруженных маршрутов</returns>
        public List<FlightPath> LoadPaths()
        {
            try
            {
                // Paths are returned in index order; unlike LoadViews there is no duplicate-file
                // check and no start-view update.
                var index = LoadIndex();
                var paths = new List<FlightPath>();

                foreach (var pathMetadata in index.Paths)
                {
                    try
                    {
                        var pathFile = Path.Combine(_storageDirectory, pathMetadata.File);
                        if (File.Exists(pathFile))
                        {
                            var json = File.ReadAllText(pathFile);
                            // Plain Newtonsoft deserialization, with none of the post-processing
                            // LoadViews applies to views.
                            var path = JsonConvert.DeserializeObject<FlightPath>(json);
                            if (path != null)
                            {
                                paths.Add(path);
                            }
                        }
                        else
                        {
                            _logger.Warn($"Файл маршрута не найден: {pathFile}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // One broken path file is logged and skipped, and the others still load.
                        _logger.Error(ex, $"Ошибка загрузки маршрута {pathMetadata.Id}");
                    }
                }

                _logger.Info($"Загружено {paths.Count} маршрутов");
                return paths;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка загрузки маршрутов");
                // An unreadable index or any other failure outside the loop gives an empty list
                // instead of an exception.
                return new List<FlightPath>();
            }
        }

        /// <summary>
        /// Удаляет маршрут по его идентификатору.
        /// </summary>
        /// <param name="pathId">Идентификатор маршрута для удаления</param>
        public void DeletePath(string pathId)
        {
            try
            {
                var index = LoadIndex();
                // Case-sensitive exact match against the path's own Id; an unknown id changes
                // nothing.
                var pathMetadata = System.Linq.Enumerable.FirstOrDefault(index.Paths, p => p.Id == pathId);
                
                if (pathMetadata != null)
                {
                    // Удаляем файл маршрута
                    var pathFile = Path.Combine(_storageDirectory, pathMetadata.File);
                    if (File.Exists(pathFile))
                    {
                        File.Delete(pathFile);
                    }

                    // Удаляем из индекса
                    index.Paths.Remove(pathMetadata);
                    // The index is rewritten even when the file was already gone, so a dangling
                    // entry is removed too.
                    SaveIndex(index);

                    _logger.Info($"Удален маршрут: {pathId}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Ошибка удаления маршрута {pathId}");
                throw;
            }
        }
        #endregion

        #region Работа со скриншотами

        /// <summary>
        /// Сохраняет скриншот под указанным id вида (байты уже готовы, без последующей конвертации).
        /// </summary>
        public void SaveScreenshot(string viewId, byte[] imageData)
        {
            try
            {
                var screenshotPath = Path.Combine(_screenshotsDirectory, $"{viewId}.png");
                // This PNG is not recorded in the index, so the next SaveViews or DeleteView sweep
                // deletes it unless some index entry names the same file.
                File.WriteAllBytes(screenshotPath, imageData);
                _logger.Debug($"Сохранен скриншот: {screenshotPath}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Ошибка сохранения скриншота {viewId}");
                throw;
            }
        }

        /// <summary>
        /// Загружает скриншот для вида <paramref name="viewId"/>, либо null, если файла нет / не читается.
        /// </summary>
        public byte[] LoadScreenshot(string viewId)
        {
            try
            {
                // Looks up the file by name alone, without consulting the index, so it finds only
                // screenshots stored under that exact id.
                var screenshotPath = Path.Combine(_screenshotsDirectory, $"{viewId}.png");
                if (File.Exists(screenshotPath))
                {
                    return File.ReadAllBytes(screenshotPath);
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Ошибка загрузки скриншота {viewId}");
                return null;
            }
        }

        /// <summary>
        /// Формирует абсолютный путь к скриншоту вида <paramref name="viewId"/> (файл может ещё не существовать).
        /// </summary>
        public string GetScreenshotPath(string viewId)
        {
            // Builds the same name as the two methods above, so a file written here can be read by
            // LoadScreenshot.
            return Path.Combine(_screenshotsDirectory, $"{viewId}.png");
        }
        #endregion

        #region Start view (стартовый вид в index.json)

        /// <summary>
        /// Читает стартовый вид из index.json, либо null при отсутствии / невалидных данных.
        /// </summary>
        internal FlightStartView GetStartView()
        {
            FlightStartView start;
            try
            {
                // LoadIndex errors are swallowed here, so a corrupt index reads as having no start
                // view.
                start = LoadIndex()?.StartView;
            }
            catch (Exception)
            {
                return null;
            }
            // A stored start view with a blank source or id is treated as absent.
            return IsValidStart(start) ? start : null;
        }

        /// <summary>
        /// Записывает или стирает (при пустых <paramref name="source"/>/<paramref name="id"/>) стартовый вид в index.json.
        /// </summary>
        internal void SetStartView(string source, string id, string scope = null)
        {
            // Unlike GetStartView, an unreadable index makes this throw, so a bad index is never
            // overwritten with only a start view.
            StorageIndex index = LoadIndex();
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(id))
            {
                index.StartView = null;
            }
            else
            {
                // Any source other than "cloud" in any letter case becomes "local"; e.g. "Cloud"
                // gives "cloud" and "remote" gives "local".
                string normalizedSource = NormalizeStartSource(source);
                // Scope is kept only for cloud starts, and NormalizeCloudScope turns "ORG" into
                // "org" and null or anything else into "personal".
                index.StartView = new FlightStartView
                {
                    Source = normalizedSource,
                    Id = id.Trim(),
                    Scope = normalizedSource == FlightStartView.SourceCloud
                        ? NormalizeCloudScope(scope)
                        : null
                };
            }

            // The whole index is rewritten, with views and paths exactly as loaded above.
            SaveIndex(index);
        }

        /// <summary>
        /// Перепривязывает стартовый вид после удаления слота облачного пака:
        /// удалённый слот — стереть стартовый вид, слот после удалённого — сдвинуть на единицу,
        /// другой пак — не трогать.
        /// </summary>
        internal void OnCloudViewDeleted(string packId, int deletedIndex)
        {
            // Goes through GetStartView, so an unreadable index or an invalid start view makes
            // this call do nothing.
            FlightStartView start = GetStartView();
            if (start == null || !start.IsCloud)
            {
                return;
            }

            // A start id that does not parse as "pack:index", or that names another pack (compared
            // ignoring case), is left untouched.
            if (!FlightStartView.TryParseCloudId(start.Id, out string startPackId, out int startIndex)
                || !string.Equals(startPackId, packId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Example with start "packA:3": deleting slot 3 clears it, deleting slot 1 moves it to
            // "packA:2", and deleting slot 5 leaves it alone.
            if (startIndex == deletedIndex)
            {
                SetStartView(null, null);
                return;
            }

            if (startIndex > deletedIndex)
            {
                // The original scope is passed on, so the shifted start keeps its personal or org
                // setting.
                SetStartView(
                    FlightStartView.SourceCloud,
                    FlightStartView.CloudId(packId, startIndex - 1),
                    start.Scope);
            }
        }

        /// <summary>
        /// Если стартовый вид указывает на локальный вид, которого больше нет в списке,
        /// обнуляет поле (true — изменение сделано и индекс можно сохранить).
        /// </summary>
        private static bool DropOrphanLocalStart(StorageIndex index, List<ViewState> views)
        {
            // Cloud starts are never touched here; they are maintained by OnCloudViewDeleted
            // instead.
            if (index?.StartView == null || !IsLocalStart(index.StartView))
            {
                return false;
            }

            string id = index.StartView.Id;
            // Matches the start id against each view's own Id ignoring case; a null list counts as
            // no views, so the start is cleared.
            if (views != null && System.Linq.Enumerable.Any(
                    views, v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // Only the in-memory index changes; the caller must save it, which the true result
            // signals.
            index.StartView = null;
            return true;
        }

        private static bool IsLocalStart(FlightStartView start)
        {
            // Source is compared ignoring case, so "Local" also counts as a local start.
            return start != null && string.Equals(start.Source, FlightStartView.SourceLocal, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsValidStart(FlightStartView start)
        {
            // Rejects a start whose source or id is null, empty or whitespace.
            return start != null && !string.IsNullOrWhiteSpace(start.Source) && !string.IsNullOrWhiteSpace(start.Id);
        }

        private static string NormalizeStartSource(string source)
        {
            // Maps every value except "cloud" in any letter case to "local".
            return string.Equals(source, FlightStartView.SourceCloud, StringComparison.OrdinalIgnoreCase)
                ? FlightStartView.SourceCloud
                : FlightStartView.SourceLocal;
        }

        private static string NormalizeCloudScope(string scope)
        {
            // Maps everything except "org" in any letter case to "personal", including null.
            return string.Equals(scope, "org", StringComparison.OrdinalIgnoreCase) ? "org" : "personal";
        }
        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Загружает индексный файл, либо возвращает пустой индекс если файла нет.
        /// </summary>
        private StorageIndex LoadIndex()
        {
            try
            {
                // A missing file gives an empty index instead of an error, so callers can always
                // read and edit the lists.
                if (File.Exists(_indexFile))
                {
                    var json = File.ReadAllText(_indexFile);
                    // DeserializeObject returns null for text such as "null", which is also turned
                    // into an empty index.
                    return JsonConvert.DeserializeObject<StorageIndex>(json) ?? new StorageIndex();
                }
                return new StorageIndex();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка загрузки индекса");
                // An unreadable index is not replaced by an empty one, so the entries it holds
                // are kept on disk.
                throw;
            }
        }

        /// <summary>
        /// Сохраняет индексный файл (index.json).
        /// </summary>
        /// <param name="index">Индекс для сохранения</param>
        private void SaveIndex(StorageIndex index)
        {
            try
            {
                // The index is written with Version, Views and Paths under their C# names and
                // startView only when set.
                var json = JsonConvert.SerializeObject(index, Formatting.Indented);
                // The whole file is replaced on every save, so the index object passed in must
                // already hold every entry that should survive.
                File.WriteAllText(_indexFile, json);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка сохранения индекса");
                throw;
            }
        }

        /// <summary>
        /// Удаляет файлы видов и скриншотов, которых больше нет в индексе.
        /// </summary>
        private void RemoveUnindexedViewFiles(StorageIndex index)
        {
            // Removes what the index no longer references and logs rather than throws on failure,
            // so a failed cleanup never turns a completed save into an error.
            try
            {
                var activeViewFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var activeScreenshots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // A null index is treated as empty, in which case every view_*.json and every PNG
                // in these folders is deleted.
                foreach (var viewMetadata in index?.Views ?? new List<ViewMetadata>())
                {
                    if (!string.IsNullOrEmpty(viewMetadata.File))
                    {
                        // Full paths make "views/view_001.json" from the index compare equal to
                        // the backslash paths returned by Directory.GetFiles; the sets also ignore
                        // case.
                        activeViewFiles.Add(Path.GetFullPath(Path.Combine(_storageDirectory, viewMetadata.File)));
                    }

                    if (!string.IsNullOrEmpty(viewMetadata.Screenshot))
                    {
                        activeScreenshots.Add(Path.GetFullPath(Path.Combine(_storageDirectory, viewMetadata.Screenshot)));
                    }
                }

                if (Directory.Exists(_viewsDirectory))
                {
                    // Only files named view_*.json are candidates, so other JSON files in the
                    // views folder are kept.
                    foreach (var filePath in Directory.GetFiles(_viewsDirectory, "view_*.json"))
                    {
                        if (!activeViewFiles.Contains(Path.GetFullPath(filePath)))
                        {
                            File.Delete(filePath);
                        }
                    }
                }

                if (Directory.Exists(_screenshotsDirectory))
                {
                    // Every PNG in the screenshots folder is a candidate, including ones written
                    // by the public SaveScreenshot under ids the index does not list.
                    foreach (var filePath in Directory.GetFiles(_screenshotsDirectory, "*.png"))
                    {
                        if (!activeScreenshots.Contains(Path.GetFullPath(filePath)))
                        {
                            File.Delete(filePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Ошибка очистки лишних файлов видов");
            }
        }

        /// <summary>
        /// Очищает папку видов от всех файлов (скриншотов и JSON файлов видов).
        /// </summary>
        private void ClearViews()
        {
            // Errors are logged and swallowed, so SaveViews with an empty list returns normally
            // even when clearing failed halfway.
            try
            {
                // Очищаем папку видов
                if (Directory.Exists(_viewsDirectory))
                {
                    // Unlike the sweep, this deletes every JSON file in the views folder, not only
                    // those named view_*.json.
                    var files = Directory.GetFiles(_viewsDirectory, "*.json");
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }

                // Очищаем папку скриншотов
                if (Directory.Exists(_screenshotsDirectory))
                {
                    var screenshots = Directory.GetFiles(_screenshotsDirectory, "*.png");
                    foreach (var screenshot in screenshots)
                    {
                        File.Delete(screenshot);
                    }
                }

                // Очищаем индекс
                var index = LoadIndex();
                index.Views.Clear();
                // Only a local start view is dropped; a cloud start survives because it does not
                // depend on local files.
                if (IsLocalStart(index.StartView))
                {
                    index.StartView = null;
                }
                SaveIndex(index);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка очистки видов");
            }
        }

        /// <summary>
        /// Очищает папку маршрутов от всех файлов.
        /// </summary>
        private void ClearPaths()
        {
            // Errors are logged and swallowed, so SavePaths with an empty list never throws from
            // here.
            try
            {
                if (Directory.Exists(_pathsDirectory))
                {
                    var files = Directory.GetFiles(_pathsDirectory, "*.json");
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }

                // View entries and the start view are reloaded and written back unchanged; only
                // the path list is emptied.
                var index = LoadIndex();
                index.Paths.Clear();
                SaveIndex(index);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка очистки маршрутов");
            }
        }
        #endregion

        #region Внутренние классы для сериализации

        /// <summary>
        /// Индекс хранилища - содержит метаданные всех сохраненных видов и маршрутов.
        /// </summary>
        private class StorageIndex
        {
            /// <summary>
            /// Стартовый вид, который плагин открывает при следующем входе; null — не задан.
            /// </summary>
            [JsonProperty("startView", NullValueHandling = NullValueHandling.Ignore)]
            public FlightStartView StartView { get; set; }

            /// <summary>
            /// Версия формата индекса.
            /// </summary>
            public int Version { get; set; } = 1;

            /// <summary>
            /// Метаданные сохраненных видов.
            /// </summary>
            public List<ViewMetadata> Views { get; set; } = new List<ViewMetadata>();
            
            /// <summary>
            /// Метаданные сохраненных маршрутов.
            /// </summary>
            public List<PathMetadata> Paths { get; set; } = new List<PathMetadata>();
        }

        /// <summary>
        /// Метаданные одного вида в индексе.
        /// </summary>
        private class ViewMetadata
        {
            /// <summary>
            /// The positional file id such as view_001, not the view's own Id.
            /// </summary>
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Path relative to the storage root, written with a forward slash, e.g.
            /// views/view_001.json.
            /// </summary>
            public string File { get; set; }
            /// <summary>
            /// Relative path built with the platform separator, or null when no screenshot was
            /// saved for the view.
            /// </summary>
            public string Screenshot { get; set; }
            /// <summary>
            /// SaveViews sets both timestamps to the current UTC time on every save, so they show
            /// the last save rather than the first one.
            /// </summary>
            public DateTime Created { get; set; }
            public DateTime Modified { get; set; }
        }

        /// <summary>
        /// Метаданные одного маршрута в индексе.
        /// </summary>
        private class PathMetadata
        {
            /// <summary>
            /// The path's own Id as text, which DeletePath compares case-sensitively.
            /// </summary>
            public string Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Relative path such as paths/path_001.json, resolved against the storage root by
            /// LoadPaths and DeletePath.
            /// </summary>
            public string File { get; set; }
            public DateTime Created { get; set; }
            public DateTime Modified { get; set; }
        }
        #endregion
    }
}
