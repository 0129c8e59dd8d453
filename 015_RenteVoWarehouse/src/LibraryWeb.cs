/*
 * Hosts one library's catalog page in a WinForms window with a WebView2 control, keeping at most
 * one live window per library id in a static registry. Pages send JSON messages (Name, Data,
 * RequestId) that OnPluginWebMessageReceived routes to Handling or to local handlers; replies go
 * back through SendMessage under a "...Result" name with the same request id. Each library gets
 * its own WebView2 user-data folder, and a marker file holding "version|build" decides when that
 * folder is closed, wiped and rewritten. Host session tokens are pushed into the page after each
 * successful navigation through a coalescing single-flight loop, while logins made in the page
 * flow back into ZigguratDesktopSession. Closing the window writes its bounds and zoom into the
 * shared config JSON.
 */
using Velveren.Common;
using Velveren.Geometry;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenteVo.Warehouse;

public class LibraryWeb : WebForm
{
    /// <summary>
    /// Passed in by the caller and shared across windows. It serves every page request, builds the
    /// form config and owns the config JSON that SaveLibsProperty rewrites.
    /// </summary>
    private Handling _handling;
    /// <summary>
    /// Per-library settings. Supplies the title and titlebar brand, and is updated in place with
    /// bounds and zoom when the window closes.
    /// </summary>
    private LibraryConfig _libraryConfig;
    /// <summary>
    /// Adds the warehouse-layout class to both html and body. If body does not exist yet when the
    /// script runs, a MutationObserver on the root element's children waits for it, applies the
    /// class once and disconnects.
    /// </summary>
    private const string LibraryWarehouseLayoutArmScript = """
        (function(){var arm=function(){try{var d=document.documentElement;if(d)d.classList.add('warehouse-layout');var b=document.body;if(b)b.classList.add('warehouse-layout');}catch(e){}};arm();if(!document.body){var o=new MutationObserver(function(){if(document.body){o.disconnect();arm();}});o.observe(document.documentElement,{childList:true});}})();
        """;

    /// <summary>
    /// A window flag makes a second run in the same document a no-op. After the load event (or at
    /// once if already complete) it waits two animation frames, so at least one frame has been
    /// rendered, then posts WebViewFirstFrameReady with null Data as a JSON string.
    /// </summary>
    private const string LibraryFirstFrameReadyScript = """
        (function(){if(window.__ziqLibFirstFrameArmed)return;window.__ziqLibFirstFrameArmed=1;var signal=function(){try{if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage(JSON.stringify({Name:'WebViewFirstFrameReady',Data:null}));}catch(e){}};var raf2=function(){requestAnimationFrame(function(){requestAnimationFrame(signal);})};if(document.readyState==='complete')raf2();else window.addEventListener('load',raf2,{once:true});})();
        """;
    /// <summary>
    /// Set to 1 while RunHostZigguratLoginAsync runs and back to 0 in its finally block.
    /// Interlocked access keeps a second external auth URL from starting a parallel browser login.
    /// </summary>
    private int _hostZigguratLoginRunning;
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Always "LibraryWeb_" plus the library id, the same key used in _instances.
    /// </summary>
    public string InstanceKey { get; private set; }
    public string LibraryId { get; private set; }

    /// <summary>
    /// Derived from LibraryId through the same sanitizer that the wipe and marker code use, so all
    /// three resolve to one folder.
    /// </summary>
    protected override string WebViewUserDataSubfolder => ResolveWebViewUserDataSubfolder(LibraryId);

    /// <summary>Одна библиотека = один WebView2 user-data профиль (нельзя два процесса на одной папке).</summary>
    public static string ResolveWebViewUserDataSubfolder(string libraryId)
    {
        // Every blank or null id shares this one fallback folder.
        if (string.IsNullOrWhiteSpace(libraryId))
        {
            return "lib-default";
        }

        // ".." is collapsed before the per-character pass. Example: " a/../b " trims to "a/../b",
        // becomes "a/_/b", and then each '/' (invalid in file names on Windows) is replaced,
        // giving "a___b".
        var safe = libraryId.Trim().Replace("..", "_");
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(ch, '_');
        }

