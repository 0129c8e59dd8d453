/*
 * Runs one web-page tool window over a Renga model and routes the page's JSON messages into four
 * modes under the misc surface type. Text turns glyph outlines into floors. Drape clips a floor
 * contour to captured support patches and recreates it on them. Split cuts a remembered floor or
 * hatch with selected lines and arcs. Offset shifts selected floors or hatches by a signed
 * distance, either previewed in memory or written live. Each message is dispatched by name,
 * updates that mode's session fields and answers with state and preview payloads built from them.
 * Renga selection changes are debounced and replayed on the form's thread to resync the mode the
 * page last reported. The offset mode holds most of the geometry: all-line contours are inflated
 * with Clipper2, contours with arcs are offset piece by piece and re-joined at shared corners with
 * needle and hairpin repair.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Velveren.Common;
using RenteVo.Generator.BIM;
using RenteVo.Generator.Features;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Models;
using RenteVo.Generator.Services;
using Velveren.Import.Renga;
using Clipper2Lib;
using RenteVo.Generator;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Sculptor
{
    /// <summary>
    /// One window is kept in _instance and handed out by GetInstance. All session state for the
    /// four misc modes lives in instance fields, which the message handlers and the selection
    /// callback read and change.
    /// </summary>
    public class SculptorWeb : WebForm
    {
        /// <summary>
        /// Reused while the form is alive, so reopening the tool keeps its session fields; replaced
        /// only after the previous form has been disposed.
        /// </summary>
        private static SculptorWeb _instance;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        protected override bool PinZiqquratWindowChrome => true;

        /// <summary>Pattern уровней/точек — на Renga CoreWebView2; статический override перекрывает виртуальный</summary>
        protected override bool UseCoreWebView2Controller => true;

        /// <summary>Иконка .exe должна совпадать с titlebar (obnobex-logo.ico), иначе меню показывает другой лого</summary>
        protected override string NativeWindowIconFile => "obnobex-logo.ico";

        protected override string FramelessTitlebarBrand => "obnobex";
        protected override string FramelessTitlebarIcon => "ziqqurat";
        protected override string ZiqquratTitleBarFallbackTitle => "Скульптор";

        /// <summary>Как у Spliter: ShowOnlyWindow / Ziqqurat — не закрывать, чтобы команда Скульптор снова открыла окно.</summary>
        protected override bool HideWindowOnCloseKeepWebView => true;

        /// <summary>
        /// Returns the current instance without creating one; it is null before the first
        /// GetInstance call and can refer to a disposed form.
        /// </summary>
        public static SculptorWeb Instance => _instance;

        /// <summary>
        /// Creates the window on first use or after disposal. Otherwise it keeps the existing form
        /// and its session state, and swaps in the new services and their Renga application only
        /// when services is non-null, so a null argument leaves the old ones in place. A minimized
        /// window is restored to normal before it is returned.
        /// </summary>
        public static SculptorWeb GetInstance(GeneratorServices services)
        {
            if (_instance == null || _instance.IsDisposed)
                _instance = new SculptorWeb(services);
            else if (services != null)
            {
                _instance._services = services;
                _instance._rengaApp = services.Application;
            }

            if (_instance.WindowState == FormWindowState.Minimized)
                _instance.WindowState = FormWindowState.Normal;

            return _instance;
        }

        /// <summary>
        /// Generator service bundle; it supplies the floor factory, contour processor, geometry
        /// extractor and materials used by the modes, and it is replaced by GetInstance when new
        /// services are passed.
        /// </summary>
        private GeneratorServices _services;
        private Renga.Application _rengaApp;
        /// <summary>
        /// Lazily parsed Generator user config read by GetConfigValue; while no config file exists
        /// it stays null, so every lookup tries the load again.
        /// </summary>
        private JObject _generatorUser;
        /// <summary>
        /// Compared together with _uiMiscSubType by the Is…UiMode checks; the sub-type follows the
        /// miscSubType the page sends with GetMiscSetup or PageLoaded, and it picks which mode a
        /// selection event resyncs.
        /// </summary>
        private string _uiSurfacesType = "misc";
        private string _uiMiscSubType = "text";
        /// <summary>
        /// Fallback room selection for text placement; GetEffectiveRoomIds returns it when the
        /// current selection holds no rooms.
        /// </summary>
        private int[] _lastSelectedRoomIds = Array.Empty<int>();
        /// <summary>Для слоёного «По типу»: не дублировать job_done и тост успеха.</summary>
        private bool _suppressCompletionToast;
        /// <summary>
        /// Last Level object seen in a Renga selection; it is the default level in the setup
        /// payload and the last fallback level when text floors are created.
        /// </summary>
        private int? _lastSelectedLevelId;
        /// <summary>
        /// Subscription to Renga selection changes; it exists only while the window is visible, and
        /// StopSelectionWatch unhooks and disposes it.
        /// </summary>
        private SelectionEventSource _selectionEventSource;
        /// <summary>
        /// Created on the first selection event and armed again with SelectionDebounceMs by each
        /// later event before HandleSelection runs.
        /// </summary>
        private RengaSelectionDebounce _rengaSelectionDebounce;
        private const int SelectionDebounceMs = 150;

        // ——— Спилитер: опора (перекрытие) + контур из Renga ———
        private FloorDrapeService _floorDrapeService;
        /// <summary>
        /// Support captured from selected objects: its patches are what a contour gets clipped to,
        /// and its SupportObjectIds tell which selected objects belong to the support.
        /// </summary>
        private FloorDrapeService.Bed _floorDrapeBed;
        /// <summary>
        /// Result of clipping _floorDrapeContour to the bed. It is non-empty only after a
        /// successful TryDrapeContourFromSelection or reclip, and RunFloorDrapeCreate requires it.
        /// </summary>
        private List<FloorDrapeService.Patch> _floorDrapeClippedPatches;
        private IModelObject _floorDrapeContour;
        /// <summary>
        /// Id of the clipped contour, kept so TryReclipStoredContour can fetch the object again
        /// after the bed is recaptured with a new tessellation detail.
        /// </summary>
        private int _floorDrapeContourId;
        /// <summary>
        /// True between remembering a support and creating. While it is set, HandleSelection reads
        /// a selection change as the pick of the contour floor instead of recapturing the support.
        /// </summary>
        private bool _floorDrapeWaitingContour;
        private bool _floorDrapeDeleteSource;
        private bool _floorDrapeCreateWalls = true;
        /// <summary>
        /// Default wall offset; the drape preview shifts risers only when its magnitude is at least
        /// 0.5.
        /// </summary>
        private double _floorDrapeWallOffsetMm = -5;
        private double _floorDrapeFloorOffsetMm = 30;
        private string _floorDrapeTessDetail = "coarse";
        /// <summary>
        /// Set for the whole of RunFloorDrapeCreate; support syncs and contour picks are ignored
        /// while it is set.
        /// </summary>
        private bool _floorDrapeBusy;
        /// <summary>
        /// Set after a create, so the selection of the new objects, or any later non-empty
        /// selection, does not recapture a support. It is cleared when the selection matches
        /// _floorDrapeCreatedIds or becomes empty.
        /// </summary>
        private bool _floorDrapeJustCreated;
        private HashSet<int> _floorDrapeCreatedIds;
        /// <summary>
        /// Zero means the page chose nothing; RunFloorDrapeCreate then reads the material id from
        /// the Generator user config.
        /// </summary>
        private int _floorDrapeFloorMaterialId;
        private int _floorDrapeWallMaterialId;

        // ——— Спилитер: офсет перекрытий/штриховок в выделении ———
        private List<FloorOffsetItem> _floorOffsetItems;
        /// <summary>
        /// Ids of the current snapshot. They are compared with each new selection, so an unchanged
        /// selection keeps the accumulated offset instead of taking a fresh snapshot.
        /// </summary>
        private HashSet<int> _floorOffsetIds;
        /// <summary>
        /// Offset last written to the model in live mode, measured from each item's base contour.
        /// </summary>
        private double _floorOffsetAppliedMm;
        /// <summary>
        /// Offset currently shown. In manual mode it exists only in memory until
        /// HandleFloorOffsetApply writes it.
        /// </summary>
        private double _floorOffsetPreviewMm;
        /// <summary>
        /// Live mode writes every new value to the model; manual mode only previews until the apply
        /// request arrives.
        /// </summary>
        private bool _floorOffsetLive;
        /// <summary>
        /// Reentrancy guard for PumpFloorOffset; while it is set, SyncFloorOffsetFromSelection only
        /// raises _floorOffsetSelectionDirty and returns.
        /// </summary>
        private bool _floorOffsetBusy;
        private bool _floorOffsetSelectionDirty;
        /// <summary>
        /// Newest requested offset not yet processed. PumpFloorOffset consumes it, and a newer
        /// value overwrites one that has not been taken yet.
        /// </summary>
        private double? _floorOffsetPendingMm;
        /// <summary>
        /// Number of items whose last build or write failed; _floorOffsetReason holds the text the
        /// state hint shows for them.
        /// </summary>
        private int _floorOffsetFail;
        private string _floorOffsetReason;

        // ——— Спилитер: разрезка перекрытия линиями разреза ———
        private FloorSplitService _floorSplitService;
        /// <summary>
        /// Floor or hatch remembered as the one to cut; its outline and segments are what the cut
        /// lines split.
        /// </summary>
        private FloorSplitService.SourceFloor _floorSplitSource;
        private List<FloorSplitService.Piece> _floorSplitPieces;
        /// <summary>
        /// Cut lines and arcs read from the current selection by SplitService.ReadCutLines.
        /// </summary>
        private List<BaselineSegment> _floorSplitCuts;
        private bool _floorSplitWaitingLines;
        /// <summary>
        /// Counts of selected lines and arcs, and of the cuts that actually split the source; the
        /// last one is zero whenever no pieces resulted.
        /// </summary>
        private int _floorSplitLineCount;
        private int _floorSplitArcCount;
        private int _floorSplitCutLines;
        private bool _floorSplitBusy;
        /// <summary>
        /// Same role as _floorDrapeJustCreated, for the pieces produced by a split.
        /// </summary>
        private bool _floorSplitJustCreated;
        private HashSet<int> _floorSplitCreatedIds;
        /// <summary>
        /// Defaults to deleting the source after a split, while the drape mode's delete flag
        /// defaults to false.
        /// </summary>
        private bool _floorSplitDeleteSource = true;

        /// <summary>
        /// Points the web view at the embedded sculptor page, ensures the tool's config layout,
        /// loads its user config and window properties, and initialises WebView2 last. A null
        /// services argument leaves _rengaApp null, and most handlers then return without doing
        /// anything.
        /// </summary>
        private SculptorWeb(GeneratorServices services)
            : base(10000)
        {
            _services = services;
            _rengaApp = services?.Application;

            StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl("Sculptor", "UI/html/sculptor.html");
            RegisterEmbeddedUiSource(Assembly.GetExecutingAssembly(), "Sculptor", "UI/html/sculptor.html");

            Name = nameof(SculptorWeb);
            Text = "Скульптор";
            ClientSize = new System.Drawing.Size(980, 640);

            var config = Configuration<Config>.Instance;
            ToolPackageConventions.EnsureToolConfigLayout("Sculptor");
            config.LoadConfig(ToolPackageConventions.GetUserConfigRelativePath("Sculptor"), true);
            LoadWindowProperty(config, false);

            InitializeWebView2();
        }

        /// <summary>
        /// Selection is watched only while the window is shown, so a hidden window keeps its
        /// session fields but stops reacting to Renga selection.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                StartSelectionWatch();
            else
                StopSelectionWatch();
        }

        /// <summary>
        /// Unsubscribes from Renga selection before the base close handling runs.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            StopSelectionWatch();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Messages are JSON objects with Name and Data: Name picks the handler and Data carries
        /// its arguments. ok starts true and only the Create branch can clear it. The finally block
        /// therefore calls SendMessageJobDone once for every message, including unknown names and
        /// handlers that threw, unless the create routine already does that itself.
        /// </summary>
        protected override void OnPluginWebMessageReceived(string webMessageAsJson)
        {
            bool ok = true;
            try
            {
                var root = JObject.Parse(webMessageAsJson);
                string name = root["Name"]?.ToString();
                JToken data = root["Data"];

                switch (name)
                {
                    // PageLoaded and GetMiscSetup share one handler, so a page reload rebuilds the
                    // setup and resyncs the active mode.
                    case "PageLoaded":
                    case "GetMiscSetup":
                        HandleGetMiscSetup(data);
                        break;
                    case "Preview":
                        HandlePreview(data);
                        break;
                    case "Create":
                        ok = HandleCreate(data);
                        break;
                    // Handlers that touch the model are wrapped one by one so that a failure shows
                    // its own warning toast; the outer catch only logs.
                    case "FloorDrapeRememberSupport":
                        try { HandleFloorDrapeRememberSupport(data); }
                        catch (Exception ex) { _logger.Error(ex, "FloorDrapeRememberSupport failed"); SendMessageToast("Скульптор", "warning", new List<string> { "Ошибка запоминания опоры" }); }
                        break;
                    case "FloorDrapeCancel":
                        HandleFloorDrapeCancel();
                        break;
                    case "FloorDrapeSetDeleteSource":
                        // A missing deleteSource key keeps the current value instead of resetting
                        // it to false.
                        _floorDrapeDeleteSource = data?["deleteSource"]?.Value<bool>() ?? _floorDrapeDeleteSource;
                        SendFloorDrapeState();
                        break;
                    // Changing the wall or floor offsets redraws the preview, because
                    // SendPreviewForMiscDrape shifts risers by the wall offset.
                    case "FloorDrapeSetWalls":
                        _floorDrapeCreateWalls = data?["createWalls"]?.Value<bool>() ?? _floorDrapeCreateWalls;
                        if (data?["wallOffsetMm"] != null)
                            _floorDrapeWallOffsetMm = data["wallOffsetMm"].Value<double>();
                        if (data?["floorOffsetMm"] != null)
                            _floorDrapeFloorOffsetMm = data["floorOffsetMm"].Value<double>();
                        SendFloorDrapeState();
                        SendPreviewForMiscDrape();
                        break;
                    // Materials are only stored here; they take effect in RunFloorDrapeCreate, so
                    // no state or preview is sent.
                    case "FloorDrapeSetMaterials":
                        if (data?["floorMaterialId"] != null)
                            _floorDrapeFloorMaterialId = data["floorMaterialId"].Value<int>();
                        if (data?["wallMaterialId"] != null)
                            _floorDrapeWallMaterialId = data["wallMaterialId"].Value<int>();
                        break;
                    case "FloorDrapeSetTess":
                        HandleFloorDrapeSetTess(data?["tessDetail"]?.Value<string>());
                        break;
                    case "FloorSplitRemember":
                        try { HandleFloorSplitRemember(data); }
                        catch (Exception ex) { _logger.Error(ex, "FloorSplitRemember failed"); SendMessageToast("Скульптор", "warning", new List<string> { "Не удалось запомнить перекрытие" }); }
                        break;
                    case "FloorSplitCancel":
                        HandleFloorSplitCancel();
                        break;
                    case "FloorSplitSetDeleteSource":
                        HandleFloorSplitSetDeleteSource(data);
                        break;
                    case "FloorOffsetSet":
                        try { HandleFloorOffsetSet(data); }
                        catch (Exception ex) { _logger.Error(ex, "FloorOffsetSet failed"); SendMessageToast("Скульптор", "warning", new List<string> { "Не удалось сместить контур" }); }
                        break;
                    case "FloorOffsetMode":
                        try { HandleFloorOffsetMode(data); }
                        catch (Exception ex) { _logger.Error(ex, "FloorOffsetMode failed"); }
                        break;
                    case "FloorOffsetApply":
                        try { HandleFloorOffsetApply(); }
                        catch (Exception ex) { _logger.Error(ex, "FloorOffsetApply failed"); SendMessageToast("Скульптор", "warning", new List<string> { "Не удалось записать контур" }); }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Sculptor web message failed");
            }
            finally
            {
                if (ok)
                {
                    try { SendMessageJobDone(); } catch { }
                }
            }
        }

        /// <summary>
        /// Records the page's current misc sub-type after trimming and lowercasing, so " Drape "
        /// becomes "drape". It then sends the setup, the drape and split states, and a resync for
        /// whichever mode is active. Offset is resynced from the selection only in offset mode;
        /// otherwise an offset state without mm is sent. On failure a minimal setup with no levels
        /// and Arial is sent, so the page still gets an answer.
        /// </summary>
        private void HandleGetMiscSetup(JToken data)
        {
            string sub = data?["miscSubType"]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(sub))
                _uiMiscSubType = sub.Trim().ToLowerInvariant();

            try
            {
                SendMessage("MiscSetup", BuildMiscSetup());
                SendFloorDrapeState();
                if (IsMiscDrapeUiMode())
                    SyncFloorDrapeSupportFromSelection();
                SendFloorSplitState();
                if (IsMiscSplitUiMode())
                    SyncFloorSplitLinesFromSelection();
                if (IsMiscOffsetUiMode())
                    SyncFloorOffsetFromSelection();
                else
                    SendFloorOffsetState(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "GetMiscSetup failed");
                SendMessage("MiscSetup", new
                {
                    levels = Array.Empty<object>(),
                    supportedFonts = Array.Empty<string>(),
                    defaultFont = "Arial",
                    levelId = 0
                });
            }
        }

        /// <summary>
        /// Dispatches by the sub-type carried in the request, not by the stored UI mode. Anything
        /// that is not drape, split or offset, including a null request, is previewed as text.
        /// </summary>
        private void HandlePreview(JToken data)
        {
            var p = data?.ToObject<ParamsDto>();
            if (IsMiscDrape(p))
            {
                SendPreviewForMiscDrape();
                return;
            }
            if (IsMiscSplit(p))
            {
                SendPreviewForMiscSplit();
                return;
            }
            if (IsMiscOffset(p))
            {
                SendPreviewForMiscOffset();
                return;
            }
            SendPreviewForMiscText(p);
        }

        /// <summary>
        /// Returns whether the dispatcher should still call SendMessageJobDone. Drape and split
        /// return false because their create routines call it on every exit path; offset and text
        /// return true.
        /// </summary>
        private bool HandleCreate(JToken data)
        {
            var p = data?.ToObject<ParamsDto>();
            try
            {
                if (IsMiscDrape(p))
                {
                    // Set so the text toast at the end is not shown for this request;
                    // CreateMiscTextFloors resets the flag to false whenever it runs.
                    _suppressCompletionToast = true;
                    RunFloorDrapeCreate();
                    return false; // enqueue job_done after; RunFloorDrapeCreate may already call SendMessageJobDone on success
                }
                if (IsMiscSplit(p))
                {
                    _suppressCompletionToast = true;
                    RunFloorSplitCreate();
                    return false; // SendMessageJobDone внутри RunFloorSplitCreate при успехе
                }
                if (IsMiscOffset(p))
                {
                    _suppressCompletionToast = true;
                    HandleFloorOffsetApply();
                    return true;
                }

                // CreateMiscTextFloors sets _suppressCompletionToast when it has already shown a
                // warning, so the count toast below appears only for its other outcomes, including
                // a zero count when the model is unavailable.
                int count = CreateMiscTextFloors(p);
                if (!_suppressCompletionToast)
                {
                    SendMessageToast("Скульптор",
                        count > 0 ? "gray-100" : "warning",
                        new List<string> { count > 0 ? $"Создано: {count}" : "Ничего не создано" });
                }
            }
            catch (Exception ex)
            {
                // Exceptions that CreateMiscTextFloors rethrows after rolling back end here and
                // are shown with their message.
                _logger.Error(ex, "Sculptor create failed");
                SendMessageToast("Скульптор", "warning", new List<string> { ex.Message ?? "Ошибка создания" });
            }
            return true;
        }

        private void SendPreviewData(object payload)
        {
            SendMessage("PreviewData", payload);
        }

        /// <summary>
        /// FloorFactory.CreateFloorObjectInternal регистрирует только в BatchCreated* коллекциях.
        /// C++ GeneratorWeb регистрирует новые floor/opening через ProcessFloorObjectsFromImportData.
        /// После «Разреза» синхронизируем те же кэши с Renga.
        /// </summary>
        private void RegisterCreatedFloorObjectsForCaches(string reason, int beforeFloorIds, int beforeOpeningIds)
        {
            // Takes only the ids the factory batch lists gained since the counts recorded before
            // the split, and calls RegisterCreatedFloorObjects only when at least one floor or
            // opening id is new. Failures are logged as warnings and do not undo the split.
            try
            {
                var floorIds = IdsSince(_services?.FloorFactory?.BatchCreatedFloorIds, beforeFloorIds);
                var openingIds = IdsSince(_services?.FloorFactory?.BatchCreatedOpeningIds, beforeOpeningIds);
                if (floorIds.Count == 0 && openingIds.Count == 0)
                    return;
                _services.RegisterCreatedFloorObjects(floorIds, openingIds, reason);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "RegisterCreatedFloorObjectsForCaches failed ({0})", reason ?? "");
            }
        }

        /// <summary>
        /// Returns the positive, distinct ids appended after beforeCount. Example: a list of 10
        /// with beforeCount 7 yields the last three. When beforeCount is 0, or the list has not
        /// grown past it, the start is 0 and the whole list is scanned.
        /// </summary>
        private static List<int> IdsSince(List<int> batchIds, int beforeCount)
        {
            if (batchIds == null || batchIds.Count == 0)
                return new List<int>();

            int start = beforeCount > 0 && batchIds.Count > beforeCount ? beforeCount : 0;
            return batchIds.Skip(start).Where(id => id > 0).Distinct().ToList();
        }

        /// <summary>
        /// A second call while already subscribed does nothing. Without a Renga selection object no
        /// watch is set up, and the next visibility change tries again.
        /// </summary>
        private void StartSelectionWatch()
        {
            if (_selectionEventSource != null)
                return;
            try
            {
                var sel = _rengaApp?.Selection;
                if (sel == null)
                    return;
                _selectionEventSource = new SelectionEventSource(sel);
                _selectionEventSource.ModelSelectionChanged += OnRengaSelectionChanged;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Sculptor selection watch failed");
            }
        }

        /// <summary>
        /// Disposes the debounce before unhooking the event source; errors are swallowed and the
        /// source field is cleared in finally either way.
        /// </summary>
        private void StopSelectionWatch()
        {
            try { _rengaSelectionDebounce?.Dispose(); } catch { }
            _rengaSelectionDebounce = null;
            if (_selectionEventSource == null)
                return;
            try
            {
                _selectionEventSource.ModelSelectionChanged -= OnRengaSelectionChanged;
                _selectionEventSource.Dispose();
            }
            catch { }
            finally
            {
                _selectionEventSource = null;
            }
        }

        /// <summary>
        /// Ignores events when there are no services or when the form is disposed, has no handle or
        /// is hidden. Otherwise it arms the debounce, which later calls HandleSelection with this
        /// form.
        /// </summary>
        private void OnRengaSelectionChanged(object sender, EventArgs e)
        {
            try
            {
                if (_services == null || IsDisposed || !IsHandleCreated || !Visible)
                    return;
                if (_rengaSelectionDebounce == null)
                    _rengaSelectionDebounce = new RengaSelectionDebounce();
                _rengaSelectionDebounce.Arm(SelectionDebounceMs, HandleSelection, this);
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "OnRengaSelectionChanged");
            }
        }

        /// <summary>
        /// Reads the selected level first, then posts the mode-specific resync through BeginInvoke.
        /// The checks run in the order split, offset, drape; in drape mode a pending contour pick
        /// takes precedence over recapturing the support.
        /// </summary>
        private void HandleSelection()
        {
            if (!RengaComLifecycleGuard.CanQueryRengaApplication(_rengaApp))
                return;
            RememberSelectedLevel();
            BeginInvoke(new Action(() =>
            {
                try
                {
                    if (IsMiscSplitUiMode())
                        SyncFloorSplitLinesFromSelection();
                    else if (IsMiscOffsetUiMode())
                        SyncFloorOffsetFromSelection();
                    else if (IsMiscDrapeUiMode())
                    {
                        if (_floorDrapeWaitingContour)
                            TryDrapeContourFromSelection(showInvalidToast: true);
                        else
                            SyncFloorDrapeSupportFromSelection();
                    }
                }
                catch (Exception ex) { _logger.Warn(ex, "Sculptor selection sync failed"); }
            }));
        }

        /// <summary>
        /// Keeps the first selected Level. If no level is selected the previous value stays, so the
        /// last chosen level survives selections of other objects.
        /// </summary>
        private void RememberSelectedLevel()
        {
            try
            {
                var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
                var objects = _rengaApp?.Project?.Model?.GetObjects();
                if (selIds == null || objects == null)
                    return;
                foreach (int id in selIds)
                {
                    var obj = objects.GetById(id);
                    if (obj != null && obj.ObjectType == EntityTypes.Level)
                    {
                        _lastSelectedLevelId = id;
                        break;
                    }
                }
            }
            catch (Exception ex) { _logger.Debug(ex, "RememberSelectedLevel"); }
        }

        /// <summary>
        /// Prefers rooms in the current selection and falls back to _lastSelectedRoomIds.
        /// </summary>
        private int[] GetEffectiveRoomIds()
        {
            int[] ids = GetSelectedRoomIdsLightweight();
            if (ids != null && ids.Length > 0)
                return ids;
            return _lastSelectedRoomIds ?? Array.Empty<int>();
        }

        /// <summary>Только id в JS — без Outline (было 14 МБ на каждый клик).</summary>
        private int[] GetSelectedRoomIdsLightweight()
        {
            // Reads only ids and object types, keeps rooms and sorts them ascending; any failure
            // yields an empty array.
            try
            {
                var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
                if (selIds == null || selIds.Count == 0)
                    return Array.Empty<int>();

                var objects = _rengaApp?.Project?.Model?.GetObjects();
                if (objects == null)
                    return Array.Empty<int>();

                var list = new List<int>();
                foreach (int id in selIds)
                {
                    var obj = objects.GetById(id);
                    if (obj != null && obj.ObjectType == EntityTypes.Room)
                        list.Add(id);
                }
                list.Sort();
                return list.ToArray();
            }
            catch
            {
                return Array.Empty<int>();
            }
        }

        /// <summary>
        /// Appends one anonymous {id, name} per Level object in index order; a level without a name
        /// is named after its id.
        /// </summary>
        private static void CollectLevelsFromModel(IModel model, List<object> levels)
        {
            if (model == null) return;
            var objects = model.GetObjects();
            if (objects == null) return;
            int n = objects.Count;
            for (int i = 0; i < n; i++)
            {
                var o = objects.GetByIndex(i);
                if (o == null || o.ObjectType != EntityTypes.Level) continue;
                var level = o as ILevel;
                if (level != null)
                    levels.Add(new { id = o.Id, name = level.LevelName ?? $"Уровень {o.Id}" });
            }
        }

        /// <summary>
        /// Looks up a JSON path such as Parameters.Misc.Drape.FloorMaterialId in the Generator user
        /// config. A missing file, a missing token, a JSON null or a conversion error all return
        /// defaultValue.
        /// </summary>
        private T GetConfigValue<T>(string path, T defaultValue)
        {
            try
            {
                if (_generatorUser == null)
                    _generatorUser = LoadGeneratorUser();
                if (_generatorUser == null)
                    return defaultValue;
                JToken token = _generatorUser.SelectToken(path);
                if (token == null || token.Type == JTokenType.Null)
                    return defaultValue;
                return token.ToObject<T>();
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "GetConfigValue {0}", path);
                return defaultValue;
            }
        }

        /// <summary>
        /// Prefers the per-user copy of the Generator config and falls back to the installed one;
        /// it returns null when neither file exists. Parse errors reach GetConfigValue, which
        /// returns its default.
        /// </summary>
        private static JObject LoadGeneratorUser()
        {
            string rel = ToolPackageConventions.GetUserConfigRelativePath("Generator");
            string path = PluginPaths.GetUserDataPath(rel);
            if (!File.Exists(path))
                path = PluginPaths.GetInstalledPath(rel);
            if (!File.Exists(path))
                return null;
            return JObject.Parse(File.ReadAllText(path));
        }

        /// <summary>
        /// Builds the setup sent to the page: levels, installed fonts, a default font picked from
        /// that list, the last selected level (0 when there is none) and layered material lists for
        /// drape floors and walls. A failure while collecting levels is logged and leaves the list
        /// partial or empty.
        /// </summary>
        private object BuildMiscSetup()
        {
            var levels = new List<object>();
            try { CollectLevelsFromModel(_rengaApp?.Project?.Model, levels); }
            catch (Exception ex) { _logger.Warn(ex, "BuildMiscSetup: levels failed"); }

            var supportedFonts = GlyphOutlineBuilder.ListInstalledFontNames();
            // Не обращаемся к _generatorUser — на части установок это замирает при первом открытии UI.
            string defaultFont = GlyphOutlineBuilder.PickDefaultFont(supportedFonts);

            int levelId = 0;
            try
            {
                if (_lastSelectedLevelId.HasValue && _lastSelectedLevelId.Value > 0)
                    levelId = _lastSelectedLevelId.Value;
            }
            catch { }
            return new
            {
                levels,
                supportedFonts,
                defaultFont,
                levelId,
                drapeLayeredFloorMaterials = BuildDrapeLayeredMaterialOptions(LayeredMaterialGroup.LayeredMaterialGroup_Floor),
                drapeLayeredWallMaterials = BuildDrapeLayeredMaterialOptions(LayeredMaterialGroup.LayeredMaterialGroup_Wall)
            };
        }

        /// <summary>
        /// Builds the placed glyphs, then sends them with a padded bounding box. Empty text sends
        /// an empty 1000 by 1000 frame with a warning; a failed bounding box sends the same frame
        /// with no toast.
        /// </summary>
        private void SendPreviewForMiscText(ParamsDto p)
        {
            try
            {
                int levelId;
                string roomName;
                int roomLevelId;
                var cells = BuildPlacedMiscGlyphs(p, out levelId, out roomName, out roomLevelId);

                if (cells.Count == 0)
                {
                    SendMessageToast("Генератор", "warning", new List<string> { "Введите текст" });
                    SendPreviewData(BuildMiscPreviewPayload(p, Array.Empty<object>(), 0, 0, 1000, 1000, roomName, roomLevelId));
                    return;
                }

                if (!GlyphOutlineBuilder.TryAabb(cells, out double minX, out double minY, out double maxX, out double maxY))
                {
                    SendPreviewData(BuildMiscPreviewPayload(p, Array.Empty<object>(), 0, 0, 1000, 1000, roomName, roomLevelId));
                    return;
                }

                // Padding is 12% of the larger side with a minimum of 200. Example: a 3000 by 1000
                // box gets 360 on each side, a 1000 by 500 box gets 200.
                double pad = Math.Max(200, Math.Max(maxX - minX, maxY - minY) * 0.12);
                minX -= pad;
                minY -= pad;
                maxX += pad;
                maxY += pad;

                List<object> previewCells = cells.Select(MapMiscCell).ToList();

                // maxY after padding is passed explicitly; it equals minY plus the padded height.
                SendPreviewData(BuildMiscPreviewPayload(p, previewCells, minX, minY, maxX - minX, maxY - minY, roomName, roomLevelId, maxY));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SendPreviewForMiscText failed");
                SendMessageToast("Генератор", "warning", new List<string> { "Не удалось построить контур текста" });
                SendPreviewData(null);
            }
        }

        /// <summary>
        /// Creates one floor per glyph cell inside one undoable operation, then adds the glyph
        /// holes as openings in a second step. Returns the number of new floor ids, or 0 with a
        /// warning for empty text, no level, or no floor created.
        /// </summary>
        private int CreateMiscTextFloors(ParamsDto p)
        {
            _suppressCompletionToast = false;
            int levelId;
            string roomName;
            int roomLevelId;
            var cells = BuildPlacedMiscGlyphs(p, out levelId, out roomName, out roomLevelId);
            if (cells.Count == 0)
            {
                _suppressCompletionToast = true;
                SendMessageToast("Генератор", "warning", new List<string> { "Введите текст" });
                return 0;
            }

            // Level priority: the level sent by the page, then the level of the anchoring room,
            // then the last selected level.
            if (levelId <= 0)
                levelId = roomLevelId;
            if (levelId <= 0 && _lastSelectedLevelId.HasValue && _lastSelectedLevelId.Value > 0)
                levelId = _lastSelectedLevelId.Value;
            if (levelId <= 0)
            {
                _suppressCompletionToast = true;
                SendMessageToast("Генератор", "warning", new List<string> { "Выберите уровень" });
                return 0;
            }

            var model = _rengaApp?.Project?.Model;
            var project = _rengaApp?.Project;
            if (model == null || project == null)
                return 0;

            // A non-positive thickness falls back to 150.
            double thicknessMm = p.miscThicknessMm > 0 ? p.miscThicknessMm : 150.0;
            var baseParams = new FloorGridParameters
            {
                VerticalOffset = 0,
                MaterialId = 0,
                Thickness = thicknessMm,
                RoundingRadius = 0,
                ControlType = "misc_text",
                ContourSimplifyTolerance = 0.25
            };

            // The opening list is cleared and the floor count recorded, so that only ids added by
            // this call are used below; the floor list keeps its earlier entries and is sliced
            // from beforeFloors.
            _services.FloorFactory.BatchCreatedOpeningIds.Clear();
            int beforeFloors = _services.FloorFactory.BatchCreatedFloorIds.Count;
            var pairs = new List<ValueTuple<int, List<OpeningSpec>>>();
            // Hole depth exceeds the floor thickness by 4 and is never below 4: thickness 150
            // gives 154.
            double holeDepth = Math.Max(4.0, thicknessMm + 4.0);

            var op = project.CreateOperationWithUndo(model.Id);
            op.Start();
            IModelObject createdObject = null;
            try
            {
                int n = 0;
                foreach (var cell in cells)
                {
                    // Outlines that do not close into at least four points are skipped, so one bad
                    // glyph drops out without stopping the rest.
                    var outline = PolygonOperations.EnsureClosedCopy(cell.Outline, 1e-6, 3);
                    if (outline == null || outline.Count < 4)
                        continue;

                    // Glyphs with segment data keep their curves through ClosedSegmentsToFloor;
                    // the others use the polygon path.
                    FloorImportData sheet = (cell.OutlineSegments != null && cell.OutlineSegments.Count > 0)
                        ? PolygonContourProcessor.ClosedSegmentsToFloor(cell.OutlineSegments, baseParams)
                        : _services.ContourProcessor.PolygonToFloor(outline, baseParams, 0.0);
                    if (sheet == null) continue;

                    int fid = _services.FloorFactory.CreateFloorObjectInternal(
                        model, sheet, levelId, out createdObject, true, null, null, false);
                    if (fid <= 0)
                        continue;

                    // Each created floor id goes into the factory batch list, and the count
                    // returned at the end is read back from that list.
                    n++;
                    _services.FloorFactory.BatchCreatedFloorIds.Add(fid);

                    if (cell.Holes != null && cell.Holes.Count > 0)
                    {
                        var openingSpecs = new List<OpeningSpec>();
                        for (int hi = 0; hi < cell.Holes.Count; hi++)
                        {
                            var holeOutline = PolygonOperations.EnsureClosedCopy(cell.Holes[hi], 1e-6, 3);
                            if (holeOutline == null || holeOutline.Count < 4)
                                continue;

                            List<BaselineSegment> holeSeg = null;
                            // Hole segments are used only when a non-empty entry exists for this
                            // hole index; otherwise the opening uses its polygon alone.
                            if (cell.HoleSegments != null && hi < cell.HoleSegments.Count
                                && cell.HoleSegments[hi] != null && cell.HoleSegments[hi].Count > 0)
                            {
                                holeSeg = cell.HoleSegments[hi];
                            }

                            openingSpecs.Add(new OpeningSpec
                            {
                                Outline = holeOutline,
                                PreviewOutline = holeOutline,
                                VerticalOffset = 0,
                                Thickness = holeDepth,
                                RoundingRadius = 0,
                                Segments = holeSeg
                            });
                        }

                        // Hole specs are paired with their floor id so that the opening step can
                        // place them in that floor.
                        if (openingSpecs.Count > 0)
                            pairs.Add((fid, openingSpecs));
                    }
                }

                // When no floor was created the operation is rolled back instead of applying an
                // empty change.
                if (n <= 0)
                {
                    op.Rollback();
                    _suppressCompletionToast = true;
                    SendMessageToast("Генератор", "warning", new List<string> { "Не удалось создать перекрытия" });
                    return 0;
                }

                op.Apply();
            }
            catch (Exception ex)
            {
                // Any exception rolls back the operation and is rethrown for HandleCreate to
                // report.
                try { op.Rollback(); }
                catch (Exception rex) { _logger.Warn(rex, "CreateMiscTextFloors Rollback failed"); }
                _logger.Error(ex, "CreateMiscTextFloors failed");
                throw;
            }

            var newFloorIds = _services.FloorFactory.BatchCreatedFloorIds.Skip(beforeFloors).ToList();
            // Openings are applied only when there are both new floors and hole specs, after the
            // floor operation has been applied. The factory's pending material state is reset
            // afterwards.
            if (newFloorIds.Count > 0 && pairs.Count > 0)
            {
                _services.FloorFactory.ApplyOpeningsMaterialAndOffsetsInOneOperation(
                    model,
                    pairs,
                    (poly, gp, buf) => _services.ContourProcessor.PolygonToFloor(poly, gp, buf),
                    newFloorIds,
                    _services.FloorFactory.BatchCreatedOpeningIds,
                    0.0,
                    0,
                    new Dictionary<int, int>(),
                    null,
                    null,
                    null);

                _services.FloorFactory.PendingMaterialId = 0;
                _services.FloorFactory.PendingMaterialOverrides = new Dictionary<int, int>();
            }

            return newFloorIds.Count;
        }

        /// <summary>Текст ставится в центр bbox выделенной комнаты.</summary>
        private List<GlyphOutlineBuilder.GlyphCell> BuildPlacedMiscGlyphs(
            ParamsDto p, out int levelId, out string roomName, out int roomLevelId)
        {
            // roomName starts as the typed text and is replaced by the anchoring room's name when
            // there is one; it becomes the preview title. Glyphs are built with the given font
            // (Arial by default) and letter height (1000 by default).
            levelId = p?.miscLevelId ?? 0;
            roomName = (p?.miscText ?? string.Empty).Trim();
            roomLevelId = 0;

            string letters = roomName;
            string font = string.IsNullOrWhiteSpace(p?.miscFont) ? "Arial" : p.miscFont.Trim();
            double height = (p != null && p.miscLetterHeightMm > 0) ? p.miscLetterHeightMm : 1000.0;
            var cells = GlyphOutlineBuilder.Build(letters, font, height);
            if (cells.Count == 0)
                return cells;

            double rcx = 0, rcy = 0;
            try
            {
                // The first room perimeter returned for the effective room ids supplies the level
                // and the anchor. The anchor is the midpoint of the room polygon's bounding box,
                // not its centroid. Example: a room spanning x 0 to 6000 and y 0 to 4000 places
                // the text at (3000, 2000).
                var ids = GetEffectiveRoomIds();
                if (ids != null && ids.Length > 0)
                {
                    var perims = _services.GeometryExtractor.ExtractRoomPerimetersByIds(ids);
                    if (perims != null && perims.Count > 0)
                    {
                        var rp = perims[0];
                        if (rp.LevelId > 0)
                            roomLevelId = rp.LevelId;
                        if (!string.IsNullOrWhiteSpace(rp.ObjectName))
                            roomName = rp.ObjectName;

                        var poly = _services.GeometryExtractor.GetRoomPolygon(rp);
                        if (poly != null && poly.Count >= 3)
                        {
                            double rxMin = poly.Min(pt => pt.X);
                            double rxMax = poly.Max(pt => pt.X);
                            double ryMin = poly.Min(pt => pt.Y);
                            double ryMax = poly.Max(pt => pt.Y);
                            rcx = (rxMin + rxMax) * 0.5;
                            rcy = (ryMin + ryMax) * 0.5;
                        }
                    }
                }
            }
            catch (Exception ex) { _logger.Debug(ex, "BuildPlacedMiscGlyphs: room anchor failed"); }

            // No translation is applied while the anchor stays at (0, 0), which covers both no
            // room and a failed room lookup.
            if (rcx != 0 || rcy != 0)
                return GlyphOutlineBuilder.Translate(cells, rcx, rcy);
            return cells;
        }

        /// <summary>
        /// Converts a glyph cell into the page's preview shape: outline and hole points as {x, y},
        /// with null hole lists treated as empty.
        /// </summary>
        private static object MapMiscCell(GlyphOutlineBuilder.GlyphCell cell)
        {
            return new
            {
                outline = cell.Outline.Select(pt => new { x = pt.X, y = pt.Y }).ToList(),
                holes = (cell.Holes ?? new List<List<(double X, double Y)>>())
                    .Select(h => h.Select(pt => new { x = pt.X, y = pt.Y }).ToList())
                    .ToList(),
                segments = GlyphOutlineBuilder.MapPreviewSegments(cell.OutlineSegments),
                holeSegments = (cell.HoleSegments ?? new List<List<BaselineSegment>>())
                    .Select(GlyphOutlineBuilder.MapPreviewSegments)
                    .ToList()
            };
        }

        /// <summary>
        /// Widths or heights below 1 become 1000, so the page never gets a degenerate frame.
        /// parentLevelId prefers the room's level over the requested one, and an empty room name
        /// falls back to a generic text title.
        /// </summary>
        private static object BuildMiscPreviewPayload(
            ParamsDto p,
            IReadOnlyList<object> cells,
            double minX, double minY, double width, double height,
            string roomName, int roomLevelId, double? maxY = null)
        {
            if (width < 1) width = 1000;
            if (height < 1) height = 1000;
            double originY = maxY ?? (minY + height);

            return new
            {
                req = new
                {
                    levelId = 0,
                    roomName = string.IsNullOrWhiteSpace(roomName) ? "Текст" : roomName,
                    actualName = string.Empty,
                    async = string.Empty,
                    parentLevelId = roomLevelId > 0 ? roomLevelId : p?.miscLevelId ?? 0,
                    width,
                    height,
                    minX,
                    maxX = minX + width,
                    minY,
                    maxY = originY
                },
                rooms = (object)null,
                roomsForNested = (object)null,
                rawCells = cells,
                partitionRects = new List<object>(),
                simplify = false,
                simplificationTolerance = 0.0,
                userConfigKey = "lights",
                surfacesType = "misc",
                miscSubType = "text",
                astype = "room",
                engineeringSubType = p?.engineeringSubType
            };
        }

        /// <summary>
        /// Returns the layered materials of one group as {id, name}, sorted by name ignoring case
        /// under the current culture; an unnamed material shows as #id. Failures give an empty
        /// list.
        /// </summary>
        private List<object> BuildDrapeLayeredMaterialOptions(LayeredMaterialGroup group)
        {
            var list = new List<object>();
            try
            {
                var dict = _services?.Materials?.GetLayeredMaterials(group);
                if (dict == null)
                    return list;
                foreach (var kv in dict.OrderBy(x => x.Value, StringComparer.CurrentCultureIgnoreCase))
                    list.Add(new { id = kv.Key, name = kv.Value ?? $"#{kv.Key}" });
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "BuildDrapeLayeredMaterialOptions failed");
            }
            return list;
        }

        /// <summary>
        /// Created on first use with the current tessellation detail; later detail changes reach
        /// the same instance through SetTessDetail. It needs _services to be set.
        /// </summary>
        private FloorDrapeService DrapeService
        {
            get
            {
                if (_floorDrapeService == null)
                {
                    _floorDrapeService = new FloorDrapeService(_rengaApp, _services.FloorFactory, _services.ContourProcessor, _services.Materials);
                    _floorDrapeService.SetTessDetail(_floorDrapeTessDetail);
                }
                return _floorDrapeService;
            }
        }

        /// <summary>
        /// A missing sub-type counts as text, so only an explicit drape selects this mode; the same
        /// rule holds for the offset and split checks.
        /// </summary>
        private static bool IsMiscDrape(ParamsDto p)
        {
            return string.Equals(p?.surfacesType, "misc", StringComparison.OrdinalIgnoreCase)
                && string.Equals(p?.miscSubType ?? "text", "drape", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same test against the mode the page last reported; it is used when the trigger is a
        /// selection event rather than a request.
        /// </summary>
        private bool IsMiscDrapeUiMode()
        {
            return string.Equals(_uiSurfacesType, "misc", StringComparison.OrdinalIgnoreCase)
                && string.Equals(_uiMiscSubType ?? "text", "drape", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recaptures the support from the current selection and guards against feedback. After a
        /// create, a selection equal to the new objects clears the just-created flag, and any other
        /// non-empty selection is ignored until the selection becomes empty. An empty selection
        /// drops the bed and an identical one does nothing. Capture here passes allowExport false,
        /// unlike the explicit remember step.
        /// </summary>
        private void SyncFloorDrapeSupportFromSelection()
        {
            if (_floorDrapeWaitingContour || _floorDrapeBusy)
                return;
            if (!RengaComLifecycleGuard.CanQueryRengaApplication(_rengaApp))
                return;

            var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
            if (SameIdSet(selIds, _floorDrapeCreatedIds))
            {
                _floorDrapeJustCreated = false;
                return;
            }
            if (_floorDrapeJustCreated)
            {
                if (selIds == null || selIds.Count == 0)
                    _floorDrapeJustCreated = false;
                return;
            }
            if (selIds == null || selIds.Count == 0)
            {
                if (_floorDrapeBed != null)
                {
                    _floorDrapeBed = null;
                    SendFloorDrapeState();
                    SendPreviewForMiscDrape();
                }
                return;
            }
            if (SameIdSet(selIds, _floorDrapeBed?.SupportObjectIds))
                return;

            var bed = DrapeService.CaptureBed(selIds, allowExport: false);
            // A bed without patches is treated as no bed.
            _floorDrapeBed = bed?.Patches?.Count > 0 ? bed : null;
            SendFloorDrapeState();
            SendPreviewForMiscDrape();
        }

        /// <summary>
        /// True when both are non-null, the sizes match and every listed id is in the set, in any
        /// order. Example: [3, 1] against {1, 3} is true; [1] against null is false.
        /// </summary>
        private static bool SameIdSet(IList<int> ids, HashSet<int> known)
        {
            if (ids == null || known == null || ids.Count != known.Count)
                return false;
            for (int i = 0; i < ids.Count; i++)
            {
                if (!known.Contains(ids[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Forgets the contour and its clip but keeps the bed.
        /// </summary>
        private void ClearFloorDrapeClip()
        {
            _floorDrapeClippedPatches = null;
            _floorDrapeContour = null;
            _floorDrapeContourId = 0;
        }

        /// <summary>
        /// Resets the whole drape session; the delete-source, wall, offset, material and
        /// tessellation settings are kept.
        /// </summary>
        private void ResetFloorDrapeSession()
        {
            _floorDrapeBed = null;
            _floorDrapeWaitingContour = false;
            _floorDrapeBusy = false;
            _floorDrapeJustCreated = false;
            _floorDrapeCreatedIds = null;
            ClearFloorDrapeClip();
        }

        /// <summary>
        /// Applies any settings sent with the request, then either reuses the current bed (when
        /// there is no selection or the same selection) or captures a new one with export allowed.
        /// Both success paths clear the Renga selection, so the next selection is read as the
        /// contour floor.
        /// </summary>
        private void HandleFloorDrapeRememberSupport(JToken data)
        {
            _floorDrapeDeleteSource = data?["deleteSource"]?.Value<bool>() ?? _floorDrapeDeleteSource;
            _floorDrapeCreateWalls = data?["createWalls"]?.Value<bool>() ?? _floorDrapeCreateWalls;
            if (data?["wallOffsetMm"] != null)
                _floorDrapeWallOffsetMm = data["wallOffsetMm"].Value<double>();
            if (data?["floorOffsetMm"] != null)
                _floorDrapeFloorOffsetMm = data["floorOffsetMm"].Value<double>();
            if (data?["floorMaterialId"] != null)
                _floorDrapeFloorMaterialId = data["floorMaterialId"].Value<int>();
            if (data?["wallMaterialId"] != null)
                _floorDrapeWallMaterialId = data["wallMaterialId"].Value<int>();

            var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
            // Выделения нет — остаёмся в режиме: ждём выбор перекрытия (кнопка «Выбрать перекрытие»).
            if ((selIds == null || selIds.Count == 0) && ((_floorDrapeBed?.Patches?.Count ?? 0) > 0))
            {
                _floorDrapeWaitingContour = true;
                ClearFloorDrapeClip();
                // Clearing the Renga selection makes the next selection event start from nothing,
                // so the user's next pick is taken as the contour.
                try { _rengaApp?.Selection?.SetSelectedObjects(Array.Empty<int>()); } catch { }
                SendMessageToast("Прочее", "gray-100",
                    new List<string> { $"Основа: {_floorDrapeBed.Patches.Count}. Выделите перекрытие." });
                SendFloorDrapeState();
                SendPreviewForMiscDrape();
                return;
            }

            if (selIds == null || selIds.Count == 0)
            {
                SendMessageToast("Прочее", "warning", new List<string> { "Выделите основу" });
                SendFloorDrapeState();
                return;
            }

            FloorDrapeService.Bed bed;
            // The stored bed is reused when the selection matches its support ids, which avoids a
            // second capture.
            if (SameIdSet(selIds, _floorDrapeBed?.SupportObjectIds) && (_floorDrapeBed?.Patches?.Count ?? 0) > 0)
                bed = _floorDrapeBed;
            else
                bed = DrapeService.CaptureBed(selIds, allowExport: true);
            if (bed?.Patches == null || bed.Patches.Count == 0)
            {
                ResetFloorDrapeSession();
                string skip = bed.SkippedSloped > 0 ? " (наклонные грани пропущены)" : string.Empty;
                SendMessageToast("Прочее", "warning", new List<string> { $"Не удалось построить основу{skip}" });
                SendFloorDrapeState();
                SendPreviewForMiscDrape();
                return;
            }

            _floorDrapeBed = bed;
            _floorDrapeWaitingContour = true;
            ClearFloorDrapeClip();
            try { _rengaApp?.Selection?.SetSelectedObjects(Array.Empty<int>()); } catch { }

            string msg = $"Основа: {bed.Patches.Count}. Выделите перекрытие.";
            if (bed.SkippedSloped > 0)
                msg += $" Наклонных граней пропущено: {bed.SkippedSloped}.";
            SendMessageToast("Прочее", "gray-100", new List<string> { msg });
            SendFloorDrapeState();
            SendPreviewForMiscDrape();
        }

        /// <summary>
        /// Drops the session but keeps the settings, then redraws the state and the preview.
        /// </summary>
        private void HandleFloorDrapeCancel()
        {
            ResetFloorDrapeSession();
            SendFloorDrapeState();
            SendPreviewForMiscDrape();
        }

        /// <summary>
        /// The normalized detail is stored, passed to the service and used to rebuild the bed, so
        /// the preview and the create step use the same tessellation.
        /// </summary>
        private void HandleFloorDrapeSetTess(string tessDetail)
        {
            _floorDrapeTessDetail = FloorDrapeService.NormalizeTessDetail(tessDetail);
            DrapeService.SetTessDetail(_floorDrapeTessDetail);
            RecaptureFloorDrapeBedForTess();
            SendFloorDrapeState();
            SendPreviewForMiscDrape();
        }

        /// <summary>Пересобрать грани опоры после смены детализации и заново обрезать запомненный контур.</summary>
        private void RecaptureFloorDrapeBedForTess()
        {
            // Works on a copy of the support ids, and allows export only while a contour pick is
            // pending. A failed recapture keeps the old bed and its clip.
            var ids = _floorDrapeBed?.SupportObjectIds;
            if (ids == null || ids.Count == 0)
                return;

            var bed = DrapeService.CaptureBed(new List<int>(ids), allowExport: _floorDrapeWaitingContour);
            if (bed?.Patches != null && bed.Patches.Count > 0)
            {
                _floorDrapeBed = bed;
                TryReclipStoredContour();
            }
        }

        /// <summary>
        /// Reads the contour floor's outline and segments and clips them to the current bed. It
        /// returns false when either is absent, the floor cannot be read, or nothing overlaps.
        /// </summary>
        private bool TryClipContourToBed(IModelObject contour, out List<FloorDrapeService.Patch> pieces)
        {
            pieces = null;
            if (contour == null || _floorDrapeBed == null)
                return false;
            var objects = _rengaApp?.Project?.Model?.GetObjects();
            if (objects == null)
                return false;
            FloorDrapeService.SourceStyle source;
            if (!DrapeService.TryReadSourceFloor(contour, objects, out source))
                return false;
            pieces = FloorDrapeService.ClipContourToBed(source.Outline, source.Segments, _floorDrapeBed);
            return pieces != null && pieces.Count > 0;
        }

        /// <summary>
        /// Runs only while a contour is awaited and after one has been picked. The object is
        /// fetched again by id, and the old clip is kept if reclipping fails.
        /// </summary>
        private void TryReclipStoredContour()
        {
            if (!_floorDrapeWaitingContour || _floorDrapeContourId <= 0)
                return;
            try
            {
                var model = _rengaApp?.Project?.Model;
                var objects = model?.GetObjects();
                var contour = objects?.GetById(_floorDrapeContourId);
                if (contour == null)
                    return;
                List<FloorDrapeService.Patch> pieces;
                if (!TryClipContourToBed(contour, out pieces))
                    return;
                _floorDrapeContour = contour;
                _floorDrapeClippedPatches = pieces;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "TryReclipStoredContour failed");
            }
        }

        /// <summary>
        /// Hint priority: clipped pieces ready, contour awaited, support captured, nothing yet.
        /// </summary>
        private void SendFloorDrapeState()
        {
            int supportCount = _floorDrapeBed?.Patches?.Count ?? 0;
            int clipCount = _floorDrapeClippedPatches?.Count ?? 0;
            string hint;
            if (_floorDrapeWaitingContour && clipCount > 0)
                hint = $"Разрез: {clipCount}. Нажмите «Создать»";
            else if (_floorDrapeWaitingContour)
                hint = "Выделите перекрытие";
            else if (supportCount > 0)
                hint = $"Основа: {supportCount}. Нажмите «Выбрать перекрытие»";
            else
                hint = "Выделите основу";

            SendMessage("FloorDrapeState", new
            {
                waitingContour = _floorDrapeWaitingContour,
                supportCount,
                clipCount,
                deleteSource = _floorDrapeDeleteSource,
                createWalls = _floorDrapeCreateWalls,
                wallOffsetMm = _floorDrapeWallOffsetMm,
                floorOffsetMm = _floorDrapeFloorOffsetMm,
                floorMaterialId = _floorDrapeFloorMaterialId,
                wallMaterialId = _floorDrapeWallMaterialId,
                hint,
                skippedSloped = _floorDrapeBed?.SkippedSloped ?? 0
            });
        }

        /// <summary>
        /// Shows the clipped pieces when there are any, with risers shifted by the wall offset when
        /// walls are on and the offset is at least 0.5 in magnitude. Otherwise it shows the support
        /// patches, and failing that an empty frame.
        /// </summary>
        private void SendPreviewForMiscDrape()
        {
            var pieces = _floorDrapeClippedPatches;
            if (pieces != null && pieces.Count > 0)
            {
                var shown = pieces;
                if (_floorDrapeCreateWalls && Math.Abs(_floorDrapeWallOffsetMm) >= 0.5)
                {
                    var objects = _rengaApp?.Project?.Model?.GetObjects();
                    if (objects != null)
                    {
                        shown = DrapeService.CopyWithRiserOffset(objects, pieces, _floorDrapeWallOffsetMm);
                    }
                }
                SendDrapePatchesPreview(shown, "Разрез");
                return;
            }

            var support = _floorDrapeBed?.Patches;
            if (support == null || support.Count == 0)
            {
                SendPreviewData(BuildMiscDrapePreviewPayload(Array.Empty<object>(), 0, 0, 1000, 1000, "Опора"));
                return;
            }

            SendDrapePatchesPreview(support, "Опора");
        }

        /// <summary>
        /// Collects one cell per patch with at least three points and a bounding box over all their
        /// vertices; minX &gt; maxX means no vertex was seen. Padding follows the same 12%, minimum
        /// 200 rule as the text preview.
        /// </summary>
        private void SendDrapePatchesPreview(IReadOnlyList<FloorDrapeService.Patch> patches, string titlePrefix)
        {
            var cells = new List<object>(patches.Count);
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var patch in patches)
            {
                if (patch?.Outline == null || patch.Outline.Count < 3)
                    continue;
                cells.Add(BuildDrapePreviewPiece(patch).ToPayload(patch));
                foreach (var v in patch.Outline)
                {
                    if (v.X < minX) minX = v.X;
                    if (v.Y < minY) minY = v.Y;
                    if (v.X > maxX) maxX = v.X;
                    if (v.Y > maxY) maxY = v.Y;
                }
            }

            if (cells.Count == 0 || minX > maxX)
            {
                SendPreviewData(BuildMiscDrapePreviewPayload(Array.Empty<object>(), 0, 0, 1000, 1000, titlePrefix));
                return;
            }

            double pad = Math.Max(200, Math.Max(maxX - minX, maxY - minY) * 0.12);
            minX -= pad;
            minY -= pad;
            maxX += pad;
            maxY += pad;
            SendPreviewData(BuildMiscDrapePreviewPayload(
                cells, minX, minY, maxX - minX, maxY - minY, $"{titlePrefix} · {cells.Count}"));
        }

        /// <summary>Drape preview cell: Renga segments (arcs) + outline fallback.</summary>
        internal sealed class DrapePreviewPiece
        {
            /// <summary>
            /// Preview segments, or null when the patch has none and could not be prepared.
            /// </summary>
            public List<object> Segments { get; set; }
            /// <summary>
            /// True when PrepareClosedForRenga accepted the patch segments together with the patch
            /// boundaries.
            /// </summary>
            public bool RengaReady { get; set; }

            /// <summary>
            /// Drape cells never carry holes; supportObjectId links each cell to the support object
            /// it lies on.
            /// </summary>
            public object ToPayload(FloorDrapeService.Patch patch)
            {
                return new
                {
                    outline = patch.Outline.Select(pt => new { x = pt.X, y = pt.Y }).ToList(),
                    segments = Segments,
                    holes = Array.Empty<object>(),
                    supportObjectId = patch.SupportObjectId
                };
            }
        }

        /// <summary>
        /// Tries the preparation for Renga first and falls back to the patch's raw segments.
        /// </summary>
        internal static DrapePreviewPiece BuildDrapePreviewPiece(FloorDrapeService.Patch patch)
        {
            var prepared = PolygonContourProcessor.PrepareClosedForRenga(
                patch?.Segments, patch?.BoundaryA, patch?.BoundaryB);
            if (prepared != null)
            {
                return new DrapePreviewPiece
                {
                    Segments = GlyphOutlineBuilder.MapPreviewSegments(prepared),
                    RengaReady = true
                };
            }

            return new DrapePreviewPiece
            {
                Segments = patch?.Segments != null && patch.Segments.Count > 0
                    ? GlyphOutlineBuilder.MapPreviewSegments(patch.Segments)
                    : null,
                RengaReady = false
            };
        }

        /// <summary>
        /// Shared by the drape, offset and split previews, which differ only in title and the two
        /// sub-type fields; as in the text payload, sizes below 1 become 1000.
        /// </summary>
        private static object BuildMiscDrapePreviewPayload(
            IReadOnlyList<object> cells,
            double minX, double minY, double width, double height,
            string title,
            string miscSubType = "drape",
            string engineeringSubType = "drape")
        {
            if (width < 1) width = 1000;
            if (height < 1) height = 1000;
            return new
            {
                req = new
                {
                    levelId = 0,
                    roomName = title,
                    actualName = string.Empty,
                    async = string.Empty,
                    parentLevelId = 0,
                    width,
                    height,
                    minX,
                    maxX = minX + width,
                    minY,
                    maxY = minY + height
                },
                rooms = (object)null,
                roomsForNested = (object)null,
                rawCells = cells,
                partitionRects = new List<object>(),
                simplify = false,
                simplificationTolerance = 0.0,
                userConfigKey = "lights",
                surfacesType = "misc",
                miscSubType,
                astype = "room",
                engineeringSubType
            };
        }

        /// <summary>
        /// Picks the first selected floor that is not part of the support and clips it. Without
        /// such a floor, a warning appears only when showInvalidToast is set and the selection
        /// holds something outside the support, so reselecting the support stays silent. A failed
        /// clip leaves any earlier clip in place.
        /// </summary>
        private void TryDrapeContourFromSelection(bool showInvalidToast)
        {
            if (!_floorDrapeWaitingContour || _floorDrapeBed == null || _floorDrapeBusy)
                return;
            if (!RengaComLifecycleGuard.CanQueryRengaApplication(_rengaApp))
                return;

            var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
            if (selIds == null || selIds.Count == 0)
                return;

            var objects = _rengaApp?.Project?.Model?.GetObjects();
            if (objects == null)
                return;

            IModelObject contour = null;
            foreach (int id in selIds)
            {
                if (id <= 0)
                    continue;
                if (_floorDrapeBed.SupportObjectIds != null && _floorDrapeBed.SupportObjectIds.Contains(id))
                    continue;
                IModelObject o;
                try { o = objects.GetById(id); }
                catch { continue; }
                if (o != null && o.ObjectType == EntityTypes.Floor)
                {
                    contour = o;
                    break;
                }
            }

            if (contour == null)
            {
                if (showInvalidToast)
                {
                    bool hadNonSupport = false;
                    for (int i = 0; i < selIds.Count; i++)
                    {
                        int id = selIds[i];
                        if (id > 0 && (_floorDrapeBed.SupportObjectIds == null || !_floorDrapeBed.SupportObjectIds.Contains(id)))
                        {
                            hadNonSupport = true;
                            break;
                        }
                    }
                    if (hadNonSupport)
                        SendMessageToast("Прочее", "warning", new List<string> { "Выделите перекрытие" });
                }
                return;
            }

            List<FloorDrapeService.Patch> pieces;
            if (!TryClipContourToBed(contour, out pieces))
            {
                if (showInvalidToast)
                    SendMessageToast("Прочее", "warning", new List<string> { "Контур не пересекается с опорой" });
                SendFloorDrapeState();
                SendPreviewForMiscDrape();
                return;
            }

            _floorDrapeContour = contour;
            _floorDrapeContourId = contour.Id;
            _floorDrapeClippedPatches = pieces;

            SendFloorDrapeState();
            SendPreviewForMiscDrape();
        }

        /// <summary>
        /// Needs an idle session with a bed, a contour and clipped pieces. SendMessageJobDone is
        /// called on each exit: the early return calls it directly, success calls it right after
        /// creation, and failures and exceptions reach it in finally because holdBusyForLater stays
        /// true.
        /// </summary>
        private void RunFloorDrapeCreate()
        {
            var contour = _floorDrapeContour;
            var pieces = _floorDrapeClippedPatches;
            if (_floorDrapeBusy || _floorDrapeBed == null || contour == null || pieces == null || pieces.Count == 0)
            {
                SendMessageToast("Прочее", "warning", new List<string> { "Сначала выделите перекрытие" });
                try { SendMessageJobDone(); } catch { }
                return;
            }

            _floorDrapeBusy = true;
            try { SendMessage("AutoPreviewStarted", new { generation = 0 }); } catch { }

            bool holdBusyForLater = true;
            try
            {
                // A material chosen on the page wins; zero falls back to the config value, which
                // itself defaults to 0.
                int floorMat = _floorDrapeFloorMaterialId > 0
                    ? _floorDrapeFloorMaterialId
                    : GetConfigValue("Parameters.Misc.Drape.FloorMaterialId", 0);
                int wallMat = _floorDrapeWallMaterialId > 0
                    ? _floorDrapeWallMaterialId
                    : GetConfigValue("Parameters.Misc.Drape.WallMaterialId", 0);
                var result = DrapeService.CreatePieces(
                    _floorDrapeBed,
                    contour,
                    _floorDrapeDeleteSource,
                    _floorDrapeCreateWalls,
                    _floorDrapeWallOffsetMm,
                    floorMat,
                    wallMat,
                    _floorDrapeFloorOffsetMm,
                    pieces);
                // A result with nothing created shows the service's error, or a generic text, and
                // returns; finally then clears busy and sends the job-done message.
                if (result.CreatedCount <= 0)
                {
                    SendMessageToast("Прочее", "warning", new List<string>
                    {
                        string.IsNullOrWhiteSpace(result.Error) ? "Не удалось уложить перекрытие" : result.Error
                    });
                    return;
                }

                try { SendMessageJobDone(); } catch { }
                holdBusyForLater = false;

                // The reset clears _floorDrapeCreatedIds, so the new ids are stored after it.
                ResetFloorDrapeSession();

                var newIds = new List<int>(result.CreatedIds.Count + result.WallIds.Count);
                newIds.AddRange(result.CreatedIds);
                newIds.AddRange(result.WallIds);
                // Stored and then selected, so the selection event that follows is recognised by
                // SyncFloorDrapeSupportFromSelection and not taken as a new support.
                _floorDrapeCreatedIds = newIds.Count > 0 ? new HashSet<int>(newIds) : null;
                _floorDrapeJustCreated = true;
                string msg = result.WallCount > 0
                    ? $"Уложено: {result.CreatedCount}, стен: {result.WallCount}"
                    : $"Уложено: {result.CreatedCount}";
                if (newIds.Count > 0)
                {
                    try { _rengaApp?.Selection?.SetSelectedObjects(newIds.ToArray()); } catch { }
                }
                SendMessageToast("Прочее", "gray-100", new List<string> { msg });
                SendFloorDrapeState();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "RunFloorDrapeCreate failed");
                SendMessageToast("Прочее", "warning", new List<string> { ex.Message ?? "Ошибка укладки" });
            }
            finally
            {
                _floorDrapeBusy = false;
                if (holdBusyForLater)
                {
                    try { SendMessageJobDone(); } catch { }
                }
            }
        }

        // ——— Спилитер: смещение существующих перекрытий ———

        private static bool IsMiscOffset(ParamsDto p)
        {
            return string.Equals(p?.surfacesType, "misc", StringComparison.OrdinalIgnoreCase)
                && string.Equals(p?.miscSubType ?? "text", "offset", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsMiscOffsetUiMode()
        {
            return string.Equals(_uiSurfacesType, "misc", StringComparison.OrdinalIgnoreCase)
                && string.Equals(_uiMiscSubType ?? "text", "offset", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears the snapshot, both offsets, the pending value and the failure state; the live
        /// flag is kept.
        /// </summary>
        private void ResetFloorOffsetSession()
        {
            _floorOffsetItems = null;
            _floorOffsetIds = null;
            _floorOffsetAppliedMm = 0;
            _floorOffsetPreviewMm = 0;
            _floorOffsetBusy = false;
            _floorOffsetSelectionDirty = false;
            _floorOffsetPendingMm = null;
            _floorOffsetFail = 0;
            _floorOffsetReason = null;
        }

        /// <summary>
        /// Takes a snapshot of the selected floors and hatches for offsetting. Ids are deduplicated
        /// and filtered to those two types, and an unchanged id set returns early so the
        /// accumulated offset survives repeated selection events. Each readable contour with
        /// segments becomes an item whose base and shown shapes start equal; items with dependent
        /// objects are kept but marked Blocked and counted in a warning.
        /// </summary>
        private void SyncFloorOffsetFromSelection()
        {
            if (_floorOffsetBusy)
            {
                // Запись в модель пушит события выделения — сверку откладываем до конца записи.
                _floorOffsetSelectionDirty = true;
                return;
            }
            if (!IsMiscOffsetUiMode())
                return;
            if (!RengaComLifecycleGuard.CanQueryRengaApplication(_rengaApp))
                return;

            var objects = _rengaApp?.Project?.Model?.GetObjects();
            var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);

            var ids = new List<int>();
            if (objects != null && selIds != null)
            {
                for (int i = 0; i < selIds.Count; i++)
                {
                    int id = selIds[i];
                    if (id <= 0 || ids.Contains(id))
                        continue;
                    IModelObject o;
                    try { o = objects.GetById(id); }
                    catch { continue; }
                    if (o == null)
                        continue;
                    if (o.ObjectType == EntityTypes.Floor || o.ObjectType == EntityTypes.Hatch)
                        ids.Add(o.Id);
                }
            }

            // An empty selection against a null snapshot set does not match, so the first empty
            // selection still produces an empty snapshot and state.
            if (SameIdSet(ids, _floorOffsetIds))
                return;

            var items = new List<FloorOffsetItem>(ids.Count);
            int skipped = 0;
            List<(double X, double Y)> poly = null;
            List<(double X, double Y)> bbox = null;
            List<BaselineSegment> baseSegs = null;
            for (int i = 0; i < ids.Count; i++)
            {
                IModelObject obj;
                try { obj = objects.GetById(ids[i]); }
                catch { continue; }
                // Contours are read with the same 0.6 and 64 arguments that CollectOffsetShapes
                // passes to CurveToPolygonAdaptive.
                if (!FloorDrapeService.TryReadContour(obj, 0.6, 64, out poly, out bbox, out baseSegs))
                    continue;
                if (baseSegs == null || baseSegs.Count == 0)
                    continue;

                bool blocked = FloorHasDependents(obj);
                // Blocked items still appear in the preview and the counts, but
                // CollectOffsetShapes skips them.
                if (blocked)
                    skipped++;
                items.Add(new FloorOffsetItem
                {
                    Id = obj.Id,
                    Blocked = blocked,
                    BaseSegments = baseSegs,
                    BaseOutline = PolygonOperations.EnsureClosedCopy(poly, 1e-6, 3),
                    PreviewSegments = baseSegs,
                    Outline = PolygonOperations.EnsureClosedCopy(poly, 1e-6, 3)
                });
            }

            // A new snapshot starts from zero offset, so values applied to an earlier selection
            // are not carried over.
            _floorOffsetItems = items;
            _floorOffsetIds = new HashSet<int>(ids);
            _floorOffsetAppliedMm = 0;
            _floorOffsetPreviewMm = 0;
            _floorOffsetFail = 0;
            _floorOffsetReason = null;
            _logger.Debug("FloorOffset snapshot floors={0} skipped={1}", items.Count, skipped);

            if (skipped > 0)
                SendMessageToast("Прочее", "warning", new List<string> { $"Пропущено {skipped}: есть зависимые объекты" });

            SendFloorOffsetState(true);
            SendPreviewForMiscOffset();
        }

        /// <summary>Зависимый объект (внешка) у перекрытия — офсет запрещён (как CheckHostObject в C++).</summary>
        private static bool FloorHasDependents(IModelObject floor)
        {
            // Tries a direct cast, then the named interface. Objects that are not hosts, and calls
            // that throw, count as having no dependents.
            var hostObj = floor as IHostObject;
            if (hostObj == null)
            {
                try { hostObj = floor.GetInterfaceByName("IHostObject") as IHostObject; }
                catch { return false; }
            }
            if (hostObj == null)
                return false;

            // В Interop.Renga (.NET wrapper) GetDependentObjectIds возвращает object, а не int[].
            object raw;
            try { raw = hostObj.GetDependentObjectIds(); }
            catch { return false; }

            // Any non-empty array means the floor has dependents and is blocked.
            if (raw is int[] ia)
                return ia.Length > 0;
            if (raw is Array arr)
                return arr.Length > 0;
            return false;
        }

        /// <summary>
        /// Clamped to ±600, so a request for 750 becomes 600. The value is queued and the pump
        /// processes it, or picks it up on its next pass if it is already running.
        /// </summary>
        private void HandleFloorOffsetSet(JToken data)
        {
            if (!IsMiscOffsetUiMode())
                return;
            double mm = data?["mm"]?.Value<double>() ?? 0;
            if (mm < -600) mm = -600;
            if (mm > 600) mm = 600;
            _floorOffsetPendingMm = mm;
            PumpFloorOffset();
        }

        /// <summary>
        /// Switching to manual with a non-zero applied offset makes the written shape the new base.
        /// Switching to live pushes the previewed offset into the model when it differs from what
        /// was applied.
        /// </summary>
        private void HandleFloorOffsetMode(JToken data)
        {
            if (!IsMiscOffsetUiMode())
                return;
            bool live = data?["live"]?.Value<bool>() ?? false;
            if (live == _floorOffsetLive)
            {
                SendFloorOffsetState(true);
                return;
            }

            // Переключаем режим: накопленное (превью = применено) становится новой точкой отсчёта.
            if (!live && Math.Abs(_floorOffsetAppliedMm) >= 0.01)
                RebaseFloorOffsetToPreview();

            _floorOffsetLive = live;

            // Вернули авто — дотягиваем текущее значение в модель.
            if (live && _floorOffsetItems != null
                && Math.Abs(_floorOffsetPreviewMm - _floorOffsetAppliedMm) >= 0.01)
            {
                _floorOffsetPendingMm = _floorOffsetPreviewMm;
                PumpFloorOffset();
                return;
            }

            SendFloorOffsetState(true);
            SendPreviewForMiscOffset();
        }

        /// <summary>
        /// Manual mode only, and it needs a non-zero preview and a snapshot. A successful write
        /// rebases the items onto the written contour, so both offsets return to zero; on failure
        /// the reason is shown and the offsets stay.
        /// </summary>
        private void HandleFloorOffsetApply()
        {
            if (!IsMiscOffsetUiMode() || _floorOffsetLive)
                return;
            double mm = _floorOffsetPreviewMm;
            if (Math.Abs(mm) < 0.01 || _floorOffsetItems == null || _floorOffsetItems.Count == 0)
            {
                SendMessageToast("Прочее", "warning", new List<string> { "Сместите контур в превью" });
                return;
            }

            // With rebase true the write succeeds only when every writable item was written.
            var ok = WriteFloorOffset(mm, rebase: true);
            if (!ok)
            {
                SendFloorOffsetState(false);
                SendPreviewForMiscOffset();
                if (!string.IsNullOrWhiteSpace(_floorOffsetReason))
                    SendMessageToast("Прочее", "warning", new List<string> { _floorOffsetReason });
                return;
            }

            _floorOffsetAppliedMm = 0;
            _floorOffsetPreviewMm = 0;
            _floorOffsetFail = 0;
            _floorOffsetReason = null;
            SendFloorOffsetState(true);
            SendPreviewForMiscOffset();
        }

        /// <summary>Последнее значение побеждает: во время расчёта/записи новые значения накапливаются.</summary>
        private void PumpFloorOffset()
        {
            // Values within 0.01 of the current one are skipped. Example: 120.004 after 120 does
            // nothing, but in manual mode an earlier failure forces a rebuild even for the same
            // value. After the loop, a selection change that arrived during the write is replayed.
            if (_floorOffsetBusy)
                return;
            _floorOffsetBusy = true;
            try
            {
                while (_floorOffsetPendingMm.HasValue)
                {
                    // The pending value is cleared before processing, so a value queued during
                    // this pass starts another pass.
                    double mm = _floorOffsetPendingMm.Value;
                    _floorOffsetPendingMm = null;
                    if (_floorOffsetItems == null || _floorOffsetItems.Count == 0)
                        continue;

                    if (_floorOffsetLive)
                    {
                        // Live: the model is written relative to each item's base. On failure the
                        // applied value stays unchanged and the state is refreshed.
                        if (Math.Abs(mm - _floorOffsetAppliedMm) < 0.01)
                            continue;
                        if (!WriteFloorOffset(mm, rebase: false))
                        {
                            SendFloorOffsetState(true);
                            SendPreviewForMiscOffset();
                            continue;
                        }
                        _floorOffsetAppliedMm = mm;
                        _floorOffsetPreviewMm = mm;
                    }
                    else
                    {
                        if (Math.Abs(mm - _floorOffsetPreviewMm) < 0.01 && _floorOffsetFail == 0)
                            continue;
                        PreviewFloorOffset(mm);
                    }

                    SendFloorOffsetState(false);
                    SendPreviewForMiscOffset();
                }
            }
            finally
            {
                _floorOffsetBusy = false;
                if (_floorOffsetSelectionDirty)
                {
                    _floorOffsetSelectionDirty = false;
                    SyncFloorOffsetFromSelection();
                }
            }
        }

        /// <summary>Только превью (панель закрыта): строим контур в памяти, модель не трогаем.</summary>
        private void PreviewFloorOffset(double mm)
        {
            // Stores the requested offset first, so the state reports it even when the build
            // fails; a failure without a per-item count marks all writable items as failed.
            _floorOffsetPreviewMm = mm;
            Dictionary<int, List<(double X, double Y)>> outlines;
            Dictionary<int, List<BaselineSegment>> segments;
            int failed;
            string reason;
            if (!CollectOffsetShapes(mm, out outlines, out segments, out _, out failed, out reason))
            {
                _floorOffsetFail = failed > 0 ? failed : WritableFloorCount();
                _floorOffsetReason = string.IsNullOrWhiteSpace(reason) ? "контур не собрался" : reason;
                return;
            }
            ApplyOffsetPreview(outlines, segments, rebase: false);
            _floorOffsetFail = failed;
            _floorOffsetReason = failed > 0 ? reason : null;
        }

        /// <summary>
        /// Builds every shape first, then writes each item that produced a curve inside one
        /// undoable operation. Blocked items have no shape and are skipped without counting as
        /// failures. Zero writes roll back. A live write succeeds when anything was written; a
        /// manual write also needs no failures.
        /// </summary>
        private bool WriteFloorOffset(double mm, bool rebase)
        {
            var project = _rengaApp?.Project;
            var model = project?.Model;
            var objects = model?.GetObjects();
            if (project == null || model == null || objects == null)
                return false;

            Dictionary<int, List<(double X, double Y)>> outlines;
            Dictionary<int, List<BaselineSegment>> segments;
            Dictionary<int, ICurve2D> curves;
            int failed;
            string reason;
            if (!CollectOffsetShapes(mm, out outlines, out segments, out curves, out failed, out reason)
                || outlines.Count == 0)
            {
                _floorOffsetFail = failed > 0 ? failed : WritableFloorCount();
                _floorOffsetReason = string.IsNullOrWhiteSpace(reason) ? "контур не собрался" : reason;
                return false;
            }

            // Placement2D с IsLocalToGlobalDefined=false, как C++ PlacementHelper::GetLocationPlacement(false).
            var placement = RengaPlacementHelper.CreateGlobalPlacement2D();
            int written = 0;
            bool structuralFail = false;

            var op = project.CreateOperationWithUndo(model.Id);
            op.Start();
            try
            {
                foreach (var item in _floorOffsetItems)
                {
                    // Failed items were counted during collection and blocked items never produced
                    // a shape, so both are skipped here.
                    if (!outlines.ContainsKey(item.Id))
                        continue;
                    IModelObject obj;
                    try { obj = objects.GetById(item.Id); }
                    catch { failed++; reason = "объект недоступен"; continue; }
                    // Only baseline-2D objects can take a new contour; any other object counts as
                    // a failure.
                    var b2d = obj as IBaseline2DObject;
                    if (b2d == null)
                    {
                        failed++;
                        reason = "нет контура";
                        continue;
                    }
                    ICurve2D curve;
                    if (!curves.TryGetValue(item.Id, out curve) || curve == null)
                    {
                        failed++;
                        reason = "контур не собрался";
                        continue;
                    }
                    _logger.Debug("FloorOffset set id={0} mm={1} segs={2}",
                        item.Id, mm, segments[item.Id].Count);
                    b2d.SetBaselineInCS(placement, curve);
                    written++;
                }

                if (written == 0)
                {
                    try { op.Rollback(); } catch { }
                    structuralFail = true;
                }
                else
                {
                    op.Apply();
                    // Items are rebased only when asked and when every item succeeded, so a
                    // partial write keeps the old base.
                    ApplyOffsetPreview(outlines, segments, rebase: rebase && failed == 0);
                }
            }
            catch (Exception ex)
            {
                try { op.Rollback(); } catch { }
                structuralFail = true;
                written = 0;
                // An exception counts every writable item as failed, because the whole operation
                // was rolled back.
                failed = WritableFloorCount();
                reason = string.IsNullOrWhiteSpace(ex.Message) ? "контур не записался" : ex.Message;
                _logger.Warn(ex, "FloorOffset write failed mm={0}", mm);
            }

            _floorOffsetFail = failed;
            _floorOffsetReason = failed > 0 ? reason : null;
            _logger.Debug("FloorOffset write mm={0} failed={1} reason={2}", mm, failed, reason);
            if (structuralFail || written == 0)
                return false;
            // Авто: небольшой частичный сбой не ломает живой режим. Автомат: кнопка должна выполниться полностью.
            if (!rebase)
                return true;
            return failed == 0;
        }

        /// <summary>Строим в памяти полигон + Placement2D-контур записи для выделенного набора.</summary>
        private bool CollectOffsetShapes(
            double mm,
            out Dictionary<int, List<(double X, double Y)>> outlines,
            out Dictionary<int, List<BaselineSegment>> segments,
            out Dictionary<int, ICurve2D> curves,
            out int failed,
            out string reason)
        {
            // Produces, for each non-blocked item, the preview polygon, the prepared segments and
            // the Renga curve for the given offset from its base segments. Failed items are
            // counted and the last reason is kept; the result is true when at least one item
            // succeeded.
            outlines = new Dictionary<int, List<(double X, double Y)>>();
            segments = new Dictionary<int, List<BaselineSegment>>();
            curves = new Dictionary<int, ICurve2D>();
            failed = 0;
            reason = null;

            var math = _rengaApp?.Math;
            if (math == null || _floorOffsetItems == null)
                return false;

            var processor = new CurveOffsetProcessor(math);
            foreach (var it in _floorOffsetItems)
            {
                // Blocked items produce no shape and are not counted as failures.
                if (it.Blocked)
                    continue;

                ICurve2D curve;
                List<BaselineSegment> prepared;
                string why;
                if (!TryBuildOffsetCurve(math, processor, it.BaseSegments, mm, out curve, out prepared, out why))
                {
                    failed++;
                    reason = why;
                    continue;
                }

                // Полигон для превью считаем с тем же допуском, что у Renga CurveToPolygon.
                var pv = CurveOffsetProcessor.CurveToPolygonAdaptive(curve, 0.6, 64);
                // Fewer than three points cannot be previewed, so the item fails even though its
                // curve was built.
                if (pv == null || pv.Count < 3)
                {
                    failed++;
                    reason = "контур не собрался";
                    continue;
                }

                outlines[it.Id] = pv;
                segments[it.Id] = prepared;
                curves[it.Id] = curve;
            }

            return outlines.Count > 0;
        }

        /// <summary>Что на экране — то в модели (сегменты): иначе пусто в превью и лишнее ребро к углу.</summary>
        private void ApplyOffsetPreview(
            Dictionary<int, List<(double X, double Y)>> outlines,
            Dictionary<int, List<BaselineSegment>> segments,
            bool rebase)
        {
            // Shows the new shapes; with rebase the base moves too, so later offsets are measured
            // from them.
            if (_floorOffsetItems == null)
                return;
            foreach (var it in _floorOffsetItems)
            {
                List<(double X, double Y)> pv;
                // Items without a new polygon keep their previous shapes, so a failed item stays
                // at its old contour in the preview.
                if (!outlines.TryGetValue(it.Id, out pv) || pv == null || pv.Count < 3)
                    continue;

                it.Outline = pv;
                List<BaselineSegment> prep;
                if (segments.TryGetValue(it.Id, out prep) && prep != null && prep.Count > 0)
                    it.PreviewSegments = prep;
                if (rebase)
                {
                    it.BaseOutline = PolygonOperations.EnsureClosedCopy(pv, 1e-6, 3);
                    if (it.PreviewSegments != null)
                        it.BaseSegments = it.PreviewSegments;
                }
            }
        }

        /// <summary>
        /// Makes the shown shapes the base and zeroes both offsets, so the base matches what the
        /// model holds after a live session.
        /// </summary>
        private void RebaseFloorOffsetToPreview()
        {
            if (_floorOffsetItems == null)
                return;
            foreach (var it in _floorOffsetItems)
            {
                if (it.Outline != null && it.Outline.Count >= 3)
                    it.BaseOutline = PolygonOperations.EnsureClosedCopy(it.Outline, 1e-6, 3);
                if (it.PreviewSegments != null && it.PreviewSegments.Count > 0)
                    it.BaseSegments = it.PreviewSegments;
            }
            _floorOffsetAppliedMm = 0;
            _floorOffsetPreviewMm = 0;
        }

        /// <summary>
        /// Counts non-blocked items; it serves as the failure count when no per-item count is
        /// available.
        /// </summary>
        private int WritableFloorCount()
        {
            if (_floorOffsetItems == null)
                return 0;
            int n = 0;
            foreach (var it in _floorOffsetItems)
            {
                if (!it.Blocked)
                    n++;
            }
            return n;
        }

        /// <summary>
        /// Смещение контура: чисто линейный — через инфляцию, с дугами — по кускам со сводкой углов.
        /// Результат проверяется на замкнутость и пригодность для Renga.
        /// </summary>
        private bool TryBuildOffsetCurve(
            IMath math,
            CurveOffsetProcessor processor,
            List<BaselineSegment> baseSegments,
            double mm,
            out ICurve2D curve,
            out List<BaselineSegment> prepared,
            out string reason)
        {
            // Three paths: an offset below 0.01 reuses the base segments, an all-line contour is
            // inflated with Clipper2, and any other contour is offset segment by segment with
            // corners rebuilt by TryShareCorners. The result must then prepare for Renga with
            // joint gaps of at most 0.05, pass floor-curve validation and build into a closed
            // curve.
            curve = null;
            prepared = null;
            reason = "контур не собрался";

            var factory = _services?.FloorFactory;
            if (math == null || factory == null || baseSegments == null || baseSegments.Count == 0)
                return false;

            List<BaselineSegment> shifted;
            if (Math.Abs(mm) < 0.01)
            {
                shifted = baseSegments;
            }
            else if (AllLines(baseSegments))
            {
                if (!TryInflateLines(baseSegments, mm, out shifted, out reason))
                    return false;
            }
            else
            {
                var sourcePieces = CurvesFromSegments(math, factory, baseSegments);
                var pieces = processor.OffsetPieces(sourcePieces, mm);
                if (pieces == null || pieces.Count == 0)
                    return false;
                // Fewer offset pieces than source pieces means some segment produced no offset
                // curve, so the contour cannot be rebuilt.
                if (pieces.Count < sourcePieces.Count)
                {
                    reason = "нулевой радиус";
                    return false;
                }

                // Each offset piece is turned back into baseline segments and rebuilt as separate
                // curves, so lines and arcs can be joined one by one.
                var outward = new List<BaselineSegment>();
                foreach (var piece in pieces)
                    outward.AddRange(CurveOffsetProcessor.CurveToBaselineSegments(piece));

                var rebuilt = CurvesFromSegments(math, factory, outward);
                // Source curves are passed only when the counts match, because needle detection
                // compares piece k with source k.
                if (!TryShareCorners(
                        rebuilt,
                        rebuilt.Count == sourcePieces.Count ? sourcePieces : null,
                        mm,
                        out shifted,
                        out reason))
                    return false;
            }

            prepared = PolygonContourProcessor.PrepareClosedForRenga(shifted);
            // A null or short prepared list, or any joint gap above 0.05, rejects the result as
            // not closed.
            if (prepared == null || prepared.Count < 3
                || PolygonContourProcessor.MaxJointGap(prepared) > 0.05)
            {
                reason = "контур не замкнут";
                prepared = null;
                return false;
            }

            // The total length of the prepared segments fills the baseline curve used for
            // validation.
            double total = 0;
            for (int i = 0; i < prepared.Count; i++)
                total += prepared[i].Length;
            var sheet = new FloorImportData
            {
                BaselineCurve = new BaselineCurve
                {
                    Segments = prepared,
                    IsClosed = true,
                    Length = total,
                    SegmentCount = prepared.Count
                }
            };
            if (!PolygonContourProcessor.TryValidateFloorCurveForRenga(sheet, out reason))
            {
                prepared = null;
                return false;
            }

            // The final curve is built once from all prepared segments, and its closure is checked
            // again on the Renga curve.
            curve = factory.BuildCurve(math, new BaselineCurve { Segments = prepared }, true, true);
            if (!IsClosedFloorCurve(curve, out reason))
            {
                curve = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Сводит смещённые куски в общие углы: пересечение соседних кусков, иначе точка на окружности дуги.
        /// Если угол уходит слишком далеко — конец куска плюс линия до начала следующего.
        /// Иглы в углах убираются сводкой соседних кусков.
        /// </summary>
        private static bool TryShareCorners(
            IReadOnlyList<ICurve2D> pieces,
            IReadOnlyList<ICurve2D> source,
            double mm,
            out List<BaselineSegment> segs,
            out string reason)
        {
            // corner[i] is the joint between piece i and piece i+1. radialEnd[i], when set, is an
            // extra point reached by a straight tail from that corner before piece i+1 starts.
            // Joints come from real intersections or, when the pieces do not meet, from off-circle
            // joins; a joint too far from the piece ends falls back to the end of piece i plus a
            // line to the start of the next.
            segs = null;
            reason = "нет пересечения";
            int n = pieces != null ? pieces.Count : 0;
            if (n < 3)
                return false;

            var corner = new (double X, double Y)[n];
            var radialEnd = new (double X, double Y)?[n];
            // Допустимый вылет угла от концов кусков.
            double miter = Math.Max(Math.Abs(mm) * 4.0, 1.0);
            for (int i = 0; i < n; i++)
            {
                var a = pieces[i];
                var b = pieces[(i + 1) % n];
                // A null piece stops the whole join.
                if (a == null || b == null)
                    return false;
                var hit = CurveIntersector.FindIntersection(a, b);
                // Пересечения нет: точка на окружности дуги, при необходимости с радиальным хвостом.
                if (!hit.HasValue)
                {
                    (double X, double Y) join;
                    (double X, double Y)? radial;
                    if (!TryJoinOffCircle(a, b, out join, out radial))
                        return false;
                    hit = join;
                    if (radial.HasValue)
                        radialEnd[i] = radial;
                }
                var sharedHit = hit.Value;
                // Accepted when the point lies on both pieces, or on their extensions within the
                // miter distance without the pieces running against each other; corners between an
                // arc and a line are then snapped onto the arc.
                if ((LiesOn(a, sharedHit) && LiesOn(b, sharedHit))
                    || ExtensionOk(a, b, sharedHit, miter))
                {
                    corner[i] = SnapCornerToArc(a, b, sharedHit);
                    continue;
                }
                var ra = a.GetEndPoint();
                var rb = b.GetBeginPoint();
                corner[i] = (ra.X, ra.Y);
                // A tail is added only when the gap to the next piece exceeds 0.05.
                radialEnd[i] = Dist(ra.X, ra.Y, rb.X, rb.Y) > 0.05 ? (rb.X, rb.Y) : ((double X, double Y)?)null;
            }

            // Copy of the corners before needle repair; a forced join uses the raw corner of the
            // next piece.
            var raw = new (double X, double Y)[n];
            Array.Copy(corner, raw, n);

            // Иглы: развёрнутый или встречный кусок — пробуем выкинуть или сохранить дугу, иначе сводим к углу.
            var joined = new bool[n];
            var forced = new bool[n];
            // joined marks pieces removed from the ring; forced marks pieces whose end is
            // redirected to the next raw corner and drawn straight. A joint is repaired only when
            // it turns back sharply or a side was reversed by the offset. Dropping the needle is
            // tried first, then keeping an arc hairpin, and the forced join is the last resort.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (joined[i] || joined[j])
                    continue;
                bool hairpin = EdgeHairpin(pieces[i], pieces[j]);
                bool reversed = source != null
                    && (Reversed(pieces, source, i) || Reversed(pieces, source, j));
                if (!hairpin && !reversed)
                    continue;
                string dropWhy;
                if (TryDropNeedle(pieces, source, corner, radialEnd, joined, i, out dropWhy))
                    continue;
                if (!hairpin || TryKeepArcHairpin(pieces, corner, radialEnd, joined, i, out dropWhy))
                    continue;
                // Forced join: piece i is drawn straight to where the next piece originally ended,
                // and that next piece is removed.
                corner[i] = raw[j];
                joined[j] = true;
                forced[i] = true;
            }

            segs = new List<BaselineSegment>(n);
            // Точки контура для проверки самопересечения.
            var ring = new List<(double X, double Y)>(n);
            // Assembly: each kept piece runs from the previous joint to its own corner; when the
            // previous piece is kept and has a tail, it starts at the tail's end instead.
            for (int i = 0; i < n; i++)
            {
                if (joined[i])
                    continue;
                int prev = (i - 1 + n) % n;
                // A removed predecessor contributes only its corner, never its tail.
                var rc = joined[prev] ? ((double X, double Y)?)null : radialEnd[prev];
                var ts = rc.HasValue ? rc.Value : corner[prev];
                BaselineSegment s;
                if (forced[i])
                    s = MakeLine(ts, corner[i], i);
                else
                {
                    s = MakeSegment(pieces[i], ts, corner[i], i, out reason);
                    if (s == null)
                    {
                        segs = null;
                        return false;
                    }
                }
                // A forced line of zero length comes back null and is left out without failing.
                if (s == null)
                    continue;
                segs.Add(s);
                if (ring.Count == 0)
                    ring.Add(ts);
                ring.Add(corner[i]);
                // Forced pieces never emit tails; other pieces end with a straight tail to
                // radialEnd when one was set.
                if (!forced[i] && radialEnd[i].HasValue)
                {
                    var tail = MakeLine(corner[i], radialEnd[i].Value, i);
                    if (tail == null)
                    {
                        segs = null;
                        reason = "контур не замкнут";
                        return false;
                    }
                    segs.Add(tail);
                    ring.Add(radialEnd[i].Value);
                }
            }

            // Линейный контур с одним самопересечением: оставляем треугольную петлю у точки пересечения.
            var triRing = HasArc(segs) ? null : TriangleAtCross(ring);
            // The triangle loop replaces the assembled segments only if all of its sides have
            // non-zero length.
            if (triRing != null)
            {
                var tri = new List<BaselineSegment>(triRing.Count);
                bool triOk = true;
                for (int t = 0; t < triRing.Count; t++)
                {
                    var seg = MakeLine(triRing[t], triRing[(t + 1) % triRing.Count], t);
                    if (seg == null)
                    {
                        triOk = false;
                        break;
                    }
                    tri.Add(seg);
                }
                if (triOk)
                    segs = tri;
            }

            // Fewer than three segments cannot form a floor contour.
            if (segs.Count < 3)
            {
                segs = null;
                reason = "игла";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Угол без пересечения: точка на окружности дуги в сторону соседнего куска.
        /// Для концентрических дуг — радиальный хвост между окружностями.
        /// </summary>
        private static bool TryJoinOffCircle(
            ICurve2D a, ICurve2D b,
            out (double X, double Y) point,
            out (double X, double Y)? radialTo)
        {
            // Handles joints where two pieces do not meet. Two concentric arcs give a point on the
            // first circle in the direction of the first arc's end, plus a radial tail to the
            // second circle when the two are more than 0.05 apart. Two other arcs give the point
            // on the first circle facing the second centre. For an arc and a line, the foot of the
            // perpendicular from the centre to the line is pushed out to the circle: centre (0,0),
            // radius 100 and a line from (200,-50) to (200,50) give the foot (200,0) and the joint
            // (100,0).
            point = default((double, double));
            radialTo = null;
            (double X, double Y) ca, cb;
            double ra, rb;
            bool arcA = TryCircle(a, out ca, out ra);
            bool arcB = TryCircle(b, out cb, out rb);
            // Two lines that do not meet cannot be joined here.
            if (!arcA && !arcB)
                return false;
            if (arcA && arcB)
            {
                double dx = cb.X - ca.X, dy = cb.Y - ca.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-6)
                {
                    // Концентрические дуги: точка на первой окружности по направлению к концу дуги, хвост — к второй.
                    var ea = a.GetEndPoint();
                    double px = ea.X - ca.X, py = ea.Y - ca.Y;
                    double pl = Math.Sqrt(px * px + py * py);
                    // An arc end at the centre falls back to the +X direction.
                    if (pl < 1e-9) { px = 1; py = 0; pl = 1; }
                    point = (ca.X + ra * px / pl, ca.Y + ra * py / pl);
                    var inner = (X: ca.X + rb * px / pl, Y: ca.Y + rb * py / pl);
                    if (Dist(point.X, point.Y, inner.X, inner.Y) > 0.05)
                        radialTo = inner;
                    return true;
                }
                point = (ca.X + ra * dx / len, ca.Y + ra * dy / len);
                return true;
            }
            var c = arcA ? ca : cb; var r = arcA ? ra : rb;
            var other = arcA ? b : a;
            var op = other.GetBeginPoint();
            var oq = other.GetEndPoint();
            double xdx = oq.X - op.X, xdy = oq.Y - op.Y;
            double denom = xdx * xdx + xdy * xdy;
            // A zero-length neighbour has no direction, so no join is made.
            if (denom < 1e-12)
                return false;
            // Проекция центра на прямую соседнего куска задаёт направление точки на окружности.
            double t = ((c.X - op.X) * xdx + (c.Y - op.Y) * xdy) / denom;
            double fx = op.X + t * xdx, fy = op.Y + t * xdy;
            double fd = Dist(fx, fy, c.X, c.Y);
            // With the centre on the line, the +X point of the circle is used.
            if (fd < 1e-9)
            {
                point = (c.X + r, c.Y);
                return true;
            }
            point = (c.X + (fx - c.X) / fd * r, c.Y + (fy - c.Y) / fd * r);
            return true;
        }

        /// <summary>
        /// The projection parameter may fall outside the curve's range by 1e-3, and the projected
        /// point must be within 0.5 of the hit; any exception means the point is not on the curve.
        /// </summary>
        private static bool LiesOn(ICurve2D curve, (double X, double Y) hit)
        {
            try
            {
                double t = curve.PointProjection(new Point2D { X = hit.X, Y = hit.Y });
                if (t < curve.MinParameter - 1e-3 || t > curve.MaxParameter + 1e-3)
                    return false;
                var p = curve.GetPointOn(t);
                return Dist(p.X, p.Y, hit.X, hit.Y) < 0.5;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Игла на стыке с дугой: угол переносится в пересечение на дуге, если оно в пределах дуги.</summary>
        private static bool TryKeepArcHairpin(
            IReadOnlyList<ICurve2D> pieces,
            (double X, double Y)[] corners,
            (double X, double Y)?[] radialEnd,
            bool[] skip,
            int i,
            out string why)
        {
            // Repairs a hairpin at a joint that touches an arc by moving the corner to an
            // intersection on the arc. Two lines are not handled, and concentric arcs are accepted
            // unchanged. Without a suitable hit the case goes to KeepArcWithoutChord. Line then
            // arc moves the corner to the hit on the arc. Arc then line removes the line and meets
            // both corners on the arc. Arc then arc moves the corner to the hit when it lies on
            // both circles.
            int n = pieces.Count;
            int j = (i + 1) % n;
            var a = pieces[i];
            var b = pieces[j];

            (double X, double Y) ca, cb;
            double ra, rb;
            bool aArc = TryCircle(a, out ca, out ra);
            bool bArc = TryCircle(b, out cb, out rb);
            if (!aArc && !bArc)
            {
                why = "lines";
                return false;
            }
            if (aArc && bArc && Dist(ca.X, ca.Y, cb.X, cb.Y) < 1e-6)
            {
                why = "concentric";
                return true;
            }
            (double X, double Y) hit;
            if (!TryArcHit(a, b, aArc, bArc, out hit))
            {
                why = "nohit:" + CurveIntersector.ExtendedIntersections(a, b).Count;
                return KeepArcWithoutChord(pieces, corners, radialEnd, skip, i, aArc, bArc, ref why);
            }

            int p = (i - 1 + n) % n;
            var tp = skip[p] ? (((double X, double Y)?)null) : radialEnd[p];
            var prevEnd = tp.HasValue ? tp.Value : corners[p];
            // The arc must still start where the previous piece ends, otherwise moving its end
            // would break the ring.
            if (aArc && !OnCircle(a, prevEnd))
            {
                why = "offstart";
                return false;
            }
            if (!aArc && bArc)
            {
                var onB = Project(cb, rb, hit);
                // Line then arc: the projected hit must lie before the arc's existing end in the
                // arc's direction.
                if (!OnCircle(b, corners[j]) || !ArcSpanOk(b, onB, corners[j]))
                {
                    why = "spanB";
                    return false;
                }
                corners[i] = onB;
                radialEnd[i] = null;
                why = "line-arc";
                return true;
            }

            var onA = Project(ca, ra, hit);
            if (!ArcSpanOk(a, prevEnd, onA))
            {
                why = "spanA";
                return false;
            }
            if (aArc && !bArc)
            {
                int k = (j + 1) % n;
                (double X, double Y) ck;
                double rk;
                // If the piece after the removed line is an arc, the new corner must lie on its
                // circle, or that arc would no longer start there.
                if (TryCircle(pieces[k], out ck, out rk) && !OnCircle(pieces[k], onA))
                {
                    why = "offnext";
                    return false;
                }
                corners[i] = onA;
                corners[j] = onA;
                radialEnd[i] = null;
                radialEnd[j] = null;
                skip[j] = true;
                why = "arc-line";
                return true;
            }
            if (!OnCircle(b, onA) || !OnCircle(b, corners[j]) || !ArcSpanOk(b, onA, corners[j]))
            {
                why = "offB";
                return false;
            }
            corners[i] = onA;
            radialEnd[i] = null;
            why = "arc-arc";
            return true;
        }

        /// <summary>
        /// Развёрнутый смещением линейный кусок выкидывается: соседние куски сводятся в их пересечение,
        /// ближайшее к середине выкинутого куска и лежащее по ходу обхода.
        /// </summary>
        private static bool TryDropNeedle(
            IReadOnlyList<ICurve2D> pieces,
            IReadOnlyList<ICurve2D> source,
            (double X, double Y)[] corners,
            (double X, double Y)?[] radialEnd,
            bool[] skip,
            int i,
            out string why)
        {
            // Removes a linear piece that the offset turned backwards. The later piece j is
            // checked first, then i; the dropped piece c lies between b before it and a after it,
            // and neither may already be removed. Candidates are intersections of the extended
            // neighbours that lie ahead on b from its start and ahead on a before its end. The one
            // nearest the needle's midpoint wins, snapped onto a neighbouring arc when there is
            // one.
            why = "nosource";
            if (source == null)
                return false;

            int n = pieces.Count;
            int j = (i + 1) % n;
            int c = Reversed(pieces, source, j) ? j
                : Reversed(pieces, source, i) ? i : -1;
            if (c < 0)
            {
                why = "noreverse";
                return false;
            }

            int b = (c - 1 + n) % n;
            int a = (c + 1) % n;
            if (skip[b] || skip[a] || b == a)
            {
                why = "dropskip";
                return false;
            }

            var needle = pieces[c];
            var mid = needle.GetBeginPoint();
            var mid2 = needle.GetEndPoint();
            double mx = (mid.X + mid2.X) * 0.5, my = (mid.Y + mid2.Y) * 0.5;

            int p = (b - 1 + n) % n;
            var tp = skip[p] ? (((double X, double Y)?)null) : radialEnd[p];
            // Piece b begins where its predecessor ends: at that predecessor's tail end when it is
            // kept and has one, otherwise at its corner.
            var pEnd = tp.HasValue ? tp.Value : corners[p];
            var aEnd = corners[a];

            bool found = false;
            (double X, double Y) best = default((double, double));
            double bestD = double.MaxValue;
            foreach (var pt in CurveIntersector.ExtendedIntersections(pieces[b], pieces[a]))
            {
                if (!Forward(pieces[b], pEnd, pt) || !Forward(pieces[a], pt, aEnd))
                    continue;
                double d = Dist(pt.X, pt.Y, mx, my);
                if (d < bestD)
                {
                    bestD = d;
                    best = pt;
                    found = true;
                }
            }
            if (!found)
            {
                why = "dropnohit";
                return false;
            }

            (double X, double Y) dc;
            double dr;
            if (TryCircle(pieces[b], out dc, out dr))
                best = Project(dc, dr, best);
            else if (TryCircle(pieces[a], out dc, out dr))
                best = Project(dc, dr, best);

            // Both b's end and the dropped piece's corner move to the meeting point, so piece a
            // starts there when the ring is assembled.
            corners[b] = best;
            corners[c] = best;
            radialEnd[b] = null;
            radialEnd[c] = null;
            skip[c] = true;
            why = c == j ? "drop-b" : "drop-a";
            return true;
        }

        /// <summary>Линейный кусок после смещения направлен против исходного.</summary>
        private static bool Reversed(IReadOnlyList<ICurve2D> pieces, IReadOnlyList<ICurve2D> source, int k)
        {
            // Compares the direction of offset piece k with source piece k by a dot product.
            // Example: source (0,0)→(10,0) and offset (5,3)→(2,3) give -30, so the piece is
            // reversed. Arcs are never reported as reversed.
            if (pieces[k].Curve2DType != Curve2DType.Curve2DType_LineSegment)
                return false;
            var o = pieces[k].GetBeginPoint();
            var oe = pieces[k].GetEndPoint();
            var src = source[k].GetBeginPoint();
            var se = source[k].GetEndPoint();
            return (oe.X - o.X) * (se.X - src.X) + (oe.Y - o.Y) * (se.Y - src.Y) < 0;
        }

        /// <summary>Переход start→end идёт по направлению кривой (для дуги — меньше полуоборота).</summary>
        private static bool Forward(ICurve2D curve, (double X, double Y) start, (double X, double Y) end)
        {
            (double X, double Y) c;
            // For an arc, both points must lie on its circle and the sweep in its direction must
            // be positive and under half a turn. For a line, the step from start to end must have
            // a positive component along the line's direction.
            double r;
            if (TryCircle(curve, out c, out r))
            {
                if (!OnCircle(curve, start) || !OnCircle(curve, end))
                    return false;
                bool cw = false;
                try { cw = ((IArc2D)curve).IsClockwise(); }
                catch { }
                double arc = Sweep(c, start, end, cw);
                return arc > 1e-6 && arc < Math.PI;
            }
            var os = curve.GetBeginPoint();
            var oe = curve.GetEndPoint();
            return (end.X - start.X) * (oe.X - os.X)
                + (end.Y - start.Y) * (oe.Y - os.Y) > 1e-6;
        }

        /// <summary>Пересечения на дуге нет: дуга сохраняется, соседний линейный кусок сводится к её концу.</summary>
        private static bool KeepArcWithoutChord(
            IReadOnlyList<ICurve2D> pieces,
            (double X, double Y)[] corners,
            (double X, double Y)?[] radialEnd,
            bool[] skip,
            int i,
            bool aArc,
            bool bArc,
            ref string why)
        {
            // Used when the neighbours have no intersection on the arc. Two arcs stay as they are.
            // Arc then line collapses the line into the arc's corner, unless the piece after it is
            // an arc whose circle does not pass that corner. Line then arc projects the previous
            // end onto the arc's circle, removes the line and moves its start there, provided that
            // end is on the circle. Every branch returns true, so the caller never reaches the
            // forced join from here.
            int n = pieces.Count;
            int j = (i + 1) % n;
            if (aArc && bArc)
            {
                why = "nohit-keep";
                return true;
            }
            if (aArc && !bArc)
            {
                int k = (j + 1) % n;
                (double X, double Y) ck;
                double rk;
                if (TryCircle(pieces[k], out ck, out rk) && !OnCircle(pieces[k], corners[i]))
                {
                    why = "nohit-keep";
                    return true;
                }
                corners[j] = corners[i];
                radialEnd[i] = null;
                radialEnd[j] = null;
                skip[j] = true;
                why = "nohit-arc";
                return true;
            }

            int p = (i - 1 + n) % n;
            (double X, double Y) pEnd;
            var tp = skip[p] ? (((double X, double Y)?)null) : radialEnd[p];
            pEnd = tp.HasValue ? tp.Value : corners[p];
            (double X, double Y) ch;
            double rch;
            if (!OnCircle(pieces[j], pEnd)
                || !TryCircle(pieces[j], out ch, out rch))
            {
                why = "nohit-keep";
                return true;
            }
            pEnd = Project(ch, rch, pEnd);
            // The moved point is the previous piece's tail end when it has one, otherwise its
            // corner.
            if (!skip[p] && radialEnd[p].HasValue)
                radialEnd[p] = pEnd;
            else
                corners[p] = pEnd;
            corners[i] = pEnd;
            radialEnd[i] = null;
            skip[i] = true;
            why = "nohit-arc";
            return true;
        }

        /// <summary>Ближайшее к концу куска a пересечение продолжений, лежащее на дугах.</summary>
        private static bool TryArcHit(ICurve2D a, ICurve2D b, bool aArc, bool bArc, out (double X, double Y) hit)
        {
            // Among intersections of the extended pieces, drops those within 0.5 of a's end,
            // requires arc pieces to really contain the point, and returns the remaining one
            // nearest to a's end.
            hit = default((double, double));
            var pa = a.GetEndPoint();
            bool found = false;
            double bestD = double.MaxValue;
            foreach (var pt in CurveIntersector.ExtendedIntersections(a, b))
            {
                if (Dist(pt.X, pt.Y, pa.X, pa.Y) < 0.5)
                    continue; // совпадает с концом куска
                if (aArc && !LiesOn(a, pt))
                    continue;
                if (bArc && !LiesOn(b, pt))
                    continue;
                double d = Dist(pt.X, pt.Y, pa.X, pa.Y);
                if (d >= bestD)
                    continue;
                bestD = d;
                hit = pt;
                found = true;
            }
            return found;
        }

        private static bool OnCircle(ICurve2D curve, (double X, double Y) p)
        {
            (double X, double Y) center;
            double radius;
            if (!TryCircle(curve, out center, out radius))
                return false;
            // Допуск растёт с радиусом, но не меньше 1 мм.
            double tol = Math.Max(1.0, radius * 0.001);
            // Example: radius 5000 allows ±5 around the circle, radius 200 allows ±1.
            return Math.Abs(Dist(p.X, p.Y, center.X, center.Y) - radius) <= tol;
        }

        /// <summary>Участок дуги от start до end по её направлению не вырожден и меньше полного круга.</summary>
        private static bool ArcSpanOk(ICurve2D arc, (double X, double Y) start, (double X, double Y) end)
        {
            (double X, double Y) center;
            // Non-arcs pass. The direction comes from IsClockwise and falls back to
            // counter-clockwise when the call throws.
            double radius;
            bool cw;
            if (!TryCircle(arc, out center, out radius))
                return true;
            cw = false;
            try { cw = ((IArc2D)arc).IsClockwise(); }
            catch { }
            double sweep = Sweep(center, start, end, cw);
            return sweep > 1e-6 && sweep < 2 * Math.PI;
        }

        /// <summary>
        /// Recognises arcs by the segment's Type string, ignoring case.
        /// </summary>
        private static bool HasArc(List<BaselineSegment> segs)
        {
            if (segs == null)
                return false;
            foreach (var s in segs)
            {
                if (s != null && string.Equals(s.Type, "arc", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>На стыке кусков направление движения почти разворачивается (игла).</summary>
        private static bool EdgeHairpin(ICurve2D a, ICurve2D b)
        {
            // Compares the travel direction at the end of a with the one at the start of b; a
            // cosine below -0.85, a turn of more than about 148 degrees, counts as a hairpin.
            double ax, ay, bx, by;
            if (!Travel(a, true, out ax, out ay) || !Travel(b, false, out bx, out by))
                return false;
            double na = Math.Sqrt(ax * ax + ay * ay);
            double nb = Math.Sqrt(bx * bx + by * by);
            if (na < 1e-6 || nb < 1e-6)
                return false;
            return (ax * bx + ay * by) / (na * nb) < -0.85;
        }

        /// <summary>
        /// For arcs the direction is the tangent at the chosen end: the radius vector turned by +90
        /// degrees for counter-clockwise arcs and -90 for clockwise ones. Example: centre (0,0),
        /// end (10,0), counter-clockwise gives (0,10). For lines it is the whole chord from begin
        /// to end.
        /// </summary>
        private static bool Travel(ICurve2D curve, bool atEnd, out double x, out double y)
        {
            x = y = 0;
            if (curve == null)
                return false;
            (double X, double Y) c;
            double r;
            if (TryCircle(curve, out c, out r))
            {
                var p = atEnd ? curve.GetEndPoint() : curve.GetBeginPoint();
                double rx = p.X - c.X, ry = p.Y - c.Y;
                bool cw = false;
                try { cw = ((IArc2D)curve).IsClockwise(); }
                catch { }
                if (cw) { x = ry; y = -rx; }
                else { x = -ry; y = rx; }
                return true;
            }
            var b = curve.GetBeginPoint();
            var e = curve.GetEndPoint();
            x = e.X - b.X;
            y = e.Y - b.Y;
            return true;
        }

        /// <summary>Точка угла на продолжениях допустима: не дальше miter от концов и куски не встречные.</summary>
        private static bool ExtensionOk(ICurve2D a, ICurve2D b, (double X, double Y) hit, double miter = 0)
        {
            // Checks both distances against miter; with the default miter of 0 only a hit exactly
            // on both ends passes. The chord directions of the two pieces must not be nearly
            // opposite, using the same -0.85 cosine as EdgeHairpin.
            var ea = a.GetEndPoint();
            var bb = b.GetBeginPoint();
            if (Dist(hit.X, hit.Y, ea.X, ea.Y) > miter)
                return false;
            if (Dist(hit.X, hit.Y, bb.X, bb.Y) > miter)
                return false;
            var as_ = a.GetBeginPoint();
            var be = b.GetEndPoint();
            double d1x = ea.X - as_.X, d1y = ea.Y - as_.Y;
            double d2x = be.X - bb.X, d2y = be.Y - bb.Y;
            double l1 = Math.Sqrt(d1x * d1x + d1y * d1y);
            double l2 = Math.Sqrt(d2x * d2x + d2y * d2y);
            if (l1 < 1e-6 || l2 < 1e-6)
                return false;
            return (d1x * d2x + d1y * d2y) / (l1 * l2) > -0.85;
        }

        /// <summary>Угол между дугой и линией проецируется на окружность дуги.</summary>
        private static (double X, double Y) SnapCornerToArc(ICurve2D a, ICurve2D b, (double X, double Y) hit)
        {
            (double X, double Y) ca, cb;
            // Between two arcs or two lines the hit is kept as it is.
            double ra, rb;
            bool arcA = TryCircle(a, out ca, out ra);
            bool arcB = TryCircle(b, out cb, out rb);
            if (arcA && !arcB) return Project(ca, ra, hit);
            if (arcB && !arcA) return Project(cb, rb, hit);
            return hit;
        }

        /// <summary>
        /// Only true arcs with a finite positive radius count; anything else, null included,
        /// reports no circle.
        /// </summary>
        private static bool TryCircle(ICurve2D curve, out (double X, double Y) center, out double radius)
        {
            center = default((double, double));
            radius = 0;
            if (curve == null || curve.Curve2DType != Curve2DType.Curve2DType_Arc)
                return false;
            var arc = curve as IArc2D;
            if (arc == null)
                return false;
            var c = arc.GetCenter();
            radius = arc.GetRadius();
            if (radius <= 0 || !double.IsFinite(radius))
                return false;
            center = (c.X, c.Y);
            return true;
        }

        /// <summary>
        /// Moves p radially onto the circle; a p at the centre maps to the +X point.
        /// </summary>
        private static (double X, double Y) Project(
            (double X, double Y) c, double r, (double X, double Y) p)
        {
            double dx = p.X - c.X, dy = p.Y - c.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-9)
                return (c.X + r, c.Y);
            return (c.X + r * dx / d, c.Y + r * dy / d);
        }

        /// <summary>
        /// Needs at least three segments, all typed line; a contour with fewer goes down the
        /// piecewise path instead.
        /// </summary>
        private static bool AllLines(List<BaselineSegment> segs)
        {
            if (segs == null || segs.Count < 3)
                return false;
            for (int i = 0; i < segs.Count; i++)
            {
                if (!string.Equals(segs[i]?.Type, "line", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Офсет чисто линейного контура через инфляцию Clipper2 (острые углы — miter),
        /// без сборки из пересечений продлений.
        /// </summary>
        private static bool TryInflateLines(
            List<BaselineSegment> source, double mm, out List<BaselineSegment> segs, out string reason)
        {
            // Builds a Clipper2 path from each line's start point, scaled by 1000 and rounded,
            // inflates it by mm times the same scale with miter joins and a miter limit of 2, and
            // keeps the largest resulting path by area. Example: an offset of 20 inflates by 20000
            // scaled units. After unscaling, points closer than 0.05 are merged, the closing
            // duplicate included, and the rest is rebuilt as lines.
            segs = null;
            reason = "контур схлопнулся";
            const double scale = 1000.0;
            var path = new Path64();
            foreach (var seg in source)
            {
                LineSegment geom;
                // Only start points are taken, so the end of each line is given by the next
                // segment's start.
                try { geom = System.Text.Json.JsonSerializer.Deserialize<LineSegment>(seg.Geometry); }
                catch { reason = "контур не собрался"; return false; }
                if (geom == null)
                {
                    reason = "контур не собрался";
                    return false;
                }
                path.Add(new Point64((long)Math.Round(geom.Start.X * scale), (long)Math.Round(geom.Start.Y * scale)));
            }

            var paths = new Paths64 { path };
            var inflated = Clipper2Lib.Clipper.InflatePaths(
                paths, mm * scale, JoinType.Miter, EndType.Polygon, 2.0);
            if (inflated == null || inflated.Count == 0)
                return false;
            // Из нескольких контуров берём наибольший по площади.
            var path2 = inflated[0];
            double bestArea = Math.Abs(Clipper2Lib.Clipper.Area(path2));
            for (int pi = 1; pi < inflated.Count; pi++)
            {
                double ar = Math.Abs(Clipper2Lib.Clipper.Area(inflated[pi]));
                if (ar > bestArea)
                {
                    path2 = inflated[pi];
                    bestArea = ar;
                }
            }

            var pts = new List<(double X, double Y)>(path2.Count);
            foreach (var pt in path2)
            {
                var p = (pt.X / scale, pt.Y / scale);
                if (pts.Count > 0 && Dist(pts[pts.Count - 1].Item1, pts[pts.Count - 1].Item2, p.Item1, p.Item2) < 0.05)
                    continue;
                pts.Add(p);
            }
            if (pts.Count > 1 && Dist(pts[0].Item1, pts[0].Item2, pts[pts.Count - 1].Item1, pts[pts.Count - 1].Item2) < 0.05)
                pts.RemoveAt(pts.Count - 1);

            segs = new List<BaselineSegment>(pts.Count);
            for (int i = 0; i < pts.Count; i++)
            {
                var seg = MakeLine(pts[i], pts[(i + 1) % pts.Count], i);
                if (seg != null)
                    segs.Add(seg);
            }
            // Inflation that collapses to fewer than three edges fails with the preset collapse
            // reason.
            if (segs.Count < 3)
            {
                segs = null;
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Returns null for lengths up to 1e-6 so that degenerate edges drop out; the geometry is
        /// stored as a serialized LineSegment.
        /// </summary>
        private static BaselineSegment MakeLine((double X, double Y) start, (double X, double Y) end, int index)
        {
            double len = Dist(start.X, start.Y, end.X, end.Y);
            if (len <= 1e-6)
                return null;
            var line = new LineSegment
            {
                Start = new BaselinePoint2D { X = start.X, Y = start.Y },
                End = new BaselinePoint2D { X = end.X, Y = end.Y },
                Length = len,
                Type = "line"
            };
            return new BaselineSegment
            {
                Type = "line",
                Index = index,
                Length = len,
                Geometry = System.Text.Json.JsonSerializer.SerializeToElement(line)
            };
        }

        /// <summary>Сегмент того же типа, что кривая: дуга по её окружности и направлению, иначе линия.</summary>
        private static BaselineSegment MakeSegment(
            ICurve2D curve,
            (double X, double Y) start,
            (double X, double Y) end,
            int index,
            out string reason)
        {
            // For an arc, both end points must lie on its circle within the OnCircle tolerance and
            // the sweep must be strictly between 0 and a full turn; the length is radius times
            // sweep. Example: radius 100 and a quarter turn give about 157.08. Other curves become
            // lines, and zero length is rejected.
            reason = null;
            (double X, double Y) center;
            double radius;
            if (TryCircle(curve, out center, out radius))
            {
                double dStart = Dist(start.X, start.Y, center.X, center.Y);
                double dEnd = Dist(end.X, end.Y, center.X, center.Y);
                double tol = Math.Max(1.0, radius * 0.001);
                if (Math.Abs(dStart - radius) > tol || Math.Abs(dEnd - radius) > tol)
                {
                    reason = "контур не замкнут";
                    return null;
                }
                bool clockwise = false;
                try { clockwise = ((IArc2D)curve).IsClockwise(); }
                catch { }
                double sweep = Sweep(center, start, end, clockwise);
                if (sweep <= 1e-6 || sweep >= 2 * Math.PI)
                {
                    reason = "нулевой радиус";
                    return null;
                }
                double arcLen = radius * sweep;
                var arc = new ArcSegment
                {
                    Center = new BaselinePoint2D { X = center.X, Y = center.Y },
                    Start = new BaselinePoint2D { X = start.X, Y = start.Y },
                    End = new BaselinePoint2D { X = end.X, Y = end.Y },
                    Radius = radius,
                    ArcAngleRadians = sweep,
                    Direction = clockwise ? "clockwise" : "counterclockwise",
                    Type = "arc"
                };
                return new BaselineSegment
                {
                    Type = "arc",
                    Index = index,
                    Length = arcLen,
                    Geometry = System.Text.Json.JsonSerializer.SerializeToElement(arc)
                };
            }
            double len = Dist(start.X, start.Y, end.X, end.Y);
            if (len <= 1e-6)
            {
                reason = "нулевая длина";
                return null;
            }
            var line = new LineSegment
            {
                Start = new BaselinePoint2D { X = start.X, Y = start.Y },
                End = new BaselinePoint2D { X = end.X, Y = end.Y },
                Length = len,
                Type = "line"
            };
            return new BaselineSegment
            {
                Type = "line",
                Index = index,
                Length = len,
                Geometry = System.Text.Json.JsonSerializer.SerializeToElement(line)
            };
        }

        /// <summary>Угол поворота от s к e вокруг c по направлению обхода, в пределах (0, 2π].</summary>
        private static double Sweep(
            (double X, double Y) c, (double X, double Y) s, (double X, double Y) e, bool clockwise)
        {
            // Example: centre (0,0), start (1,0), end (0,1) gives π/2 counter-clockwise, while
            // clockwise gives -π/2, lifted to 3π/2. Equal start and end give 2π, which MakeSegment
            // and ArcSpanOk reject.
            double a1 = Math.Atan2(s.Y - c.Y, s.X - c.X);
            double a2 = Math.Atan2(e.Y - c.Y, e.X - c.X);
            double sweep = clockwise ? a1 - a2 : a2 - a1;
            // Non-positive differences are lifted by one full turn, so the result lies in (0, 2π]
            // up to the 1e-9 threshold.
            if (sweep <= 1e-9)
                sweep += 2 * Math.PI;
            return sweep;
        }

        private static double Dist(double x1, double y1, double x2, double y2)
        {
            double dx = x1 - x2, dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Замкнутое кольцо точек с ровно одним самопересечением: возвращает ту петлю у точки пересечения,
        /// что является треугольником (из двух — с большей площадью), иначе null.
        /// </summary>
        private static List<(double X, double Y)> TriangleAtCross(List<(double X, double Y)> ring)
        {
            // The ring must repeat its first point at the end; m counts the distinct points and
            // must be at least 4. Every pair of non-adjacent edges is tested, and exactly one
            // proper crossing is required. Example: ring (0,0),(10,10),(10,0),(0,10),(0,0) crosses
            // only between edges 0 and 2, at (5,5); both loops are triangles of area 25, and the
            // tie keeps the first, (5,5),(10,10),(10,0).
            if (ring == null || ring.Count < 4)
                return null;
            int n = ring.Count;
            if (Dist(ring[0].X, ring[0].Y, ring[n - 1].X, ring[n - 1].Y) >= 0.05)
                return null;
            var m = n - 1;
            if (m < 4)
                return null;
            int edges = 0, ia = 0, ib = 0;
            (double X, double Y) hit = default((double, double));
            for (int i = 0; i < m; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % m];
                for (int j = i + 2; j < m; j++)
                {
                    // Edge 0 and the last edge share the ring's start point, so they are not
                    // tested against each other.
                    if (i == 0 && j == m - 1)
                        continue;
                    if (!ProperCross(a, b, ring[j], ring[(j + 1) % m]))
                        continue;
                    if (!SegmentHit(a, b, ring[j], ring[(j + 1) % m], out hit))
                        continue;
                    edges++; ia = i; ib = j;
                }
            }
            // Zero crossings, or more than one, leave the ring as assembled.
            if (edges != 1)
                return null;
            var la = CrossLoop(ring, m, hit, (ia + 1) % m, ib);
            var lb = CrossLoop(ring, m, hit, (ib + 1) % m, ia);
            // A loop is a triangle when it holds the crossing point plus two ring points.
            bool ta = la.Count == 3;
            bool tb = lb.Count == 3;
            if (!ta && !tb)
                return null;
            if (ta && tb)
                return Math.Abs(Shoelace(la)) >= Math.Abs(Shoelace(lb)) ? la : lb;
            return ta ? la : lb;
        }

        /// <summary>
        /// Starts at the crossing point and walks from index from to index to inclusive, wrapping
        /// at m.
        /// </summary>
        private static List<(double X, double Y)> CrossLoop(
            List<(double X, double Y)> ring, int m, (double X, double Y) hit, int from, int to)
        {
            var path = new List<(double X, double Y)> { hit };
            int i = from;
            for (int g = 0; g <= m; g++)
            {
                path.Add(ring[i]);
                if (i == to)
                    break;
                i = (i + 1) % m;
            }
            return path;
        }

        /// <summary>
        /// Signed area whose sign depends on orientation; the caller compares absolute values.
        /// </summary>
        private static double Shoelace(List<(double X, double Y)> pts)
        {
            double s = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                var q = pts[(i + 1) % pts.Count];
                s += p.X * q.Y - q.X * p.Y;
            }
            return s * 0.5;
        }

        /// <summary>Точка пересечения прямых через отрезки ab и cd; параллельные — нет.</summary>
        private static bool SegmentHit(
            (double X, double Y) a, (double X, double Y) b,
            (double X, double Y) c, (double X, double Y) d,
            out (double X, double Y) hit)
        {
            // Intersects the infinite lines, so the ProperCross check before it is what limits the
            // result to the segments themselves.
            hit = default((double, double));
            double dax = b.X - a.X, day = b.Y - a.Y;
            double dcx = d.X - c.X, dcy = d.Y - c.Y;
            double den = dax * dcy - day * dcx;
            if (Math.Abs(den) < 1e-9)
                return false;
            double t = ((c.X - a.X) * dcy - (c.Y - a.Y) * dcx) / den;
            hit = (a.X + t * dax, a.Y + t * day);
            return true;
        }

        /// <summary>Отрезки ab и cd пересекаются строго внутри (без касания концами).</summary>
        private static bool ProperCross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
        {
            // Each segment's ends must lie strictly on opposite sides of the other segment's line;
            // touching and collinear cases give zero cross products and fail.
            double d1 = (d.X - c.X) * (a.Y - c.Y) - (d.Y - c.Y) * (a.X - c.X);
            double d2 = (d.X - c.X) * (b.Y - c.Y) - (d.Y - c.Y) * (b.X - c.X);
            double d3 = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            double d4 = (b.X - a.X) * (d.Y - a.Y) - (b.Y - a.Y) * (d.X - a.X);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
                && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        /// <summary>Отдельная кривая Renga на каждый сегмент.</summary>
        private static List<ICurve2D> CurvesFromSegments(IMath math, RenteVo.Generator.BIM.FloorObjectFactory factory, List<BaselineSegment> segments)
        {
            // Null segments and failed builds are dropped, so the result can be shorter than the
            // input; TryBuildOffsetCurve compares the counts for that reason.
            var result = new List<ICurve2D>();
            foreach (var seg in segments)
            {
                if (seg == null)
                    continue;
                var curve = factory.BuildCurve(math, new BaselineCurve { Segments = new List<BaselineSegment> { seg } }, false, false);
                if (curve != null)
                    result.Add(curve);
            }
            return result;
        }

        /// <summary>
        /// Rejects non-finite lengths or lengths below 1, begin and end points more than 0.05
        /// apart, and poly-curves with fewer than three segments; an exception's message becomes
        /// the reason.
        /// </summary>
        private static bool IsClosedFloorCurve(ICurve2D curve, out string reason)
        {
            reason = "контур не собрался";
            if (curve == null)
                return false;
            try
            {
                double len = curve.GetLength();
                if (!double.IsFinite(len) || len < 1.0)
                {
                    reason = "нулевая длина";
                    return false;
                }
                var a = curve.GetBeginPoint();
                var b = curve.GetEndPoint();
                double gap = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
                if (gap > 0.05)
                {
                    reason = "контур не замкнут";
                    return false;
                }
                // Only poly-curves are checked for segment count; a single curve passes this test.
                var poly = curve as IPolyCurve2D;
                if (poly != null && poly.GetSegmentCount() < 3)
                {
                    reason = "мало сегментов";
                    return false;
                }
                reason = null;
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The hint shows, in order of priority: nothing selected, the last failure, blocked items,
        /// or the selection count. mm is sent only when includeMm is set, as the applied value in
        /// live mode and the previewed value in manual mode.
        /// </summary>
        private void SendFloorOffsetState(bool includeMm)
        {
            int total = _floorOffsetItems?.Count ?? 0;
            int blocked = 0;
            if (_floorOffsetItems != null)
            {
                foreach (var it in _floorOffsetItems)
                {
                    if (it.Blocked)
                        blocked++;
                }
            }

            string hint;
            if (total == 0)
                hint = "Выделите перекрытие или штриховку";
            else if (_floorOffsetFail > 0)
                hint = string.IsNullOrWhiteSpace(_floorOffsetReason)
                    ? $"Выделено {total}. Не изменён: {_floorOffsetFail}"
                    : $"Выделено {total}. {_floorOffsetReason}";
            else if (blocked > 0)
                hint = $"Выделено {total}. Пропущено {blocked}";
            else
                hint = $"Выделено {total}";

            if (includeMm)
            {
                SendMessage("FloorOffsetState", new
                {
                    selected = total,
                    blocked,
                    hint,
                    live = _floorOffsetLive,
                    mm = _floorOffsetLive ? _floorOffsetAppliedMm : _floorOffsetPreviewMm
                });
            }
            else
            {
                SendMessage("FloorOffsetState", new
                {
                    selected = total,
                    blocked,
                    hint,
                    live = _floorOffsetLive
                });
            }
        }

        /// <summary>
        /// The cells are the current shapes, preceded by ghost cells of the base shapes while a
        /// manual offset is pending; the bounding box covers both and is padded by the 12%, minimum
        /// 200 rule.
        /// </summary>
        private void SendPreviewForMiscOffset()
        {
            var items = _floorOffsetItems;
            if (items == null || items.Count == 0)
            {
                SendPreviewData(BuildMiscDrapePreviewPayload(Array.Empty<object>(), 0, 0, 1000, 1000, "Офсет", "offset", "offset"));
                return;
            }

            var base_ = new List<object>();
            var shown = new List<object>();
            // В ручном режиме до «Заменить контур» показываем штрихпунктиром исходник — иначе смещение на бумаге не видно.
            bool guide = !_floorOffsetLive && Math.Abs(_floorOffsetPreviewMm) >= 0.01;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (var it in items)
            {
                var pv = PolygonOperations.EnsureClosedCopy(it.Outline, 1e-6, 3);
                if (pv == null || pv.Count < 4)
                    continue;
                shown.Add(BuildSplitPreviewCell(pv, it.PreviewSegments));

                IncludePreviewBounds(pv, ref minX, ref minY, ref maxX, ref maxY);

                if (!guide)
                    continue;
                // An item without a stored base outline falls back to its current one.
                var bs = it.BaseOutline ?? pv;
                base_.Add(BuildSplitPreviewCell(bs, it.BaseSegments, ghost: true));
                IncludePreviewBounds(bs, ref minX, ref minY, ref maxX, ref maxY);
            }

            var cells = new List<object>(base_.Count + shown.Count);
            cells.AddRange(base_);
            cells.AddRange(shown);
            int n = shown.Count;
            if (cells.Count == 0 || minX > maxX)
            {
                SendPreviewData(BuildMiscDrapePreviewPayload(Array.Empty<object>(), 0, 0, 1000, 1000, "Офсет", "offset", "offset"));
                return;
            }

            double pad = Math.Max(200, Math.Max(maxX - minX, maxY - minY) * 0.12);
            SendPreviewData(BuildMiscDrapePreviewPayload(
                cells, minX - pad, minY - pad,
                maxX - minX + 2 * pad, maxY - minY + 2 * pad, $"Офсет · {n}", "offset", "offset"));
        }

        /// <summary>
        /// Widens the running bounding box by each point; a null outline leaves it unchanged.
        /// </summary>
        private static void IncludePreviewBounds(
            List<(double X, double Y)> outline,
            ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (outline == null)
                return;
            foreach (var v in outline)
            {
                if (v.X < minX) minX = v.X;
                if (v.Y < minY) minY = v.Y;
                if (v.X > maxX) maxX = v.X;
                if (v.Y > maxY) maxY = v.Y;
            }
        }

        // ——— Спилитер: разрезка перекрытия ———

        private FloorSplitService SplitService
        {
            // Created lazily on first use, in the same way as DrapeService.
            get
            {
                if (_floorSplitService == null)
                    _floorSplitService = new FloorSplitService(_rengaApp, _services.FloorFactory, _services.ContourProcessor, _services.Materials);
                return _floorSplitService;
            }
        }

        private static bool IsMiscSplit(ParamsDto p)
        {
            return string.Equals(p?.surfacesType, "misc", StringComparison.OrdinalIgnoreCase)
                && string.Equals(p?.miscSubType ?? "text", "split", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsMiscSplitUiMode()
        {
            return string.Equals(_uiSurfacesType, "misc", StringComparison.OrdinalIgnoreCase)
                && string.Equals(_uiMiscSubType ?? "text", "split", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears the split session; the delete-source setting is kept.
        /// </summary>
        private void ResetFloorSplitSession()
        {
            _floorSplitSource = null;
            _floorSplitPieces = null;
            _floorSplitCuts = null;
            _floorSplitWaitingLines = false;
            _floorSplitLineCount = 0;
            _floorSplitArcCount = 0;
            _floorSplitCutLines = 0;
            _floorSplitBusy = false;
            _floorSplitJustCreated = false;
            _floorSplitCreatedIds = null;
        }

        /// <summary>
        /// Takes the first selected floor or hatch as the source, captures it, clears earlier cuts
        /// and pieces and waits for cut lines. The Renga selection is then cleared, so the next
        /// selection holds only the cutting lines and arcs.
        /// </summary>
        private void HandleFloorSplitRemember(JToken data)
        {
            _floorSplitDeleteSource = data?["deleteSource"]?.Value<bool>() ?? _floorSplitDeleteSource;

            if (!RengaComLifecycleGuard.CanQueryRengaApplication(_rengaApp))
                return;

            var objects = _rengaApp?.Project?.Model?.GetObjects();
            if (objects == null)
                return;

            var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
            IModelObject src = null;
            // The loop stops at the first floor or hatch; other selected objects are ignored.
            for (int i = 0; i < selIds.Count && src == null; i++)
            {
                int id = selIds[i];
                if (id <= 0)
                    continue;
                IModelObject o;
                try { o = objects.GetById(id); }
                catch { continue; }
                if (o != null && (o.ObjectType == EntityTypes.Floor || o.ObjectType == EntityTypes.Hatch))
                    src = o;
            }
            if (src == null)
            {
                SendMessageToast("Прочее", "warning", new List<string> { "Выделите перекрытие или штриховку" });
                SendFloorSplitState();
                return;
            }

            var floor = SplitService.CaptureSource(src);
            if (floor == null)
            {
                SendMessageToast("Прочее", "warning", new List<string> { "Не удалось прочитать контур" });
                SendFloorSplitState();
                return;
            }

            _floorSplitSource = floor;
            _floorSplitPieces = null;
            _floorSplitCuts = null;
            _floorSplitLineCount = 0;
            _floorSplitArcCount = 0;
            _floorSplitCutLines = 0;
            _floorSplitWaitingLines = true;
            _logger.Debug("FloorSplit remember: id={0} level={1} segs={2} thickness={3:0.#} vo={4:0.#} mat={5}",
                floor.Id, floor.LevelId, floor.Segments?.Count ?? 0, floor.ThicknessMm, floor.VerticalOffsetMm, floor.MaterialId);

            try { _rengaApp?.Selection?.SetSelectedObjects(Array.Empty<int>()); } catch { }
            SendMessageToast("Прочее", "gray-100", new List<string> { "Перекрытие запомнено. Выделите линии или дуги разреза." });
            SendFloorSplitState();
            SendPreviewForMiscSplit();
        }

        private void HandleFloorSplitCancel()
        {
            ResetFloorSplitSession();
            SendFloorSplitState();
            SendPreviewForMiscSplit();
        }

        private void HandleFloorSplitSetDeleteSource(JToken data)
        {
            if (data?["deleteSource"] != null)
                _floorSplitDeleteSource = data["deleteSource"].Value<bool>();
            SendFloorSplitState();
        }

        /// <summary>
        /// Works only while cut lines are awaited, a source exists and no create is running. An
        /// empty selection clears cuts and pieces, sending updates only if there was something to
        /// clear. After a split, the selection of the new pieces clears the just-created flag, and
        /// other selections are ignored while it is set. Otherwise the selection is read as cut
        /// lines and the source is split, and the cut count is kept only when pieces resulted.
        /// </summary>
        private void SyncFloorSplitLinesFromSelection()
        {
            if (!_floorSplitWaitingLines || _floorSplitSource == null || _floorSplitBusy)
                return;
            if (!RengaComLifecycleGuard.CanQueryRengaApplication(_rengaApp))
                return;

            var selIds = SelectionHelper.GetSelectedObjectIds(_rengaApp);
            if (selIds == null || selIds.Count == 0)
            {
                if (_floorSplitPieces == null && _floorSplitCuts == null)
                    return;
                _floorSplitPieces = null;
                _floorSplitCuts = null;
                _floorSplitLineCount = 0;
                _floorSplitArcCount = 0;
                _floorSplitCutLines = 0;
                SendFloorSplitState();
                SendPreviewForMiscSplit();
                return;
            }
            if (SameIdSet(selIds, _floorSplitCreatedIds) && _floorSplitJustCreated)
            {
                _floorSplitJustCreated = false;
                return;
            }
            if (_floorSplitJustCreated)
            {
                if (selIds == null || selIds.Count == 0)
                    _floorSplitJustCreated = false;
                return;
            }

            int lines, arcs;
            var cuts = SplitService.ReadCutLines(selIds, out lines, out arcs);
            _floorSplitCuts = cuts;
            _floorSplitLineCount = lines;
            _floorSplitArcCount = arcs;

            _floorSplitPieces = null;
            int cutCount = 0;
            if (cuts.Count > 0)
                _floorSplitPieces = SplitService.SplitPieces(_floorSplitSource, cuts, out cutCount);
            _floorSplitCutLines = _floorSplitPieces != null ? cutCount : 0;

            _logger.Debug("FloorSplit selection: lines={0} arcs={1} cut={2} pieces={3}",
                lines, arcs, _floorSplitCutLines, _floorSplitPieces?.Count ?? 0);
            SendFloorSplitState();
            SendPreviewForMiscSplit();
        }

        /// <summary>
        /// At least two pieces are needed before cutting is offered; when cuts are selected but
        /// nothing splits, the hint says the selection does not cut the contour.
        /// </summary>
        private void SendFloorSplitState()
        {
            int pieceCount = _floorSplitPieces?.Count ?? 0;
            int cutTotal = _floorSplitLineCount + _floorSplitArcCount;
            bool haveSource = _floorSplitSource != null;
            string hint;
            if (!haveSource)
                hint = "Выделите перекрытие или штриховку";
            else if (pieceCount > 1)
                hint = $"Кусов: {pieceCount}. Нажмите «Разрезать»";
            else if (cutTotal > 0)
                hint = "Выбранное не режет контур";
            else
                hint = "Выделите линии или дуги разреза";

            SendMessage("FloorSplitState", new
            {
                waitingLines = _floorSplitWaitingLines,
                haveSource,
                pieces = pieceCount,
                lineCount = _floorSplitLineCount,
                arcCount = _floorSplitArcCount,
                cutLineCount = _floorSplitCutLines,
                deleteSource = _floorSplitDeleteSource,
                hint,
                opWarning = FloorSplitService.OpeningsWarning(_floorSplitSource?.OpeningCount ?? 0)
            });
        }

        /// <summary>
        /// Prefers the pieces, then the remembered source outline when it has more than three
        /// points, and failing both an empty frame.
        /// </summary>
        private void SendPreviewForMiscSplit()
        {
            var pieces = _floorSplitPieces;
            if (pieces != null && pieces.Count > 0)
            {
                var payloadCells = new List<object>(pieces.Count);
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (var p in pieces)
                {
                    if (p?.Outline == null || p.Outline.Count < 3)
                        continue;
                    payloadCells.Add(BuildSplitPreviewCell(p.Outline, p.Segments));
                    foreach (var v in p.Outline)
                    {
                        if (v.X < minX) minX = v.X;
                        if (v.Y < minY) minY = v.Y;
                        if (v.X > maxX) maxX = v.X;
                        if (v.Y > maxY) maxY = v.Y;
                    }
                }
                if (payloadCells.Count > 0 && minX <= maxX)
                {
                    SendSplitPreview(payloadCells, minX, minY, maxX, maxY, $"Разрез · {payloadCells.Count}");
                    return;
                }
            }

            var src = _floorSplitSource;
            if (src?.Outline != null && src.Outline.Count > 3)
            {
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (var v in src.Outline)
                {
                    if (v.X < minX) minX = v.X;
                    if (v.Y < minY) minY = v.Y;
                    if (v.X > maxX) maxX = v.X;
                    if (v.Y > maxY) maxY = v.Y;
                }
                SendSplitPreview(new[] { BuildSplitPreviewCell(src.Outline, src.Segments) },
                    minX, minY, maxX, maxY, "Перекрытие");
                return;
            }

            SendPreviewData(BuildMiscDrapePreviewPayload(Array.Empty<object>(), 0, 0, 1000, 1000, "Спилитер", "split", "split"));
        }

        /// <summary>
        /// An empty or inverted box sends an empty 1000 frame; otherwise the box is padded by 12%
        /// with a minimum of 200.
        /// </summary>
        private void SendSplitPreview(
            IReadOnlyList<object> cells,
            double minX, double minY, double maxX, double maxY, string title)
        {
            if (cells == null || cells.Count == 0 || minX > maxX || minY > maxY)
            {
                SendPreviewData(BuildMiscDrapePreviewPayload(Array.Empty<object>(), 0, 0, 1000, 1000, title, "split", "split"));
                return;
            }
            double pad = Math.Max(200, Math.Max(maxX - minX, maxY - minY) * 0.12);
            SendPreviewData(BuildMiscDrapePreviewPayload(
                cells, minX - pad, minY - pad,
                maxX - minX + 2 * pad, maxY - minY + 2 * pad, title, "split", "split"));
        }

        /// <summary>
        /// Uses the segments from PrepareClosedForRenga when that yields any, otherwise the raw
        /// segments; ghost marks the base outlines drawn behind offset previews.
        /// </summary>
        private static object BuildSplitPreviewCell(
            List<(double X, double Y)> outline,
            List<BaselineSegment> segments,
            bool ghost = false)
        {
            var withArcs = PolygonContourProcessor.PrepareClosedForRenga(segments, null, null, true);
            var pieceSegs = withArcs != null && withArcs.Count > 0 ? withArcs : segments;
            return new
            {
                outline = (outline ?? new List<(double X, double Y)>())
                    .Select(pt => new { x = pt.X, y = pt.Y }).ToList(),
                segments = pieceSegs != null && pieceSegs.Count > 0
                    ? GlyphOutlineBuilder.MapPreviewSegments(pieceSegs)
                    : (List<object>)null,
                holes = Array.Empty<object>(),
                supportObjectId = 0,
                ghost
            };
        }

        /// <summary>
        /// Needs an idle session, a source and at least two pieces. Batch counts are recorded
        /// before creation, and new floors and openings are registered afterwards whether or not
        /// anything was created. SendMessageJobDone is called once on each exit, in the same way as
        /// in RunFloorDrapeCreate.
        /// </summary>
        private void RunFloorSplitCreate()
        {
            var src = _floorSplitSource;
            var pieces = _floorSplitPieces;
            if (_floorSplitBusy || src == null || pieces == null || pieces.Count < 2)
            {
                SendMessageToast("Прочее", "warning", new List<string> { "Сначала выделите линии разреза" });
                try { SendMessageJobDone(); } catch { }
                return;
            }

            _floorSplitBusy = true;
            try { SendMessage("AutoPreviewStarted", new { generation = 0 }); } catch { }
            bool holdBusyForLater = true;
            try
            {
                int beforeFloors = _services.FloorFactory.BatchCreatedFloorIds?.Count ?? 0;
                int beforeOpenings = _services.FloorFactory.BatchCreatedOpeningIds?.Count ?? 0;
                var result = SplitService.CreatePieces(src, pieces, _floorSplitDeleteSource);
                RegisterCreatedFloorObjectsForCaches("MiscSplit", beforeFloors, beforeOpenings);
                if (result.CreatedCount <= 0)
                {
                    SendMessageToast("Прочее", "warning", new List<string>
                    {
                        string.IsNullOrWhiteSpace(result.Error) ? "Не удалось разрезать перекрытие" : result.Error
                    });
                    return;
                }

                try { SendMessageJobDone(); } catch { }
                holdBusyForLater = false;

                ResetFloorSplitSession();
                // Stored after the reset, so the selection of the new pieces is recognised and
                // ignored by the line sync.
                _floorSplitCreatedIds = result.CreatedIds.Count > 0 ? new HashSet<int>(result.CreatedIds) : null;
                _floorSplitJustCreated = true;
                if (result.CreatedIds.Count > 0)
                {
                    try { _rengaApp?.Selection?.SetSelectedObjects(result.CreatedIds.ToArray()); } catch { }
                }
                SendMessageToast("Прочее", "gray-100", new List<string> { $"Разрезано: {result.CreatedCount}" });
                SendFloorSplitState();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "RunFloorSplitCreate failed");
                SendMessageToast("Прочее", "warning", new List<string> { ex.Message ?? "Ошибка разрезания" });
            }
            finally
            {
                _floorSplitBusy = false;
                if (holdBusyForLater)
                {
                    try { SendMessageJobDone(); } catch { }
                }
            }
        }

        /// <summary>
        /// Filled from the request data with Newtonsoft's ToObject; absent keys leave nulls and
        /// zeros, which the callers replace with defaults: the text sub-type, Arial, letter height
        /// 1000 and thickness 150.
        /// </summary>
        private class ParamsDto
        {
            public string surfacesType;
            public string miscSubType;
            public string engineeringSubType;
            public string miscText;
            public string miscFont;
            public double miscLetterHeightMm;
            public double miscThicknessMm;
            public int miscLevelId;
        }

        /// <summary>
        /// The base fields hold the shape that offsets are measured from; Outline and
        /// PreviewSegments hold the shape currently shown or written. Blocked items stay in the
        /// list for the counts but are never offset.
        /// </summary>
        private sealed class FloorOffsetItem
        {
            public int Id;
            public bool Blocked;
            public List<BaselineSegment> BaseSegments;
            public List<(double X, double Y)> BaseOutline;
            public List<BaselineSegment> PreviewSegments;
            public List<(double X, double Y)> Outline;
        }
    }
}
