/*
 * Bridges a Renga plugin to two web-based windows, a unified export form and an IFC API upload
 * form, and backs them with IFC export, object selection, project-link writing and restart
 * scheduling. Both forms and most public methods work through one shared Renga context held in the
 * renga field. That field is created when a form is first shown and is reused by selection, export
 * and restart calls. Project lifecycle events arrive through the message broker subscription made
 * in InitBrokerClient, and they refresh the open IFC API form's URL. Start is a separate path: it
 * imports a model through a dynamically created importer, runs configured modifiers in order and
 * saves the result with a dynamically created exporter.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Velveren.Import;
using Velveren.Interface;
using RenteVo.Export.Model;
using Message = Velveren.Interface.Message;

namespace RenteVo.Export
{
    /// <summary>
    /// Acts at once as the plugin entry point (menu actions), the broker client and the project
    /// lifecycle listener, so one instance receives all of these callbacks.
    /// </summary>
    public class Handling : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        /// <summary>
        /// Assigned only in InitBrokerClient; the menu actions publish statistics messages through
        /// it.
        /// </summary>
        private IMessageBroker _broker;
        /// <summary>
        /// Current project lifecycle subscription; it is replaced on each InitBrokerClient call and
        /// released in Dispose.
        /// </summary>
        private IDisposable _lifecycleSubscription;
        /// <summary>
        /// Set by the constructor, so GetInstance returns the most recently constructed instance.
        /// </summary>
        private static Handling _instance;
        /// <summary>
        /// Re-entrancy guard for Dispose. It is reset in the finally block, so it blocks only
        /// nested calls made while a dispose is running.
        /// </summary>
        private bool _isDisposing;
        /// <summary>
        /// Shared Renga context. ShowExportForm always replaces it, ShowIfcApiForm creates it only
        /// when it is null, and every selection, export, link and restart method reads it.
        /// </summary>
        private Velveren.Import.Renga.App renga;
        /// <summary>
        /// Launch parameter remembered from the last ShowIfcApiForm call so that
        /// RefreshIfcApiProjectContext can rebuild an OpenParam after a project change.
        /// </summary>
        private object _ifcPluginParam;
        
        
        public IMessageBroker Broker => _broker;
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Relative path of the shared model config. The constructor loads it into
        /// Configuration&lt;Root&gt;, and Start later reads the "follow" section from that config.
        /// </summary>
        private static readonly string ModelConfigRelativePath =
            ToolPackageConventions.GetSharedModelDataRelativePath("config.json");

        /// <summary>
        /// Returns null until a Handling has been constructed.
        /// </summary>
        public static Handling GetInstance() => _instance;
        public Configuration<Config> ConfigExport { get; }
        public List<RengaAction> Actions { get; set; }
        public string PluginName { get; } = "Export";
        public Byte MenuId { get; } = (byte)Velveren.Interface.ActionRengaMenu.Files;

        /// <summary>
        /// Cancelling this source (see Cancel) stops Start from applying modifiers and exporting
        /// once LoadModel returns. A cancelled source stays cancelled for the life of this
        /// instance.
        /// </summary>
        public CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Copy of cancelTokenSource.Token taken in the constructor and passed to LoadModel.
        /// </summary>
        public CancellationToken token;

        /* Конструктор */
        public Handling(object p)
        {
            // The order matters: each layout is ensured before the config that lives in it is
            // loaded, and the menu actions are built last, once ConfigExport is available to the
            // forms they open.
            _instance = this;
            token = cancelTokenSource.Token;
            ToolPackageConventions.EnsureSharedModelDataLayout();
            Configuration<Velveren.Config.Root>.Instance.LoadConfig(ModelConfigRelativePath, false);
            ToolPackageConventions.EnsureToolConfigLayout("Export");
            ConfigExport = Configuration<Config>.Instance;
            // Export settings are read from the user config path for "Export". The log line below
            // reports which file ended up being used.
            ConfigExport.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath("Export"), false);
            logger.Info(
                "Плагин Export: актуальный файл настроек export.json (чтение и запись): {0}",
                ConfigExport.ConfigFilePath ?? "(не задан)");
            ActionsCreate();
        }

        /// <summary>
        /// Drops the lifecycle subscription and the Renga hook. A failing unsubscribe is only
        /// logged, so the hook is still released.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposing)
                return;

            _isDisposing = true;
            try
            {
                try
                {
                    _lifecycleSubscription?.Dispose();
                    _lifecycleSubscription = null;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Export: отписка от событий проекта для IFC API");
                }

                // The null-conditional skips the hook release when no form has ever created a
                // Renga context.
                renga?.DisposeHook();
            }
            finally
            {
                // Resetting the flag allows Dispose to run again later, for example after a fresh
                // subscription.
                _isDisposing = false;
            }
        }

        /// <summary>
        /// Builds two Files-menu actions, Export and Upload. Each shows its form and then publishes
        /// a statistics message, whatever the form method returned.
        /// </summary>
        private void ActionsCreate()
        {
            /* Создание кнопок интерфейса*/
            Actions = new List<RengaAction>();

            RengaAction rengaActionExport = new RengaAction("Экспорт", ActionRengaMenu.Files, ActionRengaShowCase.Allways, ActionRengaViewType.No,
                "\\Export.png", param =>
                {
                    ShowExportForm(param);
                    _broker.Publish(new Message("renga/stat/Export/ShowUnified/", "{}"));
                },0,999);
            Actions.Add(rengaActionExport);
            
            RengaAction rengaActionIfcApi = new RengaAction("Загрузка", ActionRengaMenu.Files,
                ActionRengaShowCase.Allways, ActionRengaViewType.No,
                "\\Upload.png", param =>
                {
                    ShowIfcApiForm(param);
                    _broker.Publish(new Message("renga/stat/Export/ShowIfcApi/", "{}"));
                }, 0, 999);
            Actions.Add(rengaActionIfcApi);
            
        }

        /// <summary>
        /// Opens the unified export form owned by the Renga main window. isIfc turns on the IFC
        /// part of the form when the Additional config setting contains "IfcExport"; a missing
        /// config or setting counts as false.
        /// </summary>
        public bool ShowExportForm(object param)
        {
            OpenParam openParam = new OpenParam
            {
                Mode = OpenMode.Renga,
                Param = param
            };

            bool isIfc = ConfigExport.ConfigObject?.Additional?.Contains("IfcExport") ?? false;

            // Создаем форму
            var form = ExportWeb.GetInstance(openParam, isIfc);

            // Создаем контекст Renga
            renga = new Velveren.Import.Renga.App();
            // The context created just above replaces any earlier one, so the IFC API form and the
            // selection and export methods from then on use this one. The hook is set up before
            // the window handle is read.
            renga.Open(openParam);
            renga.InitHook(null);

            // Получаем HWND главного окна Renga для установки владельца окна
            int rengaWindowHandle = renga.GetWindowHandle();
            // A zero handle means no owner window is available. The method then returns false
            // without showing the form that GetInstance has already created.
            if (rengaWindowHandle == 0)
            {
                logger.Error("Failed to get Renga window handle");
                return false;
            }

            IntPtr parentHandle = new IntPtr(rengaWindowHandle);
            form.ShowWithOwner(parentHandle);

            return true;
        }

        /// <summary>
        /// Строит стартовый URL IFC API для WebView с учётом связи проекта Renga.
        /// </summary>
        private bool TryBuildIfcApiEmbeddedUrl(out string embeddedUrl)
        {
            // Fails when the configured ifcApiMainUrl, after the PublicOriginFallback rewrite,
            // cannot be normalized. That is the case reported by ShowIfcApiForm with its hint
            // about /main.html.
            embeddedUrl = null;
            if (!ExportIfcApiWeb.TryNormalizeMainUrl(
                    PublicOriginFallback.Rewrite(ConfigExport.ConfigObject?.Export?.ifcApiMainUrl),
                    out var baseUrl))
            {
                return false;
            }

            int? zqServerId = null;
            int? zqProjectId = null;
            bool hasZq = false;
            // The project link is read only when a context exists and a project is open. Otherwise
            // both ids stay null and hasZq is false, so the URL is built without project context.
            if (renga != null && renga.HasProject() && renga.TryReadZqLink(out var s, out var p))
            {
                zqServerId = s;
                zqProjectId = p;
                hasZq = true;
            }

            embeddedUrl = ExportIfcApiWeb.BuildEmbeddedMainUrl(
                baseUrl,
                zqServerId,
                zqProjectId,
                hasZq,
                null);
            return true;
        }

        public bool ShowIfcApiForm(object param)
        {
            try
            {
                // Stored before anything else so that a later project change can rebuild the
                // OpenParam even if showing the form fails below.
                _ifcPluginParam = param;

                OpenParam openParam = new OpenParam
                {
                    Mode = OpenMode.Renga,
                    Param = param
                };

                // Reuses a context created earlier, for example by ShowExportForm, so both forms
                // share one hook.
                if (renga == null)
                {
                    renga = new Velveren.Import.Renga.App();
                    renga.Open(openParam);
                    renga.InitHook(null);
                }

                // On failure the raw rewritten URL is logged and a warning dialog is shown. No
                // window is opened.
                if (!TryBuildIfcApiEmbeddedUrl(out var embeddedUrl))
                {
                    var raw = PublicOriginFallback.Rewrite(ConfigExport.ConfigObject?.Export?.ifcApiMainUrl);
                    logger.Warn("Некорректный URL для IFC API: export.ifcApiMainUrl='{0}'", raw ?? "");
                    MessageBox.Show(
                        "Не задан корректный URL IFC API. Проверьте export.ifcApiMainUrl (должен заканчиваться на /main.html).",
                        "Загрузка",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }

                int rengaWindowHandle = renga.GetWindowHandle();
                ExportIfcApiWeb form = ExportIfcApiWeb.GetInstance(embeddedUrl, openParam);

                // With a valid handle the form is owned by Renga. Otherwise it is shown through
                // ShowOwnedWhenReadyAsync(null), which is called without awaiting, and the method
                // still returns true.
                if (rengaWindowHandle != 0)
                {
                    form.ShowWithOwner(new IntPtr(rengaWindowHandle));
                }
                else
                {
                    // Окно Renga ещё не получено — показываем форму без владельца.
                    form.ShowOwnedWhenReadyAsync(null);
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка открытия окна IFC API");
                MessageBox.Show("Не удалось открыть окно IFC API.", "Загрузка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// При смене/открытии/закрытии проекта Renga обновляет стартовый URL открытой формы IFC API.
        /// </summary>
        private void RefreshIfcApiProjectContext()
        {
            try
            {
                // The URL is built before looking up the form, so a bad URL or a missing form both
                // end the refresh silently. Any exception is only logged.
                if (!TryBuildIfcApiEmbeddedUrl(out var embeddedUrl))
                    return;

                // Only a form that is already open and visible is refreshed; lifecycle events
                // never open a new one.
                var form = ExportIfcApiWeb.TryGetOpenInstance();
                if (form == null || !form.Visible)
                    return;

                // Lifecycle callbacks can arrive off the UI thread. In that case the update is
                // posted with BeginInvoke so that the form is touched only on its own thread.
                if (form.InvokeRequired)
                {
                    form.BeginInvoke(new Action(() =>
                    {
                        var openParam = new OpenParam { Mode = OpenMode.Renga, Param = _ifcPluginParam };
                        form.SetOpenParam(openParam);
                        form.NavigateToSemanticEmbeddedUrl(embeddedUrl);
                    }));
                }
                else
                {
                    var openParam = new OpenParam { Mode = OpenMode.Renga, Param = _ifcPluginParam };
                    form.SetOpenParam(openParam);
                    form.NavigateToSemanticEmbeddedUrl(embeddedUrl);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "IFC API: не удалось обновить встроенный URL при смене проекта");
            }
        }

        /// <summary>
        /// Exposes the shared context, which can be null before either form has been shown.
        /// </summary>
        public Velveren.Import.Renga.App GetIfcRengaApp()
        {
            return renga;
        }

        /// <summary>
        /// Выделяет объекты Renga по переданным ID.
        /// Камера устанавливается на первый выделенный объект.
        /// </summary>
        public bool SelectAndShow(IReadOnlyList<int> ids, out string errorMessage)
        {
            return SelectAndShow(ids, null, out errorMessage);
        }

        /// <summary>
        /// Выделяет объекты Renga по целым ID и/или UniqueId.
        /// Камера устанавливается на первый выделенный объект.
        /// </summary>
        public bool SelectAndShow(IReadOnlyList<int> ids, IReadOnlyList<string> uniqueIds, out string errorMessage)
        {
            return SelectAndShow(ids, uniqueIds, out errorMessage, out _, out _, out _);
        }

        /// <summary>
        /// Выделяет объекты Renga по целым ID и/или UniqueId и возвращает служебную статистику резолва.
        /// </summary>
        public bool SelectAndShow(
            IReadOnlyList<int> ids,
            IReadOnlyList<string> uniqueIds,
            out string errorMessage,
            out int requestedUniqueIdCount,
            out int resolvedUniqueIdCount,
            out IReadOnlyList<string> unresolvedUniqueIds)
        {
            // Merges positive integer ids with ids resolved from UniqueIds, selects them all in
            // Renga and points the camera at the first one. It returns true even when some
            // UniqueIds stay unresolved; errorMessage then carries the partial count. The out
            // counts cover UniqueIds only, not integer ids.
            errorMessage = "";
            // Blank entries are dropped, values are trimmed and duplicates are removed
            // case-insensitively. For example, [" A1 ", "a1", ""] becomes ["A1"], so
            // requestedUniqueIdCount is 1.
            var uniqueIdList = (uniqueIds == null)
                ? new List<string>()
                : uniqueIds.Where(raw => !string.IsNullOrWhiteSpace(raw)).Select(raw => raw.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            requestedUniqueIdCount = uniqueIdList.Count;
            resolvedUniqueIdCount = 0;
            var unresolved = new List<string>();
            unresolvedUniqueIds = unresolved;

            var modelObjectIds = new List<int>();
            // Zero and negative ids are ignored, so ids {0, -3, 15} contribute only 15.
            if (ids != null)
                foreach (int oid in ids)
                    if (oid > 0)
                        modelObjectIds.Add(oid);

            // The resolver returns null for a missing context, a failed lookup or a non-positive
            // id. Those UniqueIds end up in resolution.UnresolvedUniqueIds.
            var resolution = SelectionResolution.Resolve(uniqueIdList, raw =>
            {
                if (renga == null || !renga.TryResolveModelObjectIdFromUniqueId(raw, out var oid) || oid <= 0)
                    return null;
                return oid;
            });
            modelObjectIds.AddRange(resolution.ObjectIds);
            resolvedUniqueIdCount = resolution.ResolvedCount;
            unresolved.AddRange(resolution.UnresolvedUniqueIds);

            // An integer id can also be produced by a UniqueId, so duplicates are removed before
            // selecting. This also makes modelObjectIds[0] the first distinct id for the camera.
            modelObjectIds = modelObjectIds.Distinct().ToList();
            // The empty case is checked before the context check. With no usable ids the message
            // depends only on whether any UniqueIds were requested.
            if (modelObjectIds.Count == 0)
            {
                errorMessage = uniqueIdList.Count == 0
                    ? "В отчёте нет идентификаторов объектов Renga (UniqueId)."
                    : $"Не найдено объектов Renga: 0 из {uniqueIdList.Count} UniqueId.";
                return false;
            }

            if (renga == null)
            {
                errorMessage = "Контекст Renga не инициализирован.";
                return false;
            }

            try
            {
                // The selection is passed with the flag true. A false result ends the call before
                // the camera is moved.
                if (!renga.SelectObject(modelObjectIds, true))
                {
                    errorMessage = "Не удалось выделить объекты в Renga.";
                    return false;
                }

                // Partial success: with 5 requested UniqueIds and 3 resolved, the message reads 3
                // of 5 with 2 not found, while the method still returns true.
                if (unresolved.Count > 0)
                    errorMessage = $"Выделено объектов: {resolvedUniqueIdCount} из {requestedUniqueIdCount}. " +
                                   $"Не найдено UniqueId: {unresolved.Count}.";

                try
                {
                    // A camera failure is logged and does not turn a successful selection into a
                    // failure.
                    renga.SetCameraToMeshById(modelObjectIds[0]);
                }
                catch (Exception camEx)
                {
                    logger.Warn(camEx, "IFC API: камера на объект {Id} не установлена", modelObjectIds[0]);
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "IFC API: SelectAndShow failed ids={Ids}", string.Join(",", modelObjectIds));
                errorMessage = "Ошибка выделения объектов в Renga.";
                return false;
            }
        }

        public bool TryWriteZqLinkFromIfcApi(int serverId, int projectId, out string errorMessage)
        {
            errorMessage = "";
            // Rejects a missing context and non-positive ids before anything is written to the
            // project.
            if (renga == null || serverId <= 0 || projectId <= 0)
            {
                errorMessage = "Контекст Renga не инициализирован или переданы некорректные ID.";
                return false;
            }

            return renga.TryWriteZqLink(serverId, projectId, ref errorMessage);
        }

        public bool TryScheduleRengaRestart(out string errorMessage)
        {
            return TryScheduleRengaRestart(null, out errorMessage);
        }

        /// <summary>
        /// Планирует перезапуск Renga; при заданных путях готовит отложенную запись ifc_geometry_type_settings.json.
        /// </summary>
        public bool TryScheduleRengaRestart(IReadOnlyList<string> deferredIfcGeometryTargetPaths, out string errorMessage)
        {
            errorMessage = null;
            if (renga == null)
            {
                errorMessage = "Нет подключения к Renga.";
                return false;
            }

            // Without target paths the restart is scheduled directly, with no deferred settings
            // cache.
            if (deferredIfcGeometryTargetPaths == null || deferredIfcGeometryTargetPaths.Count == 0)
                return renga.TryScheduleRengaRestartAfterExit(ref errorMessage);

            // A new GUID-named temp folder keeps concurrent or repeated requests apart. Its layout
            // is patches/0.json, patches/1.json and so on, plus targets.txt.
            string deferredCacheDir = Path.Combine(
                Path.GetTempPath(),
                "ObnobexRengaIfcGeom_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(deferredCacheDir);
                string patchesDir = Path.Combine(deferredCacheDir, "patches");
                Directory.CreateDirectory(patchesDir);
                for (int i = 0; i < deferredIfcGeometryTargetPaths.Count; i++)
                {
                    string body = RengaIfcGeometrySettingsChecker.BuildMergedJsonForPath(deferredIfcGeometryTargetPaths[i]);
                    File.WriteAllText(
                        Path.Combine(patchesDir, $"{i.ToString()}.json"),
                        body,
                        new System.Text.UTF8Encoding(false));
                }
                File.WriteAllLines(
                    Path.Combine(deferredCacheDir, "targets.txt"),
                    deferredIfcGeometryTargetPaths);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Подготовка отложенной записи ifc_geometry_type_settings.json");
                // Any failure while preparing the folder returns the exception message. The partly
                // written folder is deleted on a best-effort basis, and no restart is scheduled.
                errorMessage = ex.Message;
                try
                {
                    if (Directory.Exists(deferredCacheDir))
                        Directory.Delete(deferredCacheDir, true);
                }
                catch
                {
                }

                return false;
            }

            // The folder is handed over only after it has been fully prepared, so the restart step
            // never receives a partial cache.
            return renga.TryScheduleRengaRestartAfterExit(deferredCacheDir, ref errorMessage);
        }

        /// <summary>
        /// Runs StartFilter into a GUID-named temp .ifc file and returns that file's contents as
        /// bytes. The byte array is non-null only when StartFilter reports ready and the file
        /// exists and is not empty. Warnings, such as the note about local config copies, can
        /// appear in errors even on success.
        /// </summary>
        public (List<string> errors, bool isReady, byte[] ifcBytes) ExportIfcToBytes(OpenParam openParam, Model.ExportIfcMode mode, bool hideRooms)
        {
            var errors = new List<string>();
            // The temp file is always removed in the finally block, so the export is returned only
            // as the bytes read before deletion.
            var tempFile = Path.Combine(Path.GetTempPath(), $"obnobex-renga-export-{Guid.NewGuid():N}.ifc");

            try
            {
                // StartFilter reads the first three items of this array: the OpenParam, then the
                // export type and export path, which are both null here.
                var startResult = StartFilter(new object[] { openParam, null, null, false }, null, tempFile, mode, hideRooms);
                if (startResult.errors != null && startResult.errors.Count > 0)
                    errors.AddRange(startResult.errors.Where(x => !string.IsNullOrWhiteSpace(x)));

                // Errors collected so far are returned with the failure, so the caller sees why
                // StartFilter stopped.
                if (startResult.isReady == false)
                    return (errors, false, null);

                if (!File.Exists(tempFile))
                {
                    errors.Add("Временный IFC-файл не был создан.");
                    return (errors, false, null);
                }

                var bytes = File.ReadAllBytes(tempFile);
                if (bytes.Length == 0)
                {
                    errors.Add("Сформированный IFC-файл пустой.");
                    return (errors, false, null);
                }

                return (errors, true, bytes);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка экспорта IFC в bytes");
                errors.Add("Ошибка экспорта IFC: " + ex.Message);
                return (errors, false, null);
            }
            finally
            {
                // A failed delete is logged and does not change the returned result.
                try
                {
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                }
                catch (Exception delEx)
                {
                    logger.Warn(delEx, "Не удалось удалить временный IFC-файл: {0}", tempFile);
                }
            }
        }

        public void Cancel()
        {
            // Affects Start, which checks the token after LoadModel. StartFilter does not read it.
            cancelTokenSource.Cancel();
        }

        /// <summary>
        /// Prepares and runs an IFC export in this order: pick the object ids, optionally drop
        /// rooms, run the address preflight, prepare the merged config files, check them, then
        /// export. pipelineStepCallback receives the steps preflight, the file provider's own
        /// steps, merge, exportStart and exportFinish, and each stop along the way returns isReady
        /// false.
        /// </summary>
        public (List<string> errors, bool isReady) StartFilter(
            object parameters,
            Action? upd,
            string fileName,
            Model.ExportIfcMode mode,
            bool hideRooms = true,
            Action<IfcPipelineStep> pipelineStepCallback = null
            )
        {
            var errors = new List<string>();

            try
            {
                // parameters must be an object[] of at least three items. A different shape throws
                // and is handled by the catch below.
                object[] pu = (object[])parameters;
                OpenParam? param = (OpenParam?)pu[0];
                string? exportType = (string?)pu[1];
                string? exportPath = (string?)pu[2];


                List<int>? objectIds = null;
                var objectsTotal = Stopwatch.StartNew();
                // Selected uses the current Renga selection and Visible uses the visible objects.
                // In every other mode objectIds stays null, which the log labels as an all-project
                // export, and that null is what preflight and ExportIfc receive.
                if (mode == Model.ExportIfcMode.Selected)
                {
                    objectIds = renga.current_selection;
                    logger.Info("IFC export selected count={0} ms={1}", objectIds?.Count ?? 0, objectsTotal.ElapsedMilliseconds);
                }
                else if (mode == Model.ExportIfcMode.Visible)
                {
                    objectIds = renga.GetVisibleObjects();
                    logger.Info("IFC export visible GetVisibleObjects count={0} ms={1}", objectIds?.Count ?? 0, objectsTotal.ElapsedMilliseconds);

                    // Если штатный список видимых пуст, перепроверяем всю модель через IsVisibleObjects.
                    if (objectIds == null || objectIds.Count == 0)
                    {
                        var fallbackTimer = Stopwatch.StartNew();
                        var allObjects = renga.GetObjectIdsInModel();
                        objectIds = renga.IsVisibleObjects(allObjects);
                        logger.Info("IFC export visible fallback IsVisibleObjects all={0} visible={1} ms={2}", allObjects?.Count ?? 0, objectIds?.Count ?? 0, fallbackTimer.ElapsedMilliseconds);
                    }
                }
                else
                {
                    logger.Info("IFC export all-project ms={0}", objectsTotal.ElapsedMilliseconds);
                }

                // Для видимых и выделенных исключаем помещения, если это запрошено.
                if (hideRooms && objectIds != null)
                {
                    // Rooms can be removed only from an explicit id list, so a null list
                    // (all-project) keeps its rooms even when hideRooms is true.
                    if (mode == Model.ExportIfcMode.Selected || mode == Model.ExportIfcMode.Visible)
                        objectIds = renga.FilterOutRooms(objectIds);
                }

                // Перед экспортом проверяем обязательные параметры адреса;
                // останавливаем процесс экспорта без выполнения, если проверки не пройдены
                var preflightObjectIds = IfcAddrPreflight.FindIncomplete(renga, objectIds, new Sinonim(""), out var preflightStats);

                // When some objects lack required address parameters, they are selected in Renga
                // so the user can see them, and the export stops before any config work. The
                // selection's own message is not added to errors.
                if (preflightObjectIds.Count > 0)
                {
                    string msg;
                    SelectAndShow(preflightObjectIds, out string preflightIdsListString);
                    msg = IfcAddrPreflight.FormatStopMessage(preflightObjectIds.Count);
                    errors.Add(msg);
                    if (pipelineStepCallback != null)
                        pipelineStepCallback(new IfcPipelineStep
                        {
                            Step    = "preflight",
                            State   = IfcPipelineStepState.Error,
                            Message = msg
                        });
                    return (errors, false);
                }

                // Подключаем файлы конфигурации экспорта
                var entityTypeMergeValues = renga.GetRengaIfcJsonFiles();
                // The three items returned by GetRengaIfcJsonFiles are passed on as entity type,
                // value and layer files. The provider's pipeline steps are forwarded to the
                // callback before its result is checked.
                var fileProvider = new IfcFileProvider(
                    entityTypeMergeValues.Item1, // EntityType
                    entityTypeMergeValues.Item2, // Value
                    entityTypeMergeValues.Item3);// Layer

                foreach (var step in fileProvider.PipelineResult.Steps)
                {
                    if (pipelineStepCallback != null)
                        pipelineStepCallback(step);
                }

                // A failed remote refresh only adds a warning; export goes on with local copies
                // unless CanContinue is false.
                if (fileProvider.isRemoteRepository == false)
                    errors.Add("Не удалось обновить файлы настроек экспорта. Использованы локальные копии.");
                // Если на какой-то стадии подготовки конфига CanContinue = false,
                // прерываем процесс экспорта
                if (!fileProvider.PipelineResult.CanContinue)
                {
                    errors.Add("Экспорт IFC остановлен: конфиг не подготовлен.");
                    return (errors, false);
                }

                // Проверка на наличие смержёных файлов
                string mergedValuePath = fileProvider.MergedValuePath;
                string mergedLayerPath = fileProvider.MergedLayerPath;
                string mergedEntityTypePath = fileProvider.MergedEntityTypePath;

                if (!File.Exists(mergedEntityTypePath))
                    errors.Add($"Не найден файл {mergedEntityTypePath}");
                if (!File.Exists(mergedLayerPath))
                    errors.Add($"Не найден файл {mergedLayerPath}");
                if (!File.Exists(mergedValuePath))
                    errors.Add($"Не найден файл {mergedValuePath}");

                // The stop condition matches the "Не найден файл" prefix of the messages added
                // just above, so changing their text would let the export run without its merged
                // files. Other errors, such as the local-copies warning, do not stop it.
                if (errors.Any(m => m.StartsWith("Не найден файл", StringComparison.Ordinal)))
                {
                    if (pipelineStepCallback != null)
                        pipelineStepCallback(new IfcPipelineStep
                        {
                            Step    = "merge",
                            State   = IfcPipelineStepState.Error,
                            Message = "Merged-файлы IFC не найдены."
                        });
                    return (errors, false);
                }

                if (pipelineStepCallback != null)
                    pipelineStepCallback(new IfcPipelineStep
                    {
                        Step    = "exportStart",
                        State   = IfcPipelineStepState.Success,
                        Message = "Экспорт IFC запущен."
                    });

                var exportTimer = Stopwatch.StartNew();
                // The merged entity type, layer and value files are passed together with
                // objectIds, which can be null. The boolean result becomes both isReady and the
                // exportFinish state.
                var res = renga.ExportIfc(fileName, mergedEntityTypePath, mergedLayerPath, mergedValuePath, objectIds);
                logger.Info("IFC ExportObjectsToIFC ok={0} ms={1} ids={2}", res, exportTimer.ElapsedMilliseconds, objectIds?.Count ?? 0);
                if (pipelineStepCallback != null)
                    pipelineStepCallback(new IfcPipelineStep
                    {
                        Step    = "exportFinish",
                        State   = res ? IfcPipelineStepState.Success : IfcPipelineStepState.Error,
                        Message = res ? "Экспорт IFC успешно завершен." : "Экспорт IFC завершился с ошибкой."
                    });
                return (errors, res);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка в StartFilter IFC");
                errors.Add("Ошибка подготовки экспорта IFC: " + ex.Message);
                // Any exception is reported as a failed exportFinish step, even when it happened
                // at an earlier stage.
                if (pipelineStepCallback != null)
                    pipelineStepCallback(new IfcPipelineStep
                    {
                        Step    = "exportFinish",
                        State   = IfcPipelineStepState.Error,
                        Message = "Экспорт IFC завершился с ошибкой."
                    });
                return (errors, false);
            }
        }

        /// <summary>
        /// Imports a model through the dynamically created importer, optionally preloads a file,
        /// applies the configured modifiers in order, sets material colours and saves with the
        /// exporter named by exportType. Problems are collected in the returned list rather than
        /// thrown, apart from casts of parameters and failures outside the guarded blocks.
        /// </summary>
        public List<string> Start(object parameters, Action upd, bool loadModel = true)
        {
            var errors = new List<string>();

            void CriticalErrorAdd(string error, Exception ex)
            {
                logger.Error(ex, error);
                errors.Add(error);
            }
            
            // Same array shape as in StartFilter: OpenParam, export type, export path.
            object[] pu = (object[])parameters;
            OpenParam param = (OpenParam)pu[0];
            string? exportType = (string?)pu[1];
            string? exportPath = (string?)pu[2];

            logger.Info($"Запуск приложения: {DateTime.Now}, тип запуска {param.Mode}, параметры запуска {param.Param}, тип экспорта {exportType}, каталог экспорта {exportPath}");

            string qp = "RengaAPI";
            string impPlugin = "";
            if(qp == "RengaAPI")
            {
                impPlugin = "Velveren.Import.Renga.App, Velveren";
            }
 
            // Instances are created from a type name. A null result, whether from an unknown type
            // or one that does not implement IImport, ends the run with one error.
            IImport? ip = Velveren.Import.Helper.CreateInstance(impPlugin) as IImport;
            if (ip == null)
            {
                CriticalErrorAdd($"Импорт из {impPlugin} невозможен", null);
                return errors;
            }

            // предварительная загрузка
            if (ip.NeedPreload)
            {
                var preload = ip.Preload();
                if (preload != null && preload.Count() > 0)
                {
                    foreach (var p in preload)
                    {
                        // Each preload entry is read as "file|path". The path's slashes become
                        // backslashes and it is compared case-insensitively with param.Param. For
                        // example, "D:\c\m.x|C:/p/m.rnp" matches "c:\P\M.rnp", switching the open
                        // to File mode on D:\c\m.x. When several entries match, the last one wins.
                        var tmpPreload = p.Split("|");
                        tmpPreload[1] = tmpPreload[1].Replace("/", "\\");
                        if (tmpPreload[1].ToLower() == param.Param.ToString().ToLower())
                        {
                            param.Mode = OpenMode.File;
                            param.Param = tmpPreload[0];
                        }
                    }
                }
            }

            logger.Info($"Импорт {impPlugin} из {param.Param}");
            ip.Open(param);

            // Passing loadModel false stops right after Open, with no load, modifiers or export.
            if (!loadModel)
                return errors;

            logger.Debug($"Начало LoadModel");
            // подключить индикацию - upd передается в действие LoadModel == ShowProgress

            var ret = ip.LoadModel(token, upd);

            logger.Debug($"LoadModel завершён успешно: модель {ret?.name}, мешей {ret?.meshes.Count()}");

            // After a cancellation the modifiers, colours and export are all skipped, and errors
            // is returned as collected so far.
            if (!token.IsCancellationRequested)
            {
                logger.Debug($"Модель {ret.name} загружена, состоит из {ret.meshes.Count()} мешей");

                // выполнить модификации в порядке применения модификаторов
                List<Velveren.Geometry.Model> srcModels = new() { ret };
                // Modifiers come from the shared config's "follow" section, sorted by orderBy.
                // Each one receives the previous modifier's ModifiedModel, so this order decides
                // the chain.
                List<Follow> follows = JsonConvert.DeserializeObject<List<Velveren.Config.Follow>>(
                    Configuration<Root>.Instance.GetElementJson("follow")).OrderBy(p => p.orderBy).ToList();

                foreach (Follow f in follows)
                {
                    var mod = Velveren.Transform.Helper.CreateInstance(f.modificator, f.option) as IModify;
                    if (mod != null)
                    {
                        mod.Model = srcModels;
                        try
                        {
                            mod.Transform(f.option);
                        }
                        catch (Exception ex)
                        {
                            CriticalErrorAdd($"Ошибка модификатора {f.modificator}", ex);
                        }
                        logger.Debug($"Применен модификатор {f.modificator}, " +
                                           $"моделей на входе {mod.Model.Count} на выходе {mod.ModifiedModel.Count}");
                        // Even when Transform throws, the error is recorded and that modifier's
                        // ModifiedModel still feeds the next one.
                        srcModels = mod.ModifiedModel;
                    }
                    else
                    {
                        logger.Warn($"Модификатор {f.modificator} пропущен");
                    }
                }

                // добавить параметры из конфигурационного файла
                try
                {
                    logger.Debug("Применение конфигурации экспорта");
                    // Material Id 0 gets defaultColor and Id 1 gets glassColor. Any exception here
                    // is only logged and does not stop the export.
                    var cfg = Configuration<Config>.Instance.ConfigObject;
                    foreach (Velveren.Geometry.Model m in srcModels)
                    {
                        // белое
                        var plastic = m.materials.materials.Where(a => a.Id == 0).SingleOrDefault();
                        // стекло
                        var glass = m.materials.materials.Where(a => a.Id == 1).SingleOrDefault();
                        plastic.Diffuse = new Velveren.Geometry.Color(cfg.Export.defaultColor);
                        glass.Diffuse = new Velveren.Geometry.Color(cfg.Export.glassColor);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Ошибка применения конфигурации экспорта");
                }

                // экспортировать
                if (exportType != null)
                {
                    // The export type is upper-cased to form the type name. An unknown type, or a
                    // Save that returns false, adds an error, but the model stays transformed.
                    IExport? ex = Velveren.Export.Helper.CreateInstance(exportType.ToUpper()) as Velveren.Interface.IExport;
                    if (ex != null)
                    {
                        logger.Info($"Выгружаем в формате {ex.Name}");
                        ex.Model = srcModels;
                        if (!ex.Save(exportPath))
                        {
                            CriticalErrorAdd($"Ошибка при записи файла экспорта", null);
                        }
                    }
                    else
                    {
                        CriticalErrorAdd($"Экспорт {exportType} невозможен", null);
                    }
                }
            }

            logger.Info($"------ Завершение приложения ------");
            return errors;
        }

        /// <summary>
        /// Stores the broker and replaces the lifecycle subscription. Passing null leaves no
        /// subscription, so no project events are delivered.
        /// </summary>
        public void InitBrokerClient(IMessageBroker broker)
        {
            _broker = broker;
            // При повторной инициализации отписываемся до новой подписки.
            _lifecycleSubscription?.Dispose();
            // The subscription is registered under PluginName, so lifecycle events reach this
            // instance as the Export plugin.
            _lifecycleSubscription = broker == null
                ? null
                : RengaProjectLifecycle.Subscribe(broker, this, PluginName);
        }

        /// <summary>
        /// The hook is released before the project closes. A failure is logged so that closing is
        /// not interrupted.
        /// </summary>
        public void OnProjectBeforeClose()
        {
            try
            {
                renga?.DisposeHook();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Export BeforeProjectClose DisposeHook failed");
            }
        }

        /// <summary>
        /// After a close the URL is rebuilt without a project link, because HasProject no longer
        /// holds in TryBuildIfcApiEmbeddedUrl.
        /// </summary>
        public void OnProjectClosed()
        {
            RefreshIfcApiProjectContext();
        }

        public void OnProjectOpened(string? filePath)
        {
            RefreshIfcApiProjectContext();
        }
    }
}