        // The result is capped at 80 characters, so ids that agree in their first 80 sanitized
        // characters resolve to the same folder.
        return safe.Length > 80 ? safe[..80] : safe;
    }
    /// <summary>
    /// Keyed by InstanceKey and touched only under _lock. Entries leave through the FormClosed
    /// handler, CloseInstance, or when GetInstance finds a disposed form.
    /// </summary>
    private static readonly Dictionary<string, LibraryWeb> _instances = new Dictionary<string, LibraryWeb>();
    private static readonly object _lock = new object();

    /// <summary>
    /// A live window for the id is restored from minimized, activated and returned as is;
    /// libraryConfig and timeout are then ignored. Otherwise a new form is built and registered.
    /// The method never calls Show on a new form, so the caller decides when it appears.
    /// </summary>
    public static LibraryWeb GetInstance(string libraryId, Handling handling, LibraryConfig libraryConfig, int timeout)
    {
        lock (_lock)
        {
            var instanceKey = "LibraryWeb_" + libraryId;

            if (_instances.TryGetValue(instanceKey, out var existingInstance))
            {
                // A disposed form still in the map is dropped and a fresh one is created below.
                if (existingInstance.IsDisposed)
                {
                    _instances.Remove(instanceKey);
                }
                else
                {
                    if (existingInstance.WindowState == FormWindowState.Minimized)
                    {
                        existingInstance.WindowState = FormWindowState.Normal;
                    }
                    existingInstance.Activate();
                    return existingInstance;
                }
            }

            // Construction runs inside the lock, so two callers asking for the same id cannot both
            // create a window.
            var instance = new LibraryWeb(instanceKey, libraryId, handling, libraryConfig, timeout);
            _instances[instanceKey] = instance;

            // Removes the entry once the form is actually closed, so later lookups do not return
            // it.
            instance.FormClosed += (s, e) =>
            {
                lock (_lock)
                {
                    _instances.Remove(instanceKey);
                }
            };

            return instance;
        }
    }

    /// <summary>
    /// Checks only; unlike GetInstance it leaves disposed entries in the map.
    /// </summary>
    public static bool InstanceExists(string libraryId)
    {
        lock (_lock)
        {
            var instanceKey = "LibraryWeb_" + libraryId;
            return _instances.ContainsKey(instanceKey) && !_instances[instanceKey].IsDisposed;
        }
    }

    /// <summary>Закрыть WinForms-хост и снять процесс WebView2 до <c>Directory.Delete</c> профиля на диске.</summary>
    public static void CloseInstance(string libraryId, bool destroyForProfileWipe = false)
    {
        // Declared outside the lock so that Close runs after _lock is released. The FormClosed
        // handler takes _lock on the UI thread, so invoking Close while still holding it from
        // another thread would block both threads.
        LibraryWeb instance;

        lock (_lock)
        {
            var instanceKey = "LibraryWeb_" + libraryId;
            if (!_instances.TryGetValue(instanceKey, out instance))
            {
                return;
            }

            // The entry is removed before closing starts, so a GetInstance call arriving meanwhile
            // builds a new window instead of returning the closing one.
            _instances.Remove(instanceKey);
        }

        // Unregistered or already disposed forms need no closing.
        if (instance == null || instance.IsDisposed)
        {
            return;
        }

        // DestroyOnClose is set before Close, so the flag is in place when the closing events run.
        // Errors are logged at debug level and swallowed, so profile-wipe callers carry on with
        // the deletion.
        void DoClose()
        {
            try
            {
                if (destroyForProfileWipe)
                {
                    instance.DestroyOnClose = true;
                }

                if (!instance.IsDisposed)
                {
                    instance.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "CloseInstance failed for {LibraryId} destroy={Destroy}", libraryId, destroyForProfileWipe);
            }
        }

        // Invoke is synchronous, so when called from a worker thread CloseInstance returns only
        // after Close has run on the UI thread. A form without a handle is closed on the calling
        // thread.
        if (instance.IsHandleCreated && instance.InvokeRequired)
        {
            instance.Invoke(DoClose);

            return;
        }

        DoClose();
    }

    /// <summary>
    /// После смены версии Renga WebView2-профиль библиотеки сбрасывается.
    /// </summary>
    public static void EnsureProfileMatchesRengaVersion(string libraryId, Handling handling)
    {
        if (string.IsNullOrWhiteSpace(libraryId) || handling == null)
        {
            return;
        }

        // Example: version "8.1" with build 1234 gives "8.1|1234"; a null version gives "|1234".
        var marker = BuildRengaProfileMarker(handling.VersionRenga, handling.BuildNumber);
        var storedMarker = ReadRengaProfileMarker(libraryId);
        // A missing or unreadable marker reads as "", which never equals a built marker because
        // that always contains '|'. The first call for a library therefore always resets its
        // profile.
        if (string.Equals(storedMarker, marker, StringComparison.Ordinal))
        {
            return;
        }

        _logger.Info(
            "Library WebView profile reset for {LibraryId}: marker {Previous} -> {Current}",
            libraryId,
            string.IsNullOrEmpty(storedMarker) ? "<none>" : storedMarker,
            marker);
        // Order matters: the window is closed first so its WebView2 stops using the folder, the
        // folder is wiped, and only then the new marker is written.
        CloseInstance(libraryId, destroyForProfileWipe: true);
        WipeLibraryWebViewProfile(libraryId);
        WriteRengaProfileMarker(libraryId, marker);
    }

    /// <summary>
    /// Полный сброс WebView2 кэша каталога: закрыть окно, удалить профиль, открыть страницу заново.
    /// </summary>
    public static async Task RefreshCatalogWithProfileWipeAsync(string libraryId, Handling handling, string page, int delayMs = 250)
    {
        if (string.IsNullOrWhiteSpace(libraryId) || handling == null)
        {
            return;
        }

        // Captured before the ConfigureAwait(false) delay, because the code after it may resume on
        // a pool thread; the reopen is posted back to this context.
        var sync = SynchronizationContext.Current;

        // The window closes first and the optional pause gives it time before the profile folder
        // is deleted. A delayMs of zero or less skips the pause.
        CloseInstance(libraryId, destroyForProfileWipe: true);
        if (delayMs > 0)
        {
            await Task.Delay(delayMs).ConfigureAwait(false);
        }

        WipeLibraryWebViewProfile(libraryId);
        // Writing the current marker here keeps EnsureProfileMatchesRengaVersion from wiping the
        // freshly reset profile a second time.
        WriteRengaProfileMarker(libraryId, BuildRengaProfileMarker(handling.VersionRenga, handling.BuildNumber));

        // Reopens through Handling with the given page, or "" when page is null. Failures are
        // logged and not rethrown, because this may run as a posted callback.
        void ReopenCatalog()
        {
            try
            {
                handling.ShowLibrary(libraryId, page ?? "");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "RefreshCatalog reopen failed for {LibraryId}", libraryId);
            }
        }

        // Without a captured context, the reopen runs on whatever thread the continuation resumed
        // on.
        if (sync != null)
        {
            sync.Post(_ => ReopenCatalog(), null);
        }
        else
        {
            ReopenCatalog();
        }
    }

    /// <summary>
    /// Drops any cached environment for the subfolder before attempting to delete its directory, so
    /// later windows do not reuse an environment bound to the deleted folder.
    /// </summary>
    public static void WipeLibraryWebViewProfile(string libraryId)
    {
        var subfolder = ResolveWebViewUserDataSubfolder(libraryId);
        WebView2PluginEnvironment.InvalidateCache(subfolder);
        ZigguratWebViewProfileCleaner.TryWipeUserDataProfileDirectory(subfolder);
    }

    private static string BuildRengaProfileMarker(string versionRenga, int buildNumber)
    {
        return $"{versionRenga ?? ""}|{buildNumber}";
    }

    private static string GetRengaProfileMarkerPath(string libraryId)
    {
        // The directory is created on every call. The file name comes from the sanitized
        // subfolder, so ids that share a profile folder also share one marker.
        var dir = Path.Combine(PluginPaths.GetWritableDataDirectory(), "library-profile-markers");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, ResolveWebViewUserDataSubfolder(libraryId) + ".marker");
    }

    private static string ReadRengaProfileMarker(string libraryId)
    {
        try
        {
            var path = GetRengaProfileMarkerPath(libraryId);
            // Trimmed so that trailing newlines do not break the ordinal comparison; an absent
            // file reads as "".
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch (Exception ex)
        {
            // A read failure is treated like a missing marker and so triggers a profile reset.
            _logger.Debug(ex, "ReadRengaProfileMarker failed for {LibraryId}", libraryId);
            return "";
        }
    }

    private static void WriteRengaProfileMarker(string libraryId, string marker)
    {
        try
        {
            // A null marker is written as an empty file. Failures are only logged, so a later
            // check sees the old or missing marker and resets again.
            File.WriteAllText(GetRengaProfileMarkerPath(libraryId), marker ?? "");
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "WriteRengaProfileMarker failed for {LibraryId}", libraryId);
        }
    }

    protected override bool DeferWebView2VisibleUntilFirstNavigation => true;

    protected override bool DeferWebViewRevealUntilFirstFrameMessage => true;

    protected override bool HideWindowOnCloseKeepWebView => true;

    protected override bool PinZiqquratWindowChrome => true;
    /// <summary>WinForms hosted libraries must use a child controller; environment-only navigation crashes WebView2 (0xc000027b).</summary>
    protected override bool UseCoreWebView2Controller => true;

    protected override bool IgnoreWebViewWindowColorOverrides => true;

    /// <summary>
    /// MenuId 1 picks the alternate brand string; any other value, or a null config, picks the
    /// default one.
    /// </summary>
    protected override string FramelessTitlebarBrand => _libraryConfig?.MenuId == 1 ? "obnobex" : "ziqqurat";
    /// <summary>
    /// Uses the configured title when it is not blank, otherwise the fixed fallback.
    /// </summary>
    protected override string ZiqquratTitleBarFallbackTitle =>
        !string.IsNullOrWhiteSpace(_libraryConfig?.Title) ? _libraryConfig.Title : "Зиккурат";

    /// <summary>
    /// The fields are set before InitializeComponent, and the window config is built and applied
    /// before WebView2 starts, so the form has its size and position before the control exists.
    /// Initialization is started but not awaited.
    /// </summary>
    protected LibraryWeb(string instanceKey, string libraryId, Handling handling, LibraryConfig libraryConfig, int timeout)
        : base(10000)
    {
        InstanceKey = instanceKey;
        LibraryId = libraryId;
        _handling = handling;
        _libraryConfig = libraryConfig;
        _timeout = timeout;

        InitializeComponent();

        _formConfig = handling.BuildLibraryWebFormConfig(libraryConfig);
        ApplyWindowConfig(_formConfig);
        PrepareClientSurfaceBeforeShow();

        // Only faults are observed; the continuation logs them on the default scheduler, and
        // success or cancellation passes silently.
        InitializeWebView2().ContinueWith(
            t => _logger.Error(t.Exception, "InitializeWebView2: не удалось инициализировать WebView2"),
            System.Threading.CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Unknown names are ignored. An exception escaping any case, including a bad Data payload,
    /// reaches the outer catch and is only logged, so no reply is sent for that request.
    /// </summary>
    protected override void OnPluginWebMessageReceived(string webMessageAsJson)
    {
        try
        {
            var webViewMessage = JsonConvert.DeserializeObject<WebViewMessage>(webMessageAsJson);
            var message = webViewMessage.Name;
            var data = webViewMessage.Data;
            // A missing RequestId becomes 0 and is echoed back as 0.
            var requestId = webViewMessage.RequestId ?? 0;

            switch (message)
            {
                // Fire-and-forget commands; nothing is sent back to the page.
                case "AddDevice":
                    {
                        _handling.AddDevice(LibraryId);
                        break;
                    }
                case "AddDeviceSingle":
                    {
                        _handling.AddDeviceSingle(LibraryId);
                        break;
                    }
                // Each request/response pair forwards Data to Handling and echoes the requestId,
                // so the page can match the reply to its call.
                case "ProbeRequiredProperties":
                    SendMessage("ProbeRequiredPropertiesResult", _handling.ProbeRequiredProperties(data), requestId);
                    break;
                case "CreateRequiredProperties":
                    SendMessage("CreateRequiredPropertiesResult", _handling.CreateRequiredProperties(data), requestId);
                    break;
                case "FillRequiredProperties":
                    SendMessage("FillRequiredPropertiesResult", _handling.FillRequiredProperties(data), requestId);
                    break;
                case "PropertyTemplatesCaptureList":
                    SendMessage("PropertyTemplatesCaptureListResult", _handling.PropertyTemplatesCaptureList(), requestId);
                    break;
                case "PropertyTemplatesCapture":
                    SendMessage("PropertyTemplatesCaptureResult", _handling.PropertyTemplatesCapture(data), requestId);
                    break;
                case "PropertyTemplatesEvaluate":
                    SendMessage("PropertyTemplatesEvaluateResult", _handling.PropertyTemplatesEvaluate(data), requestId);
                    break;
                case "PropertyTemplatesApply":
                    SendMessage("PropertyTemplatesApplyResult", _handling.PropertyTemplatesApply(data), requestId);
                    break;
                // Version details from Handling plus this window's library id and backend mode,
                // sent in one reply.
                case "Version":
                    {
                        var version = new
                        {
                            VersionRenga = _handling.VersionRenga,
                            BuildNumber = _handling.BuildNumber,
                            VersionClipboard = _handling.VersionClipboard,
                            LibraryId = LibraryId,
                            BackendMode = _handling.GetBackendMode(LibraryId)
                        };

                        SendMessage("VersionResult", version, requestId);
                        break;
                    }
                // The chain is base64, then decompression, then Handling.SetClipboard2. Null Data,
                // a null dto or a Bin of four characters or fewer is skipped with no reply. Errors
                // are logged here, so they never reach the outer catch, and job-done is sent only
                // after a successful paste.
                case "DevicePaste":
                    {
                        try
                        {
                            if (data != null)
                            {
                                var clipboardDto = JsonConvert.DeserializeObject<Dto.DeviceClipboardDto>(data.ToString());

                                if (clipboardDto != null && clipboardDto.Bin != null && clipboardDto.Bin.Length > 4)
                                {
                                    byte[] bin;
                                    bin = Convert.FromBase64String(clipboardDto.Bin);
                                    bin = Compression.Decompress(bin);
                                    _handling.SetClipboard2(bin, clipboardDto.Format, clipboardDto.DeviceId, _libraryConfig);
                                    SendMessageJobDone();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Ошибка обработки события DevicePaste");
                        }
                        break;
                    }
                // Selects the single device id sent by the page; no reply is sent.
                case "DeviceSelect":
                    {
                        var clipboardDto = JsonConvert.DeserializeObject<Dto.DeviceIdDto>(data.ToString());
                        _handling._import.SelectObject(new List<int> { clipboardDto.DeviceId }, true);
                        break;
                    }
                // Handling.GetPhoto yields a file path whose bytes are read and the file then
                // deleted, with deletion errors swallowed. The reply carries no requestId, and
                // Newtonsoft serializes the byte array as a base64 string.
                case "GetNewPicture":
                    {
                        var imageDto = JsonConvert.DeserializeObject<Dto.DeviceImageDto>(data.ToString());
                        var pathToBigImage = _handling.GetPhoto();
                        byte[] bytes = File.ReadAllBytes(pathToBigImage);
                        try
                        {
                            if (File.Exists(pathToBigImage))
                            {
                                File.Delete(pathToBigImage);
                            }
                        }
                        catch
                        {
                        }
                        SendMessage("GetNewPictureResult", new { bin = bytes, DeviceImageId = imageDto.DeviceImageId });
                        SendMessageJobDone();
                        break;
                    }
                // A null dto or DeviceId 0 ends the case without any reply. An empty buffer gets
                // an error reply without job-done; only a successful read also sends job-done.
                case "GetDeviceData":
                    {
                        var deviceDataDto = JsonConvert.DeserializeObject<Dto.DeviceIdDto>(data.ToString());
                        if (deviceDataDto == null || deviceDataDto.DeviceId == 0)
                        {
                            break;
                        }

                        try
                        {
                            var (bin, format) = _handling.GetDeviceClipboard(deviceDataDto.DeviceId);
                            if (bin == null || bin.Length == 0)
                            {
                                SendMessage("GetDeviceDataResult", new
                                {
                                    status = "error",
                                    message = "Буфер объекта пуст",
                                    deviceId = deviceDataDto.DeviceId,
                                    format = "",
                                    bin = ""
                                }, requestId);
                                break;
                            }

                            // The binary is sent as base64 together with the format reported by
                            // Handling.
                            var base64Bin = Convert.ToBase64String(bin);
                            SendMessage("GetDeviceDataResult", new
                            {
                                status = "success",
                                message = "Буфер получен",
                                deviceId = deviceDataDto.DeviceId,
                                format = format,
                                bin = base64Bin
                            }, requestId);
                            SendMessageJobDone();
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "GetDeviceDataResult: ошибка получения буфера объекта (deviceId={DeviceId}, requestId={RequestId})", deviceDataDto.DeviceId, requestId);
                            SendMessage("GetDeviceDataResult", new
                            {
                                status = "error",
                                message = "Ошибка получения буфера объекта",
                                deviceId = deviceDataDto.DeviceId,
                                format = "",
                                bin = ""
                            }, requestId);
                        }
                        break;
                    }
                // Handling's result is sent unchanged. A failure is logged and replaced by an
                // error object, so the page still gets a reply for its requestId.
                case "ProbeRengaClipboardForRegister":
                    {
                        try
                        {
                            var probe = _handling.ProbeRengaClipboardForRegistration();
                            SendMessage("ProbeRengaClipboardForRegisterResult", probe, requestId);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "ProbeRengaClipboardForRegister failed");
                            SendMessage("ProbeRengaClipboardForRegisterResult", new
                            {
                                status = "error",
                                message = "Ошибка чтения буфера обмена"
                            }, requestId);
                        }
                        break;
                    }
                // Writes one property: the key is PropertyGuid and the value is RengaGuid, both
                // parsed with new Guid(string). A malformed string throws, reaches the outer
                // catch, and leaves the request without a reply.
                case "SetRengaGUID":
                    {
                        var dtoRengaGuid = JsonConvert.DeserializeObject<Dto.DeviceIdGuidDto>(data.ToString());

                        var d = new Dictionary<Guid, object>
                            {
                                { new Guid(dtoRengaGuid.PropertyGuid), new Guid(dtoRengaGuid.RengaGuid) }
                            };

                        var dicErrors = _handling._import.SetMeshPropertyValues(dtoRengaGuid.DeviceId, d, true);

                        // Success means the returned error dictionary is empty; the device id is
                        // echoed under idOk or idError.
                        if (dicErrors.Count == 0)
                        {
                            SendMessage("SetRengaGUIDResult", new
                            {
                                status = "success",
                                message = "UID записан в обьект",
                                data = new
                                {
                                    idOk = dtoRengaGuid.DeviceId
                                },
                            }, requestId);
                        }
                        else
                        {
                            SendMessage("SetRengaGUIDResult", new
                            {
                                status = "error",
                                message = "Ошибка записи UID в обьект",
                                data = new
                                {
                                    idError = dtoRengaGuid.DeviceId
                                }
                            }, requestId);
                        }

                        break;
                    }

                // Started without awaiting; the handler sends its own reply and job-done.
                case "RstStyleApply":
                    {
                        _ = HandleRstStyleApplyAsync(data?.ToString(), requestId);
                        break;
                    }

                case "RstStyleCaptureFromSelection":
                    {
                        HandleRstStyleCaptureFromSelection(data?.ToString(), requestId);
                        break;
                    }

                // Data goes to Handling as the raw deserialized object, not as a string.
                case "ResolveImageRefs":
                    {
                        _ = HandleResolveImageRefsAsync(data, requestId);
                        break;
                    }

                // The config is reloaded only when the reset succeeded. The toast reports either
                // outcome and is not tied to a request id.
                case "ResetToolConfig":
                    {
                        try
                        {
                            var reset = ToolPackageConventions.ResetUserConfigFromSeed("Warehouse");
                            if (reset)
                            {
                                _handling.ReloadUserConfig();
                            }

                            SendMessageToast(
                                "Склад",
                                reset ? "success" : "warning",
                                new List<string> { reset ? "Настройки сброшены" : "Не удалось сбросить настройки" },
                                true,
                                requestId: null);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn(ex, "ResetToolConfig");
                        }
                        break;
                    }
                // Both session cases are fire-and-forget with no reply; errors are logged inside
                // the handlers.
                case "ZigguratCatalogSessionSync":
                    _ = HandleCatalogSessionSyncAsync(data);
                    break;
                case "ZigguratCatalogLogout":
                    _ = HandleCatalogLogoutAsync();
                    break;
                // Both names lead to the full close-wipe-reopen cycle; the injected titlebar
                // button posts RefreshCatalog.
                case "ReloadCatalog":
                case "RefreshCatalog":
                    RequestRefreshCatalog();
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка обработки сообщений от webview");
        }
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context, so SendMessage runs where the message
    /// arrived. A failure replies with an error status, the exception text and an empty items
    /// array.
    /// </summary>
    private async Task HandleResolveImageRefsAsync(object data, int requestId)
    {
        try
        {
            var resolved = await _handling.ResolveImageRefsAsync(data).ConfigureAwait(true);
            SendMessage("ResolveImageRefsResult", resolved, requestId);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "ResolveImageRefs failed");
            SendMessage("ResolveImageRefsResult", new
            {
                status = "error",
                message = ex.Message,
                items = Array.Empty<object>()
            }, requestId);
        }
    }

    /// <summary>
    /// Flow: log the request head, parse it, require positive ids, decode the optional base64 file,
    /// apply through RstStyleService, then reply. Early returns for bad JSON, bad ids or bad base64
    /// reply with an error and skip job-done; once those checks pass, job-done is sent after
    /// success, failure or exception.
    /// </summary>
    private async Task HandleRstStyleApplyAsync(string dataJson, int requestId)
    {
        // Only the first 500 characters are logged; a 1200-character payload logs characters 0 to
        // 499.
        _logger.Debug(
            "RstStyleApply: received requestId={RequestId}, json length={Len}, json head: {Head}",
            requestId,
            dataJson?.Length ?? 0,
            dataJson == null ? "<null>" : dataJson.Substring(0, Math.Min(dataJson.Length, 500)));

        Rst.RstStyleApplyRequest request;
        try
        {
            // A null payload parses as "{}", which leaves both ids at 0 and fails validation
            // below.
            request = JsonConvert.DeserializeObject<Rst.RstStyleApplyRequest>(dataJson ?? "{}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RstStyleApply: failed to parse request json");
            SendMessage("RstStyleApplyResult", new { status = "error", message = "Неверный формат запроса" }, requestId);
            return;
        }

        _logger.Debug(
            "RstStyleApply: parsed pkg={Pkg} var={Var}, overrides={Ovr}, payload={HasPayload} (params={ParamCount}, propDefs={PropDefCount}, propValues={PropValCount}, entityTypeId={EntityType}, styleName={StyleName}), rstBinBase64 length={BinLen}",
            request?.PackageId,
            request?.VariantId,
            request?.Overrides?.Count ?? 0,
            request?.Payload != null,
            request?.Payload?.ParameterValues?.Count ?? -1,
            request?.Payload?.PropertyDefs?.Count ?? -1,
            request?.Payload?.PropertyValues?.Count ?? -1,
            request?.Payload?.EntityTypeId,
            request?.Payload?.StyleName,
            request?.RstBinBase64?.Length ?? 0);

        // A PackageId or VariantId of 0 or less is rejected before any service is created.
        if (request == null || request.PackageId <= 0 || request.VariantId <= 0)
        {
            _logger.Warn("RstStyleApply: invalid request (null or non-positive ids)");
            SendMessage("RstStyleApplyResult", new { status = "error", message = "packageId и variantId обязательны" }, requestId);
            return;
        }

        try
        {
            // Stays null when no file was sent, and ApplyAsync receives null.
            byte[] rstBin = null;
            if (!string.IsNullOrWhiteSpace(request.RstBinBase64))
            {
                try
                {
                    rstBin = Convert.FromBase64String(request.RstBinBase64);
                }
                catch (FormatException ex)
                {
                    _logger.Error(ex, "RstStyleApply: invalid rstBinBase64");
                    SendMessage("RstStyleApplyResult", new { status = "error", message = "Неверный формат RST-файла" }, requestId);
                    return;
                }
            }

            var applyService = new Rst.RstStyleService(
                _handling.GetApiClient(LibraryId),
                _handling._import);

            // Awaited without ConfigureAwait, so the reply is sent on the captured context when
            // one exists.
            var result = await applyService.ApplyAsync(
                request.PackageId,
                request.VariantId,
                request.Overrides,
                request.Payload,
                rstBin);

            _logger.Debug(
                "RstStyleApply: ApplyAsync finished success={Success}, styleId={StyleId}, styleName={StyleName}, isCategoryUpdate={CatUpdate}, isCategoryFork={CatFork}, message={Message}, warnings=[{Warnings}]",
                result.Success, result.StyleId, result.StyleName, result.IsCategoryUpdate, result.IsCategoryFork,
                result.Message, string.Join(" | ", result.Warnings ?? new System.Collections.Generic.List<string>()));

            if (result.Success)
            {
                // Any warning downgrades the status to "warning" while still carrying the style id
                // and name.
                SendMessage("RstStyleApplyResult", new
                {
                    status = result.Warnings.Count > 0 ? "warning" : "success",
                    message = result.Message,
                    styleId = result.StyleId,
                    styleName = result.StyleName,
                    isCategoryUpdate = result.IsCategoryUpdate,
                    isCategoryFork = result.IsCategoryFork,
                    warnings = result.Warnings
                }, requestId);
            }
            else
            {
                SendMessage("RstStyleApplyResult", new { status = "error", message = result.Message }, requestId);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RstStyleApply: unhandled error pkg={Pkg} var={Var}", request.PackageId, request.VariantId);
            SendMessage("RstStyleApplyResult", new { status = "error", message = "Ошибка: " + ex.Message }, requestId);
        }

        SendMessageJobDone();
    }

    /// <summary>
    /// Runs synchronously on the message thread. A null payload parses as "{}"; job-done follows
    /// both the parse failure reply and the capture attempt.
    /// </summary>
    private void HandleRstStyleCaptureFromSelection(string dataJson, int requestId)
    {
        Rst.RstStyleCaptureRequest request = null;
        try
        {
            request = JsonConvert.DeserializeObject<Rst.RstStyleCaptureRequest>(dataJson ?? "{}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RstStyleCaptureFromSelection: failed to parse request json");
            SendMessage("RstStyleCaptureResult", new { status = "error", message = "Неверный формат запроса" }, requestId);
            SendMessageJobDone();
            return;
        }

        try
        {
            var capture = new Rst.RstStyleCaptureService(_handling._import);
            var result = capture.Capture(request);
            SendMessage("RstStyleCaptureResult", new
            {
                status = result.Status,
                message = result.Message,
                styleName = result.StyleName,
                categoryId = result.CategoryId,
                categoryName = result.CategoryName,
                rengaEntityTypeDisplayName = result.RengaEntityTypeDisplayName,
                categoryCollectionName = result.CategoryCollectionName,
                categoryResolveMethod = result.CategoryResolveMethod,
                values = result.Values,
                warnings = result.Warnings
            }, requestId);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RstStyleCaptureFromSelection: unhandled error");
            SendMessage("RstStyleCaptureResult", new { status = "error", message = "Ошибка: " + ex.Message }, requestId);
        }

        SendMessageJobDone();
    }

    private void LibraryWeb_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Restoring a maximized window first means the saved Width, Height, Top and Left are the
        // normal bounds rather than the maximized ones.
        if (WindowState == FormWindowState.Maximized)
        {
            WindowState = FormWindowState.Normal;
        }
        SaveLibsProperty();

        // Settings are saved before the base closing logic runs.
        base.WebForm_FormClosing(sender, e);
    }

    /// <summary>Сохранить размер LibraryConfig и библиотеки</summary>
    private void SaveLibsProperty()
    {
        // Without a loaded config or JSON root, nothing is saved, including the in-memory
        // LibraryConfig.
        if (_handling._config == null)
        {
            return;
        }

        var root = _handling._config.JsonRoot;
        if (root == null)
        {
            return;
        }

        // Zoom comes from the live WebView; without one, the stored config value is kept.
        var zoom = GetPersistedZoom();
        if (ActiveCoreWebView2 == null)
        {
            zoom = _libraryConfig.Zoom;
        }

        // Only the first entry whose Id matches LibraryId ordinally is updated. If Libraries is
        // missing or no entry matches, the JSON is left alone but the in-memory config is still
        // updated and SaveConfig still runs.
        if (root["Libraries"] is JArray libraries)
        {
            foreach (var libraryToken in libraries)
            {
                if (libraryToken is JObject library)
                {
                    var libraryId = library["Id"]?.ToString();
                    if (string.Equals(libraryId, LibraryId, StringComparison.Ordinal))
                    {
                        library["Width"] = Width;
                        library["Height"] = Height;
                        library["Top"] = Top;
                        library["Left"] = Left;
                        if (ActiveCoreWebView2 != null)
                        {
                            // Zoom is written to JSON only when a WebView exists, so a window that
                            // never got one does not overwrite it.
                            library["Zoom"] = zoom;
                        }
                        break;
                    }
                }
            }
        }

        _libraryConfig.Width = Width;
        _libraryConfig.Height = Height;
        _libraryConfig.Top = Top;
        _libraryConfig.Left = Left;
        _libraryConfig.Zoom = zoom;
        // The JSON is saved first, then the config object is rebuilt from it, and finally the form
        // config is synced with the current bounds.
        _handling._config.SaveConfig();
        _handling._config.RefreshConfigObjectFromJson();
        SyncFormConfigFromBounds();
    }

    public void RefreshWebView()
    {
        // A plain reload that keeps the profile; a no-op before the core exists.
        ActiveCoreWebView2?.Reload();
    }

    /// <summary>Подставить в библиотеку свежую сессию из хостового Ziggurat.</summary>
    public override Task ApplyHostSessionAsync()
    {
        // On the UI thread the injection runs directly.
        if (!InvokeRequired)
        {
            return InjectHostZigguratTokensAsync();
        }

        // From another thread, a disposed form or one without a handle cannot run the injection,
        // so a finished task is returned.
        if (IsDisposed || !IsHandleCreated)
        {
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps awaiters from resuming inline inside the
        // BeginInvoke delegate on the UI thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            BeginInvoke(async () =>
            {
                try
                {
                    await InjectHostZigguratTokensAsync().ConfigureAwait(true);
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
            });
        }
        catch (Exception ex)
        {
            // If BeginInvoke itself throws, the returned task is faulted with that exception.
            completion.TrySetException(ex);
        }

        return completion.Task;
    }

    protected override string BuildAddScriptToExecuteOnDocumentCreated()
    {
        // Scripts are joined in a fixed order: base, layout class, first-frame signal, then the
        // auth script.
        var script = base.BuildAddScriptToExecuteOnDocumentCreated() ?? string.Empty;
        script += LibraryWarehouseLayoutArmScript;
        script += LibraryFirstFrameReadyScript;

        var session = ZigguratDesktopSession.Instance;
        var snapshot = session.Snapshot;
        // The auth script is added only while the host session is logged in; otherwise new
        // documents start without it.
        if (!session.IsLoggedIn)
        {
            return script;
        }

        return script + ZigguratCatalogAuthInjector.BuildDocumentCreatedInjectScript(snapshot);
    }

    protected override void OnPluginNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
    {
        base.OnPluginNavigationCompleted(e);
        // Only successful navigations trigger token injection and the refresh button; both run
        // without being awaited.
        if (e.IsSuccess)
        {
            _ = InjectHostZigguratTokensAsync();
            _ = InjectCatalogRefreshTitlebarButtonAsync();
        }
    }

    protected override bool TryHandleOpenExternalUrl(string url, string pageSource)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            // Returning false leaves the URL to the base handling.
            return false;
        }

        // Login.html: канал в библиотеку — только postMessage ZigguratCatalogSessionSync.
        // На других страницах перехват auth/login|register открывает общий вход хоста.
        if (!string.IsNullOrEmpty(pageSource)
            && pageSource.IndexOf("login-ziggurat", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // On a page whose source contains "login-ziggurat", auth links are never intercepted.
            return false;
        }

        // All checks are case-insensitive. A URL containing "ziqqurat" and "/auth/register" starts
        // the host login and is reported as handled; one containing "/auth/" but neither "login"
        // nor "register" is not.
        if (url.IndexOf("ziqqurat", StringComparison.OrdinalIgnoreCase) >= 0
            && url.IndexOf("/auth/", StringComparison.OrdinalIgnoreCase) >= 0
            && (url.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0
                || url.IndexOf("register", StringComparison.OrdinalIgnoreCase) >= 0))
        {
            _ = RunHostZigguratLoginAsync();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Used only to label the injection log entry.
    /// </summary>
    private static bool IsCatalogAuthPage(string source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return false;
        }

        return source.IndexOf("login-ziggurat", StringComparison.OrdinalIgnoreCase) >= 0
            || source.IndexOf("login.html", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Running is a single-flight flag; Rerun records that another injection pass is wanted while
    /// one is in progress.
    /// </summary>
    private int _hostSessionInjectRunning;
    private int _hostSessionInjectRerun;

    /// <summary>
    /// Each call sets Rerun, then tries to take Running. A caller that loses returns at once, and
    /// the owner's loop picks up its request. Example: while pass 1 awaits, calls B and C both set
    /// Rerun, which yields one extra pass rather than two.
    /// </summary>
    private async Task InjectHostZigguratTokensAsync()
    {
        Interlocked.Exchange(ref _hostSessionInjectRerun, 1);
        if (Interlocked.CompareExchange(ref _hostSessionInjectRunning, 1, 0) != 0)
        {
            return;
        }

        try
        {
            while (Interlocked.Exchange(ref _hostSessionInjectRerun, 0) == 1)
            {
                await InjectHostZigguratTokensOnceAsync().ConfigureAwait(true);
            }
        }
        finally
        {
            // After Running is released, Rerun is checked again, which catches a request that
            // arrived between the loop's last check and the release.
            Interlocked.Exchange(ref _hostSessionInjectRunning, 0);
            if (Interlocked.Exchange(ref _hostSessionInjectRerun, 0) == 1)
            {
                _ = InjectHostZigguratTokensAsync();
            }
        }
    }

    /// <summary>
    /// One pass: clear page auth when logged out or when no token is available; otherwise inject
    /// the snapshot and poll the page until it reports sync. A change of page Source during any
    /// await sets Rerun and abandons the pass, so the loop repeats it for the new page.
    /// </summary>
    private async Task InjectHostZigguratTokensOnceAsync()
    {
        try
        {
            if (ActiveCoreWebView2 == null)
            {
                return;
            }

            // Records the page this pass targets; later comparisons detect navigation during the
            // awaits.
            var injectSource = ActiveCoreWebView2.Source ?? "";

            if (!ZigguratDesktopSession.Instance.IsLoggedIn)
            {
                await ActiveCoreWebView2.ExecuteScriptAsync(ZigguratCatalogAuthInjector.BuildClearCatalogAuthScript()).ConfigureAwait(true);

                return;
            }

            var catalogToken = await ZigguratDesktopSession.Instance.GetAccessTokenAsync().ConfigureAwait(true);
            // Login state is checked again because it may have changed while the token was being
            // fetched.
            if (string.IsNullOrWhiteSpace(catalogToken) || !ZigguratDesktopSession.Instance.IsLoggedIn)
            {
                await ActiveCoreWebView2.ExecuteScriptAsync(ZigguratCatalogAuthInjector.BuildClearCatalogAuthScript()).ConfigureAwait(true);

                return;
            }

            if (!string.Equals(ActiveCoreWebView2.Source, injectSource, StringComparison.OrdinalIgnoreCase))
            {
                Interlocked.Exchange(ref _hostSessionInjectRerun, 1);

                return;
            }

            var snapshot = ZigguratDesktopSession.Instance.Snapshot;
            _logger.Debug(
                "Applying host Ziggurat session to {LibraryId}: hasAccessToken={HasAccessToken} authPage={AuthPage}",
                LibraryId,
                !string.IsNullOrWhiteSpace(snapshot?.AccessToken),
                IsCatalogAuthPage(injectSource));
            var script = ZigguratCatalogAuthInjector.BuildInjectScript(snapshot);
            await ActiveCoreWebView2.ExecuteScriptAsync(script).ConfigureAwait(true);

            // Up to 24 probes with 250 ms between them, so 23 pauses make about 5.75 seconds of
            // waiting. ExecuteScriptAsync returns JSON, so a boolean true arrives as the string
            // "true".
            const int maxAttempts = 24;
            string syncResult = null;
            var ok = false;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                if (ActiveCoreWebView2 == null)
                {
                    return;
                }

                if (!string.Equals(ActiveCoreWebView2.Source ?? "", injectSource, StringComparison.OrdinalIgnoreCase))
                {
                    Interlocked.Exchange(ref _hostSessionInjectRerun, 1);

                    return;
                }

                syncResult = await ActiveCoreWebView2
                    .ExecuteScriptAsync(ZigguratCatalogAuthInjector.BuildHostSyncProbeScript())
                    .ConfigureAwait(true);

                if (string.Equals(syncResult, "true", StringComparison.OrdinalIgnoreCase))
                {
                    ok = true;
                    if (attempt > 1)
                    {
                        _logger.Info(
                            "Host Ziggurat session sync recovered for {LibraryId} on attempt {Attempt}/{Max}",
                            LibraryId,
                            attempt,
                            maxAttempts);
                    }

                    break;
                }

                if (attempt < maxAttempts)
                {
                    await Task.Delay(250).ConfigureAwait(true);
                }
            }

            // The session bridge is published only after the page confirms sync.
            if (ok)
            {
                _handling.PublishSessionBridge("host_inject");
            }
            else if (Interlocked.CompareExchange(ref _hostSessionInjectRerun, 0, 0) == 0)
            {
                _logger.Warn(
                    "Host Ziggurat session sync failed for {LibraryId} after {Attempts} attempts: result={Result}",
                    LibraryId,
                    maxAttempts,
                    syncResult);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a disposed WebView, is logged at debug level and not
            // rethrown.
            _logger.Debug(ex, "InjectHostZigguratTokens failed for {LibraryId}", LibraryId);
        }
    }

    private async Task HandleCatalogSessionSyncAsync(object data)
    {
        try
        {
            // Both tokens are required and ExpiresAt is optional; incomplete payloads are ignored
            // silently.
            var dto = data == null ? null : JsonConvert.DeserializeObject<CatalogSessionSyncDto>(data.ToString());
            if (dto == null || string.IsNullOrWhiteSpace(dto.AccessToken) || string.IsNullOrWhiteSpace(dto.RefreshToken))
            {
                return;
            }

            var needsDesktopSync = await ZigguratDesktopSession.Instance.TryApplyCatalogLoginAsync(
                dto.AccessToken,
                dto.RefreshToken,
                dto.ExpiresAt).ConfigureAwait(false);

            // Auth success and the session bridge are published only when
            // TryApplyCatalogLoginAsync returns true. With ConfigureAwait(false), they may run off
            // the UI thread.
            if (needsDesktopSync)
            {
                _handling.PublishAuthSuccess(dto.AuthFlow);
                _handling.PublishSessionBridge("catalog_to_host");
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Catalog session sync to host failed for {LibraryId}", LibraryId);
        }
    }

    private async Task HandleCatalogLogoutAsync()
    {
        try
        {
            // Logout runs only when the host is logged in; errors are logged as warnings.
            if (ZigguratDesktopSession.Instance.IsLoggedIn)
            {
                await ZigguratDesktopSession.Instance.LogoutAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Catalog logout sync to host failed for {LibraryId}", LibraryId);
        }
    }

    private async Task RunHostZigguratLoginAsync()
    {
        // A second request while a login is running is dropped.
        if (Interlocked.CompareExchange(ref _hostZigguratLoginRunning, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // After the browser login, success is published and tokens are pushed into this page.
            // Cancelling the login ends quietly without either step.
            await ZigguratDesktopSession.Instance.LoginWithBrowserAsync().ConfigureAwait(true);
            _handling.PublishAuthSuccess("desktop_loopback");
            await InjectHostZigguratTokensAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Host Ziggurat login from library {LibraryId} failed", LibraryId);
        }
        finally
        {
            Interlocked.Exchange(ref _hostZigguratLoginRunning, 0);
        }
    }

    /// <summary>
    /// The script finds the titlebar actions, creates the refresh group once by element id, and
    /// places it before the theme switcher or at the end. The group starts hidden;
    /// window.__ziqSetCatalogRefreshVisible lets the page show it, and a click posts
    /// RefreshCatalog.
    /// </summary>
    private async Task InjectCatalogRefreshTitlebarButtonAsync()
    {
        try
        {
            if (ActiveCoreWebView2 == null)
            {
                return;
            }

            const string script = @"
(function(){
  try {
    var STROKE=""width='14' height='14' fill='none' stroke='currentColor' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'"";
    var REFRESH_SVG=""<svg viewBox='0 0 24 24' ""+STROKE+"">""+
      ""<path d='M16.023 9.348h4.992v-.001M2.985 19.644v-4.992m0 0h4.992m-4.993 0 3.181 3.183a8.25 8.25 0 0 0 13.803-3.7M4.031 9.865a8.25 8.25 0 0 1 13.803-3.7l3.181 3.182m0-4.991v4.99'/>""+
      ""</svg>"";
    function ensure(){
      var bar=document.getElementById(""ziqqurat-window-titlebar"");
      if(!bar) return null;
      var actions=bar.querySelector("".ziqqurat-window-titlebar__actions"");
      if(!actions) return null;
      var theme=actions.querySelector("".ziqqurat-window-titlebar__theme-switcher"");
      var wrap=document.getElementById(""aw-host-refresh-catalog-wrap"");
      if(!wrap){
        wrap=document.createElement(""div"");
        wrap.id=""aw-host-refresh-catalog-wrap"";
        wrap.className=""ziq-titlebar-group ziqqurat-window-titlebar__catalog-refresh"";
        wrap.setAttribute(""role"",""group"");
        wrap.setAttribute(""aria-label"",""Обновить каталог"");
        wrap.hidden=true;
        var box=document.createElement(""span"");
        box.className=""ziq-titlebar-group__box"";
        var btn=document.createElement(""button"");
        btn.id=""aw-host-refresh-catalog"";
        btn.type=""button"";
        btn.className=""btn"";
        btn.title=""Обновить каталог"";
        btn.setAttribute(""aria-label"",""Обновить каталог"");
        btn.setAttribute(""data-ziq-refresh-catalog"",""1"");
        btn.tabIndex=-1;
        btn.innerHTML=REFRESH_SVG;
        btn.addEventListener(""click"", function(e){
          try {
            e.preventDefault();
            e.stopPropagation();
            if (window.chrome && window.chrome.webview)
              window.chrome.webview.postMessage({ Name: ""RefreshCatalog"" });
          } catch (err) {}
        });
        box.appendChild(btn);
        wrap.appendChild(box);
      }
      if (theme) actions.insertBefore(wrap, theme);
      else actions.appendChild(wrap);
      return wrap;
    }
    window.__ziqSetCatalogRefreshVisible = function(show){
      var wrap = ensure();
      if (!wrap) return false;
      wrap.hidden = !show;
      return true;
    };
    ensure();
    return true;
  } catch (e) { return false; }
})();
";

            await ActiveCoreWebView2.ExecuteScriptAsync(script).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "InjectCatalogRefreshTitlebarButton failed for {LibraryId}", LibraryId);
        }
    }

    private void RequestRefreshCatalog()
    {
        // Values are copied into locals because the refresh closes and disposes this window before
        // the reopen.
        var libraryId = LibraryId;
        // StartURL wins when set, otherwise NamePage; this page is what gets reopened after the
        // wipe.
        var page = !string.IsNullOrWhiteSpace(StartURL) ? StartURL : NamePage;
        var handling = _handling;
        try
        {
            // BeginInvoke defers the refresh until the current message handler has returned, and
            // the task it returns is not observed. If scheduling throws, the refresh starts
            // directly.
            BeginInvoke(() => RefreshCatalogWithProfileWipeAsync(libraryId, handling, page));
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "RequestRefreshCatalog schedule failed for {LibraryId}", libraryId);
            _ = RefreshCatalogWithProfileWipeAsync(libraryId, handling, page);
        }
    }

    /// <summary>
    /// Property names are camelCase as the page sends them in ZigguratCatalogSessionSync.
    /// </summary>
    private sealed class CatalogSessionSyncDto
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("expiresAt")]
        public long? ExpiresAt { get; set; }

        [JsonProperty("authFlow")]
        public string AuthFlow { get; set; }
    }

    /// <summary>Сменить URL каталога.</summary>
    public void Navigate(string page)
    {
        // StartURL is stored first, so a WebView that is not ready yet still has the new page to
        // start with.
        StartURL = page;
        if (ActiveCoreWebView2 == null)
        {
            return;
        }

        // Until the document-created scripts are registered, navigation is deferred to StartURL.
        if (!WebViewDocumentScriptsReady)
        {
            return;
        }

        try
        {
            if (!IsWebContentVisible)
            {
                // A hidden view arms its deferred reveal before navigating, so it appears once the
                // new page is ready.
                ArmDeferredWebViewRevealBeforeNavigate();
            }
            ActiveCoreWebView2.Navigate(StartURL);
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level; StartURL keeps the new page.
            _logger.Debug(ex, "LibraryWeb.Navigate before CoreWebView2 ready (StartURL kept)");
        }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LibraryWeb));
        SuspendLayout();
        // 
        // LibraryWeb
        // 
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "LibraryWeb";
        StartPosition = FormStartPosition.Manual;
        FormClosing += LibraryWeb_FormClosing;
        ResumeLayout(false);
    }

    #endregion
}
