/*
 * Runs the host settings window as one reused WebView2 page per process and connects that page to
 * the host. The page sends JSON messages with an "action" field, and OnPluginWebMessageReceived
 * routes each one to a handler. Replies go back as small scripts that call a named window function
 * only if the page defines it. Saving reads every setting from the payload, falls back to the
 * stored configuration, clamps the numeric ranges and writes all keys in one SetValues call. It
 * then publishes "renga/settings/changed" on the broker and asks for a repaint only when the theme
 * fingerprint changed. Work that may finish on another thread goes back to the UI thread through
 * BeginInvoke before it touches the WebView, and the static members reach the live window through
 * _instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velveren.Common;
using Velveren.Import;
using Velveren.Interface;
using Velveren.Import.Renga;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;
using Message = Velveren.Interface.Message;

namespace RenteVo.Renga;

/// <summary>
/// Окно настроек хоста на WebView2 (один экземпляр на процесс).
/// </summary>
public sealed class HostSettingsWeb : WebForm
{
    /// <summary>
    /// One tool id is used both to build the virtual start URL and to register the embedded
    /// resource source in the constructor, so the page only resolves while the two values match.
    /// </summary>
    private const string PluginToolId = "RengaHost";

    private readonly Configuration<HostSharedSettings> _cfg;
    private readonly IMessageBroker _broker;
    private readonly global::Renga.Application? _renga;

    protected override bool HideWindowOnCloseKeepWebView => true;

    /// <summary>
    /// The single window that ShowSingleton reuses and the static notifiers read. When it is null
    /// or disposed, no settings window is live and the notifiers do nothing.
    /// </summary>
    private static HostSettingsWeb? _instance;

    /// <summary>
    /// Win32 check that a handle still names an existing window. ShowSingleton uses it so the form
    /// is never attached to an owner that has already been destroyed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool IsWindow(IntPtr hWnd);

    public static void ShowSingleton(
        Configuration<HostSharedSettings> cfg,
        IMessageBroker broker,
        IntPtr owner,
        global::Renga.Application? renga = null)
    {
        // A new form is built only when none exists or the old one was disposed. When a window is
        // reused, the cfg, broker and renga arguments of this call are ignored, and the window
        // keeps the ones it was created with.
        if (_instance == null || _instance.IsDisposed)
        {
            _instance = new HostSettingsWeb(cfg, broker, renga);
        }
        else if (_instance.WindowState == FormWindowState.Minimized)
        {
            _instance.WindowState = FormWindowState.Normal;
        }

        // The owner must be non-zero and still alive. Otherwise the window is shown without an
        // owner, and the returned task is not awaited.
        if (owner != IntPtr.Zero && IsWindow(owner))
        {
            _instance.ShowWithOwner(owner);
            return;
        }

        _instance.ShowOwnedWhenReadyAsync(null);
    }

    public HostSettingsWeb(
        Configuration<HostSharedSettings> cfg,
        IMessageBroker broker,
        global::Renga.Application? renga = null)
        : base(10000)
    {
        _cfg = cfg;
        _broker = broker;
        _renga = renga;
        // The start URL and the embedded source registration are set up before InitializeWebView2
        // further down, so the view can resolve the page when it first navigates.
        StartURL = EmbeddedUiResources.BuildEmbeddedVirtualUrl(PluginToolId, "UI/html/hostSettings.html");
        RegisterEmbeddedUiSource(Assembly.GetExecutingAssembly(), PluginToolId, "UI/html/hostSettings.html");
        // Captures the context of the thread that builds the form, which is normally the UI
        // thread, for the base class to use.
        synchronizationContext = SynchronizationContext.Current;
        InitializeComponent();
        Name = "HostSettingsWeb";
        Text = "Настройки";
        // This runs after InitializeComponent, so stored window properties override the default
        // size and position set there. EnsureZiqquratHostSettingsWindowChrome then sets the title
        // and colours on top of them.
        LoadWindowProperty(_cfg);
        EnsureZiqquratHostSettingsWindowChrome();
        InitializeWebView2();
        // Every session change refreshes both the session panel and the plugin list, because
        // LoadPluginRowsAsync filters plugins by service codes that can differ after a login or
        // logout. The _zigguratSession field is already set here, because field initializers run
        // before the constructor body.
        _zigguratSession.SessionChanged += (_, _) =>
        {
            PushZigguratSessionToPage();
            PushPluginToolsToPage();
        };
        Shown += (_, _) =>
        {
            // The task is discarded on purpose. PushZigguratSessionAfterRefreshAsync catches its
            // own refresh errors and still pushes the session afterwards.
            _ = PushZigguratSessionAfterRefreshAsync();
        };
    }

    protected override bool PinZiqquratWindowChrome => true;

    protected override bool DeferWebViewRevealUntilFirstFrameMessage => true;

    protected override bool UseCoreWebView2Controller => true;

    protected override string? NativeWindowIconFile => "ziqqurat-logo.ico";

    /// <summary>
    /// Builds a config when none was loaded, then always overrides the title bar and border
    /// colours. The title falls back to "Настройки" only when the stored one is blank. The frame
    /// and client-area colours are applied last, so they use the final values.
    /// </summary>
    private void EnsureZiqquratHostSettingsWindowChrome()
    {
        _formConfig ??= new WebFormConfig();
        _formConfig.TitleBarColor = WebFormConfig.CreateZiqquratTitleBarColor();
        _formConfig.BorderColor = WebFormConfig.CreateZiqquratBorderColor();
        if (string.IsNullOrWhiteSpace(_formConfig.Title))
        {
            _formConfig.Title = "Настройки";
        }

        if (!string.IsNullOrEmpty(_formConfig.Title))
        {
            Text = _formConfig.Title;
        }

        ApplyWindowFrameColors(_formConfig);
        ApplyClientAreaBackgroundFromChrome(_formConfig);
    }

    private readonly ZigguratDesktopSession _zigguratSession = ZigguratDesktopSession.Instance;

    /// <summary>
    /// Передаёт на страницу текущее состояние сессии ЗИККУРАТ.
    /// </summary>
    public override Task ApplyHostSessionAsync()
    {
        PushZigguratSessionToPage();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Actions are matched case-insensitively. Any action that is not listed here and is not
    /// "saveHostSettings" is ignored. Async handlers are started without awaiting, and each reports
    /// its own failures to the page. Any exception thrown here, including a JSON parse error, is
    /// only logged, so the page gets no reply.
    /// </summary>
    protected override void OnPluginWebMessageReceived(string webMessageAsJson)
    {
        try
        {
            var root = JToken.Parse(webMessageAsJson);
            var action = root["action"]?.Value<string>();
            if (string.Equals(action, "requestHostSettings", StringComparison.OrdinalIgnoreCase))
            {
                PushSettingsToPage();
                return;
            }

            if (string.Equals(action, "requestZigguratSession", StringComparison.OrdinalIgnoreCase))
            {
                _ = PushZigguratSessionAfterRefreshAsync();
                return;
            }

            if (string.Equals(action, "zigguratLogin", StringComparison.OrdinalIgnoreCase))
            {
                _ = RunZigguratLoginAsync();
                return;
            }

            if (string.Equals(action, "zigguratLogout", StringComparison.OrdinalIgnoreCase))
            {
                _ = RunZigguratLogoutAsync();
                return;
            }

            if (string.Equals(action, "requestPropertyCatalog", StringComparison.OrdinalIgnoreCase))
            {
                PushPropertyCatalogToPage();
                return;
            }

            if (string.Equals(action, "listCommunityThemes", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleListCommunityThemesAsync();
                return;
            }

            if (string.Equals(action, "saveCommunityTheme", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleSaveCommunityThemeAsync(root);
                return;
            }

            if (string.Equals(action, "deleteCommunityTheme", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleDeleteCommunityThemeAsync(root);
                return;
            }

            if (string.Equals(action, "renameCommunityTheme", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleRenameCommunityThemeAsync(root);
                return;
            }

            if (string.Equals(action, "updateCommunityTheme", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleUpdateCommunityThemeAsync(root);
                return;
            }

            if (string.Equals(action, "loadCommunityThemeColors", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleLoadCommunityThemeColorsAsync(root);
                return;
            }

            if (string.Equals(action, "applyCommunityTheme", StringComparison.OrdinalIgnoreCase))
            {
                _ = HandleApplyCommunityThemeAsync(root);
                return;
            }

            if (string.Equals(action, "ensureBuiltInWorksetProperty", StringComparison.OrdinalIgnoreCase))
            {
                HandleEnsureBuiltInWorksetProperty();
                return;
            }

            if (string.Equals(action, "openPluginLog", StringComparison.OrdinalIgnoreCase))
            {
                OpenPluginLogInExplorer();
                return;
            }

            if (string.Equals(action, "switchUpdateChannel", StringComparison.OrdinalIgnoreCase))
            {
                HandleSwitchUpdateChannel(root);
                return;
            }

            if (string.Equals(action, "resetHostSettings", StringComparison.OrdinalIgnoreCase))
            {
                // When reseeding fails, the page's onHostSettingsReset gets ok:false and the
                // in-memory config is left as it was. On success the file is reloaded, and the
                // debug log level is applied again before the settings push, so logging matches
                // the reset values.
                if (!ToolPackageConventions.ResetHostSharedSettingsFromSeed())
                {
                    ActiveCoreWebView2?.ExecuteScriptAsync(
                        "(function(){try{if(typeof window.onHostSettingsReset==='function')window.onHostSettingsReset({ok:false});}catch(e){}})();");
                    return;
                }

                _cfg.Load();
                PluginLogLevel.ApplyDebugLogging(_cfg.ConfigObject?.Experimental?.DebugLogging ?? false);
                PushSettingsToPage();
                ActiveCoreWebView2?.ExecuteScriptAsync(
                    "(function(){try{if(typeof window.onHostSettingsReset==='function')window.onHostSettingsReset({ok:true});}catch(e){}})();");
                return;
            }

            // Everything below is the save path. A save payload without an "experimental" object
            // is dropped completely, including its theme and plugin lists.
            if (!string.Equals(action, "saveHostSettings", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var ex = root["experimental"];
            if (ex == null || ex.Type != JTokenType.Object)
            {
                return;
            }

            // Stored values serve as the fallback. For most fields, a key that is missing or null
            // in the payload keeps the stored value, and a literal default is used only when
            // nothing is stored either.
            var prev = _cfg.ConfigObject?.Experimental;
            // The fingerprint is taken before SetValues, so it can be compared with the theme that
            // is actually stored afterwards.
            var themeFingerprintBefore = BuildUiThemeFingerprint(_cfg.ConfigObject?.UiTheme);
            bool viewCube = ReadOptionalBool(ex, "viewCubeEnabled", "ViewCubeEnabled", prev?.ViewCubeEnabled ?? false);
            bool fakeBg = ReadOptionalBool(ex, "useFakeViewCubeBackground", "UseFakeViewCubeBackground", prev?.UseFakeViewCubeBackground ?? false);
            // The renderer falls back to the stored value when neither key spelling is present,
            // and Normalize runs on whatever value results.
            var renderer = ViewCubeRenderers.Normalize(
                ex["viewCubeRenderer"]?.Value<string>() ?? ex["ViewCubeRenderer"]?.Value<string>() ?? prev?.ViewCubeRenderer);
            bool styleBarEnabled = ReadOptionalBool(ex, "visualStyleBarEnabled", "VisualStyleBarEnabled", prev?.VisualStyleBarEnabled ?? false);
            // Unlike the renderer, the placement has no stored fallback. When both keys are
            // missing, Normalize receives null.
            var styleBarPlacement = VisualStyleBarPlacements.Normalize(
                ex["visualStyleBarPlacement"]?.Value<string>() ?? ex["VisualStyleBarPlacement"]?.Value<string>());
            // Clamped to the range 0–120. For example, 150 becomes 120 and -5 becomes 0. A missing
            // value uses the stored gap, or 45 when none is stored.
            int styleBarEdgeGap = ex["visualStyleBarEdgeGapPx"]?.Value<int?>() ?? ex["VisualStyleBarEdgeGapPx"]?.Value<int?>() ?? prev?.VisualStyleBarEdgeGapPx ?? 45;
            if (styleBarEdgeGap < 0)
            {
                styleBarEdgeGap = 0;
            }

            if (styleBarEdgeGap > 120)
            {
                styleBarEdgeGap = 120;
            }

            bool viewportToolbarEnabled = ReadOptionalBool(ex, "viewportToolbarEnabled", "ViewportToolbarEnabled", prev?.ViewportToolbarEnabled ?? false);
            // Если payload не содержит uiTheme, вернётся текущая тема из конфига, и мы не сбросим её в дефолт при сохранении.
            var uiTheme = ReadUiThemeFromSavePayload(root, _cfg.ConfigObject?.UiTheme);
            Logger.Debug("[theme] разобрано из payload: {Theme}", DescribeUiTheme(uiTheme));
            bool stampNames = ReadOptionalBool(ex, "propertyStampShowPropertyNames", "PropertyStampShowPropertyNames", prev?.PropertyStampShowPropertyNames ?? false);
            bool debugLogging = ReadOptionalBool(ex, "debugLogging", "DebugLogging", prev?.DebugLogging ?? false);
            // Slot ids come from the payload, but each slot's selected value comes from the stored
            // slots. See ReadStampSlotsFromSavePayload.
            var stampSlots = ReadStampSlotsFromSavePayload(ex, prev);
            bool hoverEnabled = ReadOptionalBool(ex, "hoverTooltipEnabled", "HoverTooltipEnabled", prev?.HoverTooltipEnabled ?? false);
            // Dwell time is clamped to 200–10000 ms. For example, a page value of 50 is saved as
            // 200.
            var hoverDwell = ex["hoverDwellMs"]?.Value<int?>() ?? ex["HoverDwellMs"]?.Value<int?>() ?? prev?.HoverDwellMs ?? 2000;
            if (hoverDwell < 200)
            {
                hoverDwell = 200;
            }

            if (hoverDwell > 10000)
            {
                hoverDwell = 10000;
            }

            bool hoverShowNames = ReadOptionalBool(ex, "hoverShowPropertyNames", "HoverShowPropertyNames", prev?.HoverShowPropertyNames ?? true);
            // Opacity, edge gap and inner padding read only the camelCase key and fall back to
            // fixed defaults (95, 16, 12), not to stored values. They are clamped to 10–100, 0–40
            // and 0–24. For example, opacity 5 becomes 10 and padding 30 becomes 24.
            int hoverOpacity = ex["hoverOpacityPercent"]?.Value<int?>() ?? 95;
            if (hoverOpacity < 10)
            {
                hoverOpacity = 10;
            }

            if (hoverOpacity > 100)
            {
                hoverOpacity = 100;
            }

            int hoverEdgeGap = ex["hoverEdgeGapPx"]?.Value<int?>() ?? 16;
            if (hoverEdgeGap < 0)
            {
                hoverEdgeGap = 0;
            }

            if (hoverEdgeGap > 40)
            {
                hoverEdgeGap = 40;
            }

            int hoverInnerPadding = ex["hoverInnerPaddingPx"]?.Value<int?>() ?? 12;
            if (hoverInnerPadding < 0)
            {
                hoverInnerPadding = 0;
            }

            if (hoverInnerPadding > 24)
            {
                hoverInnerPadding = 24;
            }

            // When the key holds an array, that array replaces the stored list, so an empty array
            // clears it. Blank entries are dropped and the rest are trimmed, with order and
            // duplicates kept. A missing key, or a value that is not an array, keeps a copy of the
            // stored list.
            var hoverArr = (ex["hoverTooltipPropertyIds"] ?? ex["HoverTooltipPropertyIds"]) as JArray;
            List<string> hoverPropertyIds;
            if (hoverArr != null)
            {
                hoverPropertyIds = [];
                foreach (var tok in hoverArr)
                {
                    var s = tok?.Value<string>();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        hoverPropertyIds.Add(s.Trim());
                    }
                }
            }
            else
            {
                hoverPropertyIds = prev?.HoverTooltipPropertyIds != null
                    ? [..prev.HoverTooltipPropertyIds]
                    : [];
            }

            // BuildLegacySyncValues derives the single-slot configuration keys from the slot list.
            // They are copied into updates after the literal entries, so they win if any key
            // coincides.
            var stampV = PropertyStampSettingsHelper.BuildLegacySyncValues(stampSlots);

            // Keys are dotted paths into the nested configuration, and SetValues writes all of
            // them together.
            var updates = new Dictionary<string, object?>
            {
                ["Experimental.ViewCubeEnabled"] = viewCube,
                ["Experimental.UseFakeViewCubeBackground"] = fakeBg,
                ["Experimental.ViewCubeRenderer"] = renderer,
                ["Experimental.VisualStyleBarEnabled"] = styleBarEnabled,
                ["Experimental.VisualStyleBarPlacement"] = styleBarPlacement,
                ["Experimental.VisualStyleBarEdgeGapPx"] = styleBarEdgeGap,
                ["Experimental.ViewportToolbarEnabled"] = viewportToolbarEnabled,
                ["UiTheme.SelectedId"] = uiTheme.SelectedId,
                ["UiTheme.AccentLight"] = uiTheme.AccentLight,
                ["UiTheme.SelectedCloudId"] = uiTheme.SelectedCloudId,
                ["UiTheme.AccentDark"] = uiTheme.AccentDark,
                ["UiTheme.BgLight"] = uiTheme.BgLight,
                ["UiTheme.BgDark"] = uiTheme.BgDark,
                ["UiTheme.Saved"] = uiTheme.Saved,
                ["Experimental.PropertyStampShowPropertyNames"] = stampNames,
                ["Experimental.DebugLogging"] = debugLogging,
                ["Experimental.HoverTooltipEnabled"] = hoverEnabled,
                ["Experimental.HoverTooltipPropertyIds"] = hoverPropertyIds,
                ["Experimental.HoverDwellMs"] = hoverDwell,
                ["Experimental.HoverShowPropertyNames"] = hoverShowNames,
                ["Experimental.HoverOpacityPercent"] = hoverOpacity,
                ["Experimental.HoverEdgeGapPx"] = hoverEdgeGap,
                ["Experimental.HoverInnerPaddingPx"] = hoverInnerPadding
            };

            foreach (var kv in stampV)
            {
                updates[kv.Key] = kv.Value;
            }

            // DisabledPlugins changes only when the payload carries both the visible-ids array and
            // the disabled array. If either is missing, the stored list is left untouched.
            var visibleToken = root["visiblePluginIds"] as JArray;
            if (visibleToken != null)
            {
                var disabledToken = root["disabledPlugins"] as JArray;
                if (disabledToken != null)
                {
                    updates["DisabledPlugins"] = PluginToolCatalog.MergeDisabled(
                        _cfg.ConfigObject?.DisabledPlugins,
                        ReadStringList(visibleToken),
                        ReadStringList(disabledToken));
                }
            }

            _cfg.SetValues(updates);

            // The fingerprint covers SelectedId and the four colours only. A save that changes
            // only the saved-theme list or SelectedCloudId does not trigger a repaint.
            var themeAfterSave = _cfg.ConfigObject?.UiTheme;
            Logger.Debug("[theme] в конфиге после SetValues: {Theme}", themeAfterSave != null ? DescribeUiTheme(themeAfterSave) : "UiTheme = null");
            // Перерисовку шлём только если тема фактически изменилась.
            if (themeFingerprintBefore != BuildUiThemeFingerprint(themeAfterSave))
            {
                Logger.Debug("[theme] отпечаток изменился {Before} -> {After}, шлю NotifyThemeColorsChanged",
                    themeFingerprintBefore, BuildUiThemeFingerprint(themeAfterSave));
                HostUiThemeCoordinator.NotifyThemeColorsChanged();
            }
            else
            {
                Logger.Debug("[theme] отпечаток не изменился ({Before}), перерисовку не шлю", themeFingerprintBefore);
            }

            // Applies the new log level immediately, so the setting takes effect without a
            // restart.
            PluginLogLevel.ApplyDebugLogging(debugLogging);
            // The broker message carries the parsed and clamped values from this call, not a fresh
            // read of the config. The two single-slot fields become empty strings when
            // BuildLegacySyncValues produced no such keys.
            _broker.Publish(new Message(
                "renga/settings/changed",
                JsonConvert.SerializeObject(new
                {
                    experimental = new
                    {
                        viewCubeEnabled = viewCube,
                        useFakeViewCubeBackground = fakeBg,
                        viewCubeRenderer = renderer,
                        visualStyleBarEnabled = styleBarEnabled,
                        visualStyleBarPlacement = styleBarPlacement,
                        visualStyleBarEdgeGapPx = styleBarEdgeGap,
                        viewportToolbarEnabled,
                        propertyStampSlots = stampSlots,
                        propertyStampPropertyId = stampV.TryGetValue("Experimental.PropertyStampPropertyId", out var spi) ? spi : string.Empty,
                        propertyStampSelectedValue = stampV.TryGetValue("Experimental.PropertyStampSelectedValue", out var psv) ? psv : string.Empty,
                        uiTheme,
                        propertyStampShowPropertyNames = stampNames,
                        debugLogging,
                        hoverTooltipEnabled = hoverEnabled,
                        hoverTooltipPropertyIds = hoverPropertyIds,
                        hoverDwellMs = hoverDwell,
                        hoverShowPropertyNames = hoverShowNames,
                        hoverOpacityPercent = hoverOpacity,
                        hoverEdgeGapPx = hoverEdgeGap,
                        hoverInnerPaddingPx = hoverInnerPadding
                    }
                })));
        }
        catch (Exception exb)
        {
            Logger.Warn(exb, "HostSettingsWeb OnPluginWebMessageReceived");
        }
    }

    /// <summary>
    /// Creates the log folder first so there is always something to open. If the file exists,
    /// Explorer opens with that file selected. Otherwise the folder itself is opened through the
    /// shell. When the path has no directory part, nothing opens. Failures are only logged.
    /// </summary>
    private static void OpenPluginLogInExplorer()
    {
        try
        {
            var path = PluginLogLevel.LogFilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (File.Exists(path))
            {
                // Explorer is started directly, with /select and the path in quotes, so a path
                // containing spaces stays one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"",
                    UseShellExecute = false
                });
                return;
            }

            if (!string.IsNullOrEmpty(dir))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dir,
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "OpenPluginLogInExplorer");
        }
    }

    /// <summary>
    /// A switch needs confirmed:true. Without it, the page gets ok:false and the current channel.
    /// Asking for the channel already in use returns ok:true and changes nothing. When user updates
    /// are disabled or the channel cannot be saved, a themed alert is shown and ok:false is
    /// returned.
    /// </summary>
    private void HandleSwitchUpdateChannel(JToken tok)
    {
        void PushResult(bool ok, string channel)
            => PushToPage("onUpdateChannelSwitchResult", new { ok, channel });

        var current = UpdateChannelStore.Read();
        // The requested channel is normalized before the case-insensitive comparison with the
        // stored one.
        var requested = InstallerUpdateCatalog.NormalizeChannel(tok?["channel"]?.Value<string>());
        bool confirmed = tok?["confirmed"]?.Value<bool?>() ?? false;
        if (!confirmed)
        {
            PushResult(false, current);
            return;
        }

        if (string.Equals(current, requested, StringComparison.OrdinalIgnoreCase))
        {
            PushResult(true, current);
            return;
        }

        if (!PayloadVersionStore.AllowUserUpdateEnabled())
        {
            PushThemedAlert("Обновления из плагина отключены. Смените сборку через установщик с сайта.");
            PushResult(false, current);
            return;
        }

        if (!UpdateChannelStore.TrySet(requested, out var err))
        {
            var msg = string.IsNullOrWhiteSpace(err)
                ? "Не удалось сохранить выбор сборки."
                : $"Не удалось сохранить выбор сборки: {err}";
            PushThemedAlert(msg);
            PushResult(false, current);
            return;
        }

        // The page gets ok:true with the new channel before SwitchChannelAndInstall is called with
        // both the old and the new channel.
        PushResult(true, requested);
        global::RenteVo.Renga.Update.PluginUpdateService.SwitchChannelAndInstall(current, requested);
    }

    /// <summary>
    /// Lets outside code report a channel result to the page. It does nothing when no live window
    /// exists. PushToPage marshals onto the UI thread, so any thread may call this.
    /// </summary>
    public static void NotifyUpdateChannelUi(string channel, bool ok)
    {
        var inst = _instance;
        if (inst == null || inst.IsDisposed)
        {
            return;
        }

        inst.PushToPage("onUpdateChannelSwitchResult", new { ok, channel = InstallerUpdateCatalog.NormalizeChannel(channel) });
    }

    /// <summary>
    /// Returns false when there is no live window or WebView, so the caller can tell that the alert
    /// was not shown.
    /// </summary>
    public static bool TryShowThemedAlert(string message)
    {
        var inst = _instance;
        if (inst == null || inst.IsDisposed || inst.ActiveCoreWebView2 == null)
        {
            return false;
        }

        inst.PushThemedAlert(message);
        return true;
    }

    /// <summary>
    /// Message and title are JSON-serialized, so quotes and line breaks are escaped inside the
    /// script. showConfirm is used with both buttons labelled "Закрыть". If it is absent, showAlert
    /// is tried with the 'error' kind, and if neither exists nothing appears. There is no thread
    /// marshalling here.
    /// </summary>
    private void PushThemedAlert(string message)
    {
        if (ActiveCoreWebView2 == null)
        {
            return;
        }

        var js = $"(function(){{try{{var m={JsonConvert.SerializeObject(message)};var t={JsonConvert.SerializeObject("Обновления ЗИККУРАТ")};if(typeof window.showConfirm==='function')window.showConfirm(m,{{title:t,okLabel:'Закрыть',cancelLabel:'Закрыть'}});else if(typeof window.showAlert==='function')window.showAlert(t,m,'error');}}catch(e){{}}}})();";
        ActiveCoreWebView2.ExecuteScriptAsync(js);
    }

    /// <summary>
    /// Started without awaiting. The full settings payload is built once the plugin rows have
    /// loaded.
    /// </summary>
    private void PushSettingsToPage()
    {
        _ = PushSettingsToPageAsync(pluginsOnly: false);
    }

    /// <summary>
    /// Pushes only the plugin tool list, for session changes where the rest of the settings did not
    /// change.
    /// </summary>
    private void PushPluginToolsToPage()
    {
        _ = PushSettingsToPageAsync(pluginsOnly: true);
    }

    /// <summary>
    /// ConfigureAwait(false) means the code after the await may run on a pool thread, so
    /// InvokeRequired decides whether to post back to the UI thread. Disposal is checked before
    /// posting and again inside the callback, because the form can be disposed while the callback
    /// waits in the queue.
    /// </summary>
    private async Task PushSettingsToPageAsync(bool pluginsOnly)
    {
        var plugins = await LoadPluginRowsAsync().ConfigureAwait(false);
        if (InvokeRequired)
        {
            if (!IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || ActiveCoreWebView2 == null)
                    {
                        return;
                    }

                    if (pluginsOnly)
                    {
                        var pPayload = JsonConvert.SerializeObject(PluginToolsPayload(plugins));
                        ActiveCoreWebView2.ExecuteScriptAsync(
                            $"(function(){{try{{var o={pPayload};if(typeof window.applyPluginTools==='function')window.applyPluginTools(o);}}catch(e){{}}}})();");
                        return;
                    }

                    PushSettingsPayload(plugins);
                }));
            }

            return;
        }

        if (pluginsOnly)
        {
            var pPayload = JsonConvert.SerializeObject(PluginToolsPayload(plugins));
            ActiveCoreWebView2?.ExecuteScriptAsync(
                $"(function(){{try{{var o={pPayload};if(typeof window.applyPluginTools==='function')window.applyPluginTools(o);}}catch(e){{}}}})();");
            return;
        }

        PushSettingsPayload(plugins);
    }

    /// <summary>
    /// Reads service codes, lists the plugin files in the install directory and lets VisibleRows
    /// filter them. It then builds a map from file name to full path, case-insensitive, where the
    /// last duplicate name wins. This map lets each row's icon be read from its own assembly.
    /// </summary>
    private async Task<List<PluginToolRow>> LoadPluginRowsAsync()
    {
        var services = await PluginToolCatalog.ReadServiceCodesAsync().ConfigureAwait(false);
        var disabled = _cfg.ConfigObject?.DisabledPlugins;
        var files = PluginToolCatalog.ListPluginFiles(PluginPaths.GetInstallDirectory());
        var rows = PluginToolCatalog.VisibleRows(files, services, disabled);
        var byFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in files)
        {
            byFile[Path.GetFileName(path)] = path;
        }

        foreach (PluginToolRow row in rows)
        {
            // A row id may have the form "file#suffix", and only the part before the first '#' is
            // the file name. For example, "Tools.dll#Export" looks up "Tools.dll". Rows with no
            // matching file keep IconSrc unset.
            string? dllKey = row.Id != null && row.Id.Contains('#') ? row.Id.Split('#')[0] : row.Id;
            if (dllKey != null && byFile.TryGetValue(dllKey, out string? dllPath))
            {
                row.IconSrc = PluginIconSrc(dllPath, row.Icon);
            }
        }

        return rows;
    }

    // Иконка плагина → data:png, перекрашенная в текущий акцент меню. Фолбэк на исходный PNG.
    private static string? PluginIconSrc(string dllPath, string iconFile)
    {
        // Returns null, which means no icon, when the resource cannot be read from the assembly.
        byte[]? raw = EmbeddedResourceResolver.TryReadEmbeddedBytes(dllPath, iconFile);
        if (raw == null)
        {
            return null;
        }

        byte[] bytes = MenuIconTint.TryAccentPng(raw, InitApp.CurrentMenuAccent()) ?? raw;
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Trims each entry and drops null or blank ones. Order and duplicates are kept.
    /// </summary>
    private static List<string> ReadStringList(JArray arr)
    {
        List<string> list = [];
        foreach (JToken tok in arr)
        {
            string? value = tok?.Value<string>();
            if (!string.IsNullOrWhiteSpace(value))
            {
                list.Add(value.Trim());
            }
        }

        return list;
    }

    /// <summary>
    /// A null list becomes an empty one. Each row is projected to the lower-case field names the
    /// page reads.
    /// </summary>
    private static List<object> PluginToolsPayload(List<PluginToolRow>? plugins) =>
        (plugins ?? []).Select(p => (object)new
        {
            id = p.Id,
            name = p.Name,
            enabled = p.Enabled,
            group = p.Group,
            iconSrc = p.IconSrc
        }).ToList();

    /// <param name="plugins">Заполняется вызывающим кодом до входа в UI-поток.</param>
    private void PushSettingsPayload(List<PluginToolRow>? plugins)
    {
        if (ActiveCoreWebView2 == null)
        {
            return;
        }

        bool viewCube;
        bool useFakeBg;
        string renderer;
        bool styleBarOn;
        string styleBarPlacement;
        int styleBarEdgeGap;
        bool viewportToolbarOn;
        List<PropertyStampSlotSettings> stampSlots;
        string stampPid;
        string stampVal;
        bool stampShowNames;
        bool debugLogOn;
        bool hoverOn;
        int hoverDwellPush;
        List<string> hoverIds;
        bool hoverShowNames;
        int hoverOpacityPush;
        int hoverEdgeGapPush;
        int hoverInnerPad;
        UiThemeSettings uiTheme;
        try
        {
            var ex = _cfg.ConfigObject;
            viewCube = ex?.Experimental?.ViewCubeEnabled ?? false;
            useFakeBg = ex?.Experimental?.UseFakeViewCubeBackground ?? false;
            renderer = ViewCubeRenderers.Normalize(ex?.Experimental?.ViewCubeRenderer);
            styleBarOn = ex?.Experimental?.VisualStyleBarEnabled ?? false;
            styleBarPlacement = VisualStyleBarPlacements.Normalize(ex?.Experimental?.VisualStyleBarPlacement);
            // Stored gaps outside 0–120 are clamped here as well, so the page never shows a value
            // the save path would reject. Dwell, opacity and padding are sent as stored.
            styleBarEdgeGap = ex?.Experimental?.VisualStyleBarEdgeGapPx ?? 45;
            if (styleBarEdgeGap < 0)
            {
                styleBarEdgeGap = 0;
            }

            if (styleBarEdgeGap > 120)
            {
                styleBarEdgeGap = 120;
            }

            viewportToolbarOn = ex?.Experimental?.ViewportToolbarEnabled ?? false;
            stampSlots = PropertyStampSettingsHelper.GetNormalizedSlots(ex?.Experimental);
            // The first slot supplies the single-slot fields. With no slots, the legacy stored id
            // is used, or the built-in workset property id when the open project declares it.
            stampPid = stampSlots.Count > 0 ? stampSlots[0].PropertyId : ResolveDisplayStampPropertyId(ex?.Experimental?.PropertyStampPropertyId);
            stampVal = stampSlots.Count > 0 ? stampSlots[0].SelectedValue : ex?.Experimental?.PropertyStampSelectedValue ?? string.Empty;
            stampShowNames = ex?.Experimental?.PropertyStampShowPropertyNames ?? false;
            debugLogOn = ex?.Experimental?.DebugLogging ?? false;
            hoverOn = ex?.Experimental?.HoverTooltipEnabled ?? false;
            hoverDwellPush = ex?.Experimental?.HoverDwellMs ?? 2000;
            hoverIds = ex?.Experimental?.HoverTooltipPropertyIds ?? [];
            hoverShowNames = ex?.Experimental?.HoverShowPropertyNames ?? true;
            hoverOpacityPush = ex?.Experimental?.HoverOpacityPercent ?? 95;
            hoverEdgeGapPush = ex?.Experimental?.HoverEdgeGapPx ?? 16;
            hoverInnerPad = ex?.Experimental?.HoverInnerPaddingPx ?? 12;
            uiTheme = ex?.UiTheme ?? new UiThemeSettings();
        }
        catch
        {
            viewCube = false;
            useFakeBg = false;
            renderer = "WebView2";
            styleBarOn = false;
            styleBarPlacement = "Bottom";
            styleBarEdgeGap = 45;
            viewportToolbarOn = false;
            stampSlots = [];
            stampPid = "";
            stampVal = "";
            stampShowNames = false;
            debugLogOn = false;
            hoverOn = false;
            hoverDwellPush = 2000;
            hoverIds = [];
            hoverShowNames = true;
            hoverOpacityPush = 95;
            hoverEdgeGapPush = 16;
            hoverInnerPad = 12;
            uiTheme = new UiThemeSettings();
        }

        // Keys are camelCase, matching the spelling the save path tries first. The payload also
        // carries the built-in theme presets, the saved themes, the current update channel and the
        // plugin tools.
        string json = JsonConvert.SerializeObject(new
        {
            viewCubeEnabled = viewCube,
            useFakeViewCubeBackground = useFakeBg,
            viewCubeRenderer = ViewCubeRenderers.Normalize(renderer),
            visualStyleBarEnabled = styleBarOn,
            visualStyleBarPlacement = styleBarPlacement,
            visualStyleBarEdgeGapPx = styleBarEdgeGap,
            viewportToolbarEnabled = viewportToolbarOn,
            propertyStampSlots = stampSlots.Select(s => new { propertyId = s.PropertyId, selectedValue = s.SelectedValue }).ToList(),
            propertyStampPropertyId = stampPid,
            propertyStampSelectedValue = stampVal,
            uiTheme = new
            {
                selectedId = uiTheme.SelectedId,
                selectedCloudId = uiTheme.SelectedCloudId,
                accentLight = uiTheme.AccentLight,
                accentDark = uiTheme.AccentDark,
                bgLight = uiTheme.BgLight,
                bgDark = uiTheme.BgDark,
                presets = UiThemePresets.All.Select(p => new { id = p.Id, accentLight = p.AccentLight, accentDark = p.AccentDark, bgLight = p.BgLight, bgDark = p.BgDark }).ToList(),
                saved = (uiTheme.Saved ?? [])
                    .Select(t => new { id = t.Id, name = t.Name, accentLight = t.AccentLight, accentDark = t.AccentDark, bgLight = t.BgLight, bgDark = t.BgDark }).ToList()
            },
            propertyStampShowPropertyNames = stampShowNames,
            debugLogging = debugLogOn,
            updatePreferredChannel = UpdateChannelStore.Read(),
            hoverTooltipEnabled = hoverOn,
            hoverDwellMs = hoverDwellPush,
            hoverTooltipPropertyIds = hoverIds,
            hoverShowPropertyNames = hoverShowNames,
            hoverOpacityPercent = hoverOpacityPush,
            hoverEdgeGapPx = hoverEdgeGapPush,
            hoverInnerPaddingPx = hoverInnerPad,
            pluginTools = PluginToolsPayload(plugins)
        });
        // The script calls applyHostSettings only when the page defines it, and swallows page
        // errors. The host therefore gets no signal that the page failed.
        ActiveCoreWebView2?.ExecuteScriptAsync(
            $"(function(){{try{{var o={json};if(typeof window.applyHostSettings==='function')window.applyHostSettings(o);}}catch(e){{}}}})();");
    }

    /// <summary>
    /// The catalog needs an open project. hasProject and items stay false and empty otherwise, or
    /// when an outer error occurs, and the payload is still sent. The builtIn descriptor is always
    /// included, with isRegistered false unless it was checked.
    /// </summary>
    private void PushPropertyCatalogToPage()
    {
        if (ActiveCoreWebView2 == null)
        {
            return;
        }

        List<object> items = [];
        bool hasProject = false;
        bool builtinRegistered = false;
        try
        {
            if (_renga != null && _renga.HasProject())
            {
                hasProject = true;
                var pm = _renga.Project?.PropertyManager;
                if (pm != null)
                {
                    builtinRegistered = App.IsBuiltInWorksetPropertyRegistered(pm);
                    var n = pm.PropertyCount;
                    List<CatalogItem> tmp = new(n);
                    for (int i = 0; i < n; i++)
                    {
                        // A property that fails to read, or has a blank id, is skipped by itself
                        // so that one bad entry does not empty the whole catalog.
                        try
                        {
                            // Ids are normalized to the same lower-case GUID form that the
                            // settings use, so the page can match catalog entries against stamp
                            // slots.
                            string pid = NormalizePropertyId(pm.GetPropertyIdS(i));
                            if (string.IsNullOrWhiteSpace(pid))
                            {
                                continue;
                            }

                            string nm = pm.GetPropertyNameS(pid);
                            var pt = pm.GetPropertyTypeS(pid);
                            tmp.Add(new CatalogItem(pid, nm ?? string.Empty, pt.ToString()));
                        }
                        catch (Exception exIt)
                        {
                            Logger.Debug(exIt, "PropertyCatalog: skip property at index {Idx}", i);
                        }
                    }

                    // Sorted by display name using the current culture and ignoring case.
                    items = tmp
                        .OrderBy(ci => ci.name, StringComparer.CurrentCultureIgnoreCase)
                        .Cast<object>()
                        .ToList();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "PushPropertyCatalogToPage");
        }

        var payload = JsonConvert.SerializeObject(new
        {
            hasProject,
            items,
            builtIn =
                new
                {
                    propertyId = NormalizePropertyId(App.BuiltInWorksetPropertyId),
                    name = "ZRT-Утилиты-Набор",
                    isRegistered = builtinRegistered
                }
        });
        ActiveCoreWebView2.ExecuteScriptAsync(
            $"(function(){{try{{var o={payload};if(typeof window.applyPropertyCatalog==='function')window.applyPropertyCatalog(o);}}catch(e){{}}}})();");
    }

    /// <summary>
    /// Needs an open project and a working App connection in plugin mode.
    /// TryEnsureBuiltInWorksetProperty may replace pid through ref, and that id is used from here
    /// on. Each failure sends a message to the page and ends early.
    /// </summary>
    private void HandleEnsureBuiltInWorksetProperty()
    {
        string pid = App.BuiltInWorksetPropertyId;
        string msg;
        bool ok = false;
        try
        {
            if (_renga == null || !_renga.HasProject())
            {
                msg = "Откройте проект в Renga.";
                PushBuiltInWorksetResult(ok, pid, msg);
                return;
            }

            var app = new App();
            if (!app.Open(new OpenParam { Mode = OpenMode.Plugin, Param = _renga }))
            {
                msg = "Не удалось подключиться к Renga.";
                PushBuiltInWorksetResult(ok, pid, msg);
                return;
            }

            if (!app.TryEnsureBuiltInWorksetProperty(ref pid))
            {
                msg = "Не удалось создать или обновить свойство «ZRT-Утилиты-Набор».";
                PushBuiltInWorksetResult(ok, pid, msg);
                return;
            }

            ok = true;
            msg = "Свойство «ZRT-Утилиты-Набор» готово к использованию в штампе.";
            // The default stamp value is the first built-in label, or an empty string when there
            // are no labels.
            string defaultValue = App.BuiltInWorksetDefaultLabels.Length > 0
                ? App.BuiltInWorksetDefaultLabels[0]
                : string.Empty;
            List<PropertyStampSlotSettings> slots = PropertyStampSettingsHelper.GetNormalizedSlots(_cfg.ConfigObject?.Experimental);
            bool hasSlot = slots.Any(s => string.Equals(s.PropertyId, pid, StringComparison.OrdinalIgnoreCase));
            // A slot is added only when the property is not already in the list and the list holds
            // fewer than MaxSlots. With a full list, the slots stay unchanged but success is still
            // reported.
            if (!hasSlot && slots.Count < PropertyStampSettingsHelper.MaxSlots)
            {
                slots.Add(new PropertyStampSlotSettings
                {
                    PropertyId = pid,
                    SelectedValue = defaultValue
                });
            }
            else if (hasSlot)
            {
                // An existing slot for the property keeps its chosen value. Only an empty value is
                // filled with the default.
                foreach (PropertyStampSlotSettings s in slots)
                {
                    if (string.Equals(s.PropertyId, pid, StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrWhiteSpace(s.SelectedValue))
                    {
                        s.SelectedValue = defaultValue;
                    }
                }
            }

            // The same helper as the save path turns the slot list into configuration keys.
            Dictionary<string, object?> updates = PropertyStampSettingsHelper.BuildLegacySyncValues(slots);
            _cfg.SetValues(updates);
            // The broker message always reports the default value as the single-slot selection,
            // even when an existing slot kept a different value.
            _broker.Publish(new Message(
                "renga/settings/changed",
                JsonConvert.SerializeObject(new { experimental = new { propertyStampSlots = slots, propertyStampPropertyId = pid, propertyStampSelectedValue = defaultValue } })));
            // The order is result, then catalog, then settings. The page first gets the outcome,
            // then sees isRegistered change, then receives the updated slots.
            PushBuiltInWorksetResult(ok, pid, msg, defaultValue);
            PushPropertyCatalogToPage();
            PushSettingsToPage();
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "HandleEnsureBuiltInWorksetProperty");
            // pid may already hold the id returned by TryEnsureBuiltInWorksetProperty when the
            // failure happens.
            msg = "Ошибка при создании свойства.";
            PushBuiltInWorksetResult(false, pid, msg);
        }
    }

    /// <summary>
    /// defaultValue is serialized as null on the failure paths, which never pass it.
    /// </summary>
    private void PushBuiltInWorksetResult(bool ok, string propertyId, string message, string? defaultValue = null)
    {
        if (ActiveCoreWebView2 == null)
        {
            return;
        }

        var payload = JsonConvert.SerializeObject(new
        {
            ok,
            propertyId,
            message,
            defaultValue
        });
        ActiveCoreWebView2.ExecuteScriptAsync(
            $"(function(){{try{{var o={payload};if(typeof window.onBuiltInWorksetPropertyResult==='function')window.onBuiltInWorksetPropertyResult(o);}}catch(e){{}}}})();");
    }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The parameter names are lower-case, so serialized catalog entries have the keys id, name and
    /// type that the page reads.
    /// </summary>
    private sealed record CatalogItem(string id, string name, string type);

    /// <summary>
    /// The camelCase key is tried first, and an explicit JSON null counts as missing. Strings such
    /// as "true" convert to a bool. Other strings throw, and the dispatcher's catch then drops the
    /// entire save.
    /// </summary>
    private static bool ReadOptionalBool(JToken ex, string camel, string pascal, bool existing)
    {
        var t = ex[camel] ?? ex[pascal];
        if (t == null || t.Type == JTokenType.Null)
        {
            return existing;
        }

        return t.Value<bool>();
    }

    /// <summary>
    /// A missing or null slot array keeps the stored slots. A non-empty parsed array takes its
    /// selected values from the stored slots. An empty one falls back to the single legacy id, and
    /// a blank legacy id returns an empty list, which clears the slots.
    /// </summary>
    private static List<PropertyStampSlotSettings> ReadStampSlotsFromSavePayload(JToken ex, ExperimentalSettings? existing)
    {
        var arr = ex["propertyStampSlots"] ?? ex["PropertyStampSlots"];
        if (arr == null || arr.Type == JTokenType.Null)
        {
            return PropertyStampSettingsHelper.GetNormalizedSlots(existing);
        }

        var parsed = ParseStampSlotsFromToken(arr);
        if (parsed.Count > 0)
        {
            ApplyStoredStampSelectedValues(parsed, existing);
            return parsed;
        }

        var legacyPid = ex["propertyStampPropertyId"]?.Value<string>() ?? ex["PropertyStampPropertyId"]?.Value<string>();
        string normalized = NormalizePropertyId(legacyPid);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return parsed;
        }

        parsed.Add(new PropertyStampSlotSettings
        {
            PropertyId = normalized,
            SelectedValue = FindStoredStampSelectedValue(existing, normalized)
        });

        return parsed;
    }

    /// <summary>
    /// Selected values in the payload are not used. Each slot takes the value stored for the same
    /// id, and an id that was not stored before gets an empty string.
    /// </summary>
    private static void ApplyStoredStampSelectedValues(List<PropertyStampSlotSettings> slots, ExperimentalSettings? existing)
    {
        foreach (PropertyStampSlotSettings slot in slots)
        {
            slot.SelectedValue = FindStoredStampSelectedValue(existing, slot.PropertyId);
        }
    }

    /// <summary>
    /// Both sides are normalized before the ordinal comparison, so "{ABC}" and "abc" match when
    /// both parse as the same GUID.
    /// </summary>
    private static string FindStoredStampSelectedValue(ExperimentalSettings? existing, string propertyId)
    {
        string key = NormalizePropertyId(propertyId);
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        foreach (PropertyStampSlotSettings slot in PropertyStampSettingsHelper.GetNormalizedSlots(existing))
        {
            if (string.Equals(NormalizePropertyId(slot.PropertyId), key, StringComparison.Ordinal))
            {
                return slot.SelectedValue ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A token that is not an array yields an empty list. Parsing stops once MaxSlots ids have been
    /// accepted. Blank ids are skipped, and for duplicates compared case-insensitively the first
    /// one wins. The selected value is not read here.
    /// </summary>
    private static List<PropertyStampSlotSettings> ParseStampSlotsFromToken(JToken token)
    {
        List<PropertyStampSlotSettings> list = [];
        if (token is not JArray arr)
        {
            return list;
        }

        foreach (JToken? item in arr)
        {
            if (list.Count >= PropertyStampSettingsHelper.MaxSlots)
            {
                break;
            }

            string? pidRaw = item?["propertyId"]?.Value<string>() ?? item?["PropertyId"]?.Value<string>();
            string propertyId = NormalizePropertyId(pidRaw);
            if (string.IsNullOrWhiteSpace(propertyId))
            {
                continue;
            }

            if (list.Any(s => string.Equals(s.PropertyId, propertyId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            list.Add(new PropertyStampSlotSettings
            {
                PropertyId = propertyId
            });
        }

        return list;
    }

    /// <summary>
    /// Joins the theme id and the four colours with '|'. A null theme gives an empty string, so two
    /// missing themes compare as equal.
    /// </summary>
    private static string BuildUiThemeFingerprint(UiThemeSettings? t) =>
        t == null ? string.Empty : string.Join('|', t.SelectedId, t.AccentLight, t.AccentDark, t.BgLight, t.BgDark);

    /// <summary>
    /// Looks for the theme under experimental first and then at the root, trying camelCase then
    /// PascalCase at each place. If it is missing or not an object, the current theme object is
    /// returned as it is.
    /// </summary>
    private static UiThemeSettings ReadUiThemeFromSavePayload(JToken root, UiThemeSettings? current)
    {
        var cur = current ?? new UiThemeSettings();
        var exT = root?["experimental"] ?? root?["Experimental"];
        var u = exT?["uiTheme"] ?? exT?["UiTheme"] ?? root?["uiTheme"] ?? root?["UiTheme"];
        Logger.Debug("[theme] save payload: uiTheme node {Found}; experimental={Exp}", u != null, exT != null);
        if (u == null || u.Type != JTokenType.Object)
        {
            // Payload без темы — сохраняем текущую, а не сбрасываем в дефолт.
            Logger.Warn("[theme] save payload без uiTheme — тема не сохранится, останется прежняя");
            return cur;
        }

        // The saved list in the payload replaces the stored list completely, so a theme object
        // without "saved" clears it. Entries need a non-blank id and name, and their colours pass
        // through ReadColor.
        List<UiThemeSavedTheme> saved = [];
        var savedArr = u["saved"] ?? u["Saved"];
        if (savedArr is JArray arr)
        {
            foreach (var item in arr)
            {
                if (item == null || item.Type != JTokenType.Object)
                {
                    continue;
                }

                var id = item["id"]?.Value<string>() ?? item["Id"]?.Value<string>();
                var name = item["name"]?.Value<string>() ?? item["Name"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                saved.Add(new UiThemeSavedTheme
                {
                    Id = id.Trim(),
                    Name = name.Trim(),
                    AccentLight = ReadColor(item, "accentLight", "AccentLight"),
                    AccentDark = ReadColor(item, "accentDark", "AccentDark"),
                    BgLight = ReadColor(item, "bgLight", "BgLight"),
                    BgDark = ReadColor(item, "bgDark", "BgDark")
                });
            }
        }

        // Top-level colours are not normalized. They fall back to the current value only when both
        // key spellings are missing.
        return new UiThemeSettings
        {
            SelectedId = u["selectedId"]?.Value<string>() ?? u["SelectedId"]?.Value<string>() ?? cur.SelectedId,
            SelectedCloudId = u["selectedCloudId"]?.Value<string>() ?? u["SelectedCloudId"]?.Value<string>() ?? cur.SelectedCloudId,
            AccentLight = ReadColorOrFallback(u, "accentLight", "AccentLight", cur.AccentLight),
            AccentDark = ReadColorOrFallback(u, "accentDark", "AccentDark", cur.AccentDark),
            BgLight = ReadColorOrFallback(u, "bgLight", "BgLight", cur.BgLight),
            BgDark = ReadColorOrFallback(u, "bgDark", "BgDark", cur.BgDark),
            Saved = saved
        };
    }

    private static string DescribeUiTheme(UiThemeSettings t) =>
        $"id={t.SelectedId} accent={t.AccentLight}/{t.AccentDark} bg={t.BgLight}/{t.BgDark} saved={t.Saved?.Count ?? 0}";

    /// <summary>
    /// An empty string counts as present and is returned. Only missing keys reach the fallback.
    /// </summary>
    private static string ReadColorOrFallback(JToken node, string camel, string pascal, string fallback)
    {
        return node[camel]?.Value<string>() ?? node[pascal]?.Value<string>() ?? fallback;
    }

    /// <summary>
    /// Expands the short form, so "#a1c" becomes "#aa11cc". A seven-character value starting with
    /// '#' is kept unchanged. Anything else becomes empty. Hex digits are not validated and letter
    /// case is not changed.
    /// </summary>
    private static string ReadColor(JToken node, string camel, string pascal)
    {
        string v = ReadColorOrFallback(node, camel, pascal, string.Empty).Trim();
        if (v.Length == 4 && v.StartsWith("#"))
        {
            return $"#{v[1]}{v[1]}{v[2]}{v[2]}{v[3]}{v[3]}";
        }

        if (v.Length == 7 && v.StartsWith("#"))
        {
            return v;
        }

        return string.Empty;
    }

    /// <summary>
    /// Trims whitespace and braces. A GUID then becomes lower-case "D" form, so
    /// "{1B4E28BA-2FA1-11D2-883F-0016D3CCA427}" becomes "1b4e28ba-2fa1-11d2-883f-0016d3cca427". Any
    /// other text is returned trimmed.
    /// </summary>
    private static string NormalizePropertyId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        string trimmed = id.Trim().Trim('{', '}');
        return Guid.TryParse(trimmed, out Guid g) ? g.ToString("D").ToLowerInvariant() : trimmed;
    }

    /// <summary>
    /// Свойство в штампе: запись из настроек или «ZRT-Утилиты-Набор», если оно объявлено в проекте.
    /// </summary>
    private string ResolveDisplayStampPropertyId(string? configured)
    {
        // A configured id always wins. The project's property manager is checked only when nothing
        // is configured.
        var w = NormalizePropertyId(configured);
        if (!string.IsNullOrWhiteSpace(w))
        {
            return w;
        }

        try
        {
            if (_renga != null && _renga.HasProject())
            {
                var pm = _renga.Project?.PropertyManager;
                if (App.IsBuiltInWorksetPropertyRegistered(pm))
                {
                    return NormalizePropertyId(App.BuiltInWorksetPropertyId);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "ResolveDisplayStampPropertyId");
        }

        return string.Empty;
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context, so the pushes that follow normally run
    /// on the UI thread. The last auth is remembered only when PublishAuthSuccess returns true. A
    /// cancelled login sends nothing to the page.
    /// </summary>
    private async Task RunZigguratLoginAsync()
    {
        try
        {
            await _zigguratSession.LoginWithBrowserAsync().ConfigureAwait(true);
            if (Telemetry.PublishAuthSuccess(_broker, "Host", "desktop_loopback", "host_settings"))
            {
                Velveren.Common.ZigguratDesktopSession.Instance.RememberLastAuth("host_settings", "desktop_loopback");
            }

            PublishZigguratSessionChanged();
            PushZigguratSessionToPage();
        }
        catch (OperationCanceledException)
        {
            // пользователь закрыл окно входа
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Ziggurat login failed");
            PushZigguratError(ex.Message);
        }
    }

    /// <summary>
    /// Unlike login, cancellation is not handled separately, so it is reported to the page as an
    /// error.
    /// </summary>
    private async Task RunZigguratLogoutAsync()
    {
        try
        {
            await _zigguratSession.LogoutAsync().ConfigureAwait(true);
            PublishZigguratSessionChanged();
            PushZigguratSessionToPage();
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Ziggurat logout failed");
            PushZigguratError(ex.Message);
        }
    }

    /// <summary>
    /// The payload is an empty JSON object. The message only signals that the session changed.
    /// </summary>
    private void PublishZigguratSessionChanged()
    {
        _broker.Publish(new Message("ziggurat/session/changed", "{}"));
    }

    /// <summary>
    /// Organizations are refreshed only for a logged-in session. If the refresh fails, it is logged
    /// at debug level and the old snapshot is still pushed.
    /// </summary>
    private async Task PushZigguratSessionAfterRefreshAsync()
    {
        try
        {
            if (_zigguratSession.IsLoggedIn)
            {
                await _zigguratSession.RefreshOrganizationsFromApiAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Ziggurat organizations refresh before host settings push");
        }

        PushZigguratSessionToPage();
    }

    private void PushZigguratError(string message)
    {
        // Posts itself back to the UI thread, because it can be called after an await that
        // completed elsewhere.
        if (InvokeRequired)
        {
            if (!IsDisposed)
            {
                BeginInvoke(() => PushZigguratError(message));
            }

            return;
        }

        if (ActiveCoreWebView2 == null)
        {
            return;
        }

        string json = JsonConvert.SerializeObject(new { message });
        ActiveCoreWebView2.ExecuteScriptAsync(
            $"(function(){{try{{if(typeof window.onZigguratSessionError==='function')window.onZigguratSessionError({json});}}catch(e){{}}}})();");
    }

    private void PushZigguratSessionToPage()
    {
        if (InvokeRequired)
        {
            if (!IsDisposed)
            {
                BeginInvoke(PushZigguratSessionToPage);
            }

            return;
        }

        if (ActiveCoreWebView2 == null)
        {
            return;
        }

        // Snapshot is read once, so login, name and organizations come from the same state.
        // IsLoggedIn is read separately. Null organizations are sent as null.
        var snap = _zigguratSession.Snapshot;
        bool loggedIn = _zigguratSession.IsLoggedIn;
        string login = snap.Login;
        string displayName = snap.DisplayName;
        string? activeOrgId = snap.ActiveOrganizationId?.ToString("D");
        var orgs = snap.Organizations?.Select(x => new
        {
            id = x.OrganizationId.ToString("D"),
            name = x.Name,
            role = x.Role
        }).ToList();

        string json = JsonConvert.SerializeObject(new
        {
            loggedIn,
            login,
            displayName,
            activeOrganizationId = activeOrgId,
            organizations = orgs
        });
        ActiveCoreWebView2.ExecuteScriptAsync(
            $"(function(){{try{{if(typeof window.applyZigguratSession==='function')window.applyZigguratSession({json});}}catch(e){{}}}})();");
    }

    // ── Облачные темы сообщества ──

    private ThemeCloudSettingsHelper ThemeCloud => new ThemeCloudSettingsHelper(null);

    /// <summary>
    /// Success goes to applyCommunityThemes. Errors go to onCommunityThemesError with the exception
    /// message.
    /// </summary>
    private async Task HandleListCommunityThemesAsync()
    {
        try
        {
            var themes = await ThemeCloud.ListAsync().ConfigureAwait(true);
            PushCommunityThemesToPage(themes);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Community themes list failed");
            PushToPage("onCommunityThemesError", new { message = ex.Message });
        }
    }

    private async Task HandleSaveCommunityThemeAsync(JToken tok)
    {
        try
        {
            // ColorsBody builds one object from the four colour fields, and CreateAsync sends it
            // together with the display name.
            var colors = ThemeCloudSettingsHelper.ColorsBody(
                tok["accentLight"]?.Value<string>(), tok["accentDark"]?.Value<string>(),
                tok["bgLight"]?.Value<string>(), tok["bgDark"]?.Value<string>());
            var saved = await ThemeCloud.CreateAsync(tok["displayName"]?.Value<string>(), colors).ConfigureAwait(true);
            PushToPage("onCommunityThemeSaved", saved);

            // The re-list catches its own errors, so the outer catch only reports create failures.
            await HandleListCommunityThemesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Community theme publish failed");
            PushToPage("onCommunityThemesError", new { message = ex.Message });
        }
    }

    /// <summary>
    /// Fetches the full theme by id and hands it to the page. No configuration is written here.
    /// </summary>
    private async Task HandleApplyCommunityThemeAsync(JToken tok)
    {
        try
        {
            var full = await ThemeCloud.GetAsync(tok["id"]?.Value<string>()).ConfigureAwait(true);
            PushToPage("applyCommunityTheme", full);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Community theme apply failed");
            PushToPage("onCommunityThemesError", new { message = ex.Message });
        }
    }

    private async Task HandleDeleteCommunityThemeAsync(JToken tok)
    {
        try
        {
            // The page gets no separate delete confirmation. The refreshed list it receives serves
            // as the result.
            await ThemeCloud.DeleteAsync(tok["id"]?.Value<string>()).ConfigureAwait(true);
            await HandleListCommunityThemesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Community theme delete failed");
            PushToPage("onCommunityThemesError", new { message = ex.Message });
        }
    }

    private async Task HandleUpdateCommunityThemeAsync(JToken tok)
    {
        try
        {
            var id = tok["id"]?.Value<string>();
            var colors = ThemeCloudSettingsHelper.ColorsBody(
                tok["accentLight"]?.Value<string>(), tok["accentDark"]?.Value<string>(),
                tok["bgLight"]?.Value<string>(), tok["bgDark"]?.Value<string>());

            var saved = await ThemeCloud.UpdateColorsAsync(id, colors).ConfigureAwait(true);

            // В ответ подкладываем тот же объект цветов, что ушёл на сервер.
            saved["colors"] = colors;
            await HandleListCommunityThemesAsync().ConfigureAwait(true);
            PushToPage("onCommunityThemeUpdated", saved);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Community theme update failed");
            PushToPage("onCommunityThemesError", new { message = ex.Message });
        }
    }

    private async Task HandleRenameCommunityThemeAsync(JToken tok)
    {
        try
        {
            var id = tok["id"]?.Value<string>();
            var displayName = tok["displayName"]?.Value<string>();
            // As with update, the refreshed list is pushed before onCommunityThemeRenamed.
            var saved = await ThemeCloud.RenameAsync(id, displayName).ConfigureAwait(true);

            await HandleListCommunityThemesAsync().ConfigureAwait(true);
            PushToPage("onCommunityThemeRenamed", saved);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Community theme rename failed");
            PushToPage("onCommunityThemesError", new { message = ex.Message });
        }
    }

    private async Task HandleLoadCommunityThemeColorsAsync(JToken tok)
    {
        try
        {
            // A missing or non-array "ids" value passes null to ColorsByIdAsync. The result map is
            // wrapped as { colors } for the page.
            string[]? ids = (tok["ids"] as JArray)?.Select(x => x.Value<string>()!).ToArray();
            var map = await ThemeCloud.ColorsByIdAsync(ids).ConfigureAwait(true);
            PushToPage("applyCommunityThemeColors", new { colors = map });
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Community theme colours failed");
            PushToPage("onCommunityThemesError", new { message = ex.Message });
        }
    }

    private void PushCommunityThemesToPage(JArray themes)
    {
        PushToPage("applyCommunityThemes", new { themes });
    }

    /// <summary>
    /// Posts itself back to the UI thread when needed. fn is placed into the script as is, so it
    /// must be a plain function name, and every caller here passes a literal.
    /// </summary>
    private void PushToPage(string fn, object payload)
    {
        if (InvokeRequired)
        {
            if (!IsDisposed) BeginInvoke(() => PushToPage(fn, payload));
            return;
        }

        if (ActiveCoreWebView2 == null) return;

        string json = JsonConvert.SerializeObject(payload);
        ActiveCoreWebView2.ExecuteScriptAsync(
            $"(function(){{try{{if(typeof window.{fn}==='function')window.{fn}({json});}}catch(e){{}}}})();");
    }

    /// <summary>
    /// Sets the default size to 560×680 with manual positioning. Because LoadWindowProperty runs
    /// after this, stored window properties override these defaults.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(560, 680);
        Margin = new Padding(2);
        Name = "HostSettingsWeb";
        StartPosition = FormStartPosition.Manual;
        Text = "Настройки";
        ResumeLayout(false);
    }
}
