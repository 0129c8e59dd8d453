/*
 * Builds WebView2 environments for viewport overlay hosts, each keyed by a profile name under a
 * per-user data folder. CreateForProfileAsync creates the profile directory and deletes leftover
 * per-PID sibling directories whose owning process is gone. It then hands off to
 * CreateWithPidFallbackAsync, which sets the background environment variable and tries the shared
 * profile, retrying in a directory suffixed with the current process id. Once a control's
 * CoreWebView2 exists, ApplyHostPolicy and ApplyFixedContentScale pin zoom and hook accelerator
 * keys, while the color and DPI members forward to ViewportCompositingColor.
 */
using Velveren.Common;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NLog;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace RenteVo.ViewportOverlay;

/// <summary>Shared WebView2 profile + PID fallback for viewport overlay hosts.</summary>
internal static class OverlayWebViewEnvironment
{
    /// <summary>
    /// Suppress Microsoft's Breakpad crash reporter for the pre-release host.
    /// </summary>
    public const string DisableCrashReporterArgs = "--disable-crash-reporter --disable-breakpad";

    /// <summary>
    /// Profile names for CreateForProfileAsync; each name gets its own directory and its own set of
    /// per-PID fallback directories.
    /// </summary>
    public const string ProfileCube = "cube";
    public const string ProfileStyle = "style";
    public const string ProfileStamp = "stamp";

    /// <summary>
    /// Read and written by EnsureTransparentDefaultBackgroundEnv, which compares it
    /// case-insensitively, so an existing value differing only in letter case is left untouched.
    /// </summary>
    public const string TransparentDefaultBackgroundColorHex = "00FFFFFF";
    public const string DefaultBackgroundColorEnvName = "WEBVIEW2_DEFAULT_BACKGROUND_COLOR";

    /// <summary>
    /// Each call returns a new options object carrying the crash-reporter flags plus the disabled
    /// HideCursorWhileTyping feature.
    /// </summary>
    public static CoreWebView2EnvironmentOptions CreateOptions() =>
        new(DisableCrashReporterArgs + " --disable-features=HideCursorWhileTyping");

    public static string ResolveProfilePath(string profileName) =>
        PluginPaths.GetUserDataPath(Path.Combine("webview", "overlay", profileName));

    /// <summary>
    /// Example: profile "cube" in process 4242 yields webview/overlay/cube-pid-4242, the name
    /// CleanupOrphanedPidProfiles later parses back to 4242.
    /// </summary>
    public static string ResolvePidFallbackPath(string profileName) =>
        PluginPaths.GetUserDataPath(Path.Combine("webview", "overlay", $"{profileName}-pid-{Environment.ProcessId}"));

    /// <summary>
    /// Ensures the current process environment sets <see cref="DefaultBackgroundColorEnvName"/>
    /// to <see cref="TransparentDefaultBackgroundColorHex"/>, so that the Edge process hosting
    /// the overlay's WebView environment inherits a transparent default background.
    /// Called on every path that constructs a <see cref="CoreWebView2Environment"/>
    /// for an overlay host.
    /// </summary>
    public static void EnsureTransparentDefaultBackgroundEnv(Logger? logger = null)
    {
        var log = logger ?? LogManager.GetCurrentClassLogger();
        try
        {
            string? existing = Environment.GetEnvironmentVariable(DefaultBackgroundColorEnvName);
            // A null or different value falls through and is overwritten.
            if (string.Equals(existing, TransparentDefaultBackgroundColorHex, StringComparison.OrdinalIgnoreCase))
                return;
            Environment.SetEnvironmentVariable(DefaultBackgroundColorEnvName, TransparentDefaultBackgroundColorHex);
            log.Debug("[OverlayWebView] Set {Env}={Value} (prev={Prev})",
                DefaultBackgroundColorEnvName, TransparentDefaultBackgroundColorHex, existing ?? "<null>");
        }
        catch (Exception ex)
        {
            // Failure is only logged, so the caller goes on creating the environment without the
            // variable.
            log.Warn(ex, "[OverlayWebView] Failed to set {Env}", DefaultBackgroundColorEnvName);
        }
    }

    public static CoreWebView2Controller? TryGetCoreWebView2Controller(WebView2 webView)
        => OverlayScale.TryGetController(webView);

    public static async Task<CoreWebView2Environment> CreateForProfileAsync(
        string profileName,
        Logger logger,
        string failContext)
    {
        string envPath = ResolveProfilePath(profileName);
        // A failed create is only logged; CoreWebView2Environment.CreateAsync may then fail and
        // trigger the per-PID fallback.
        try { Directory.CreateDirectory(envPath); }
        catch (Exception ex) { logger.Warn(ex, "{Context} WebView2 profile directory create failed: {Path}", failContext, envPath); }

        // The parent directory is where the sibling per-PID directories live, so cleanup scans it.
        string parentDir = Path.GetDirectoryName(envPath)!;
        // Runs before creation; this process's own fallback directory survives because its PID is
        // alive.
        CleanupOrphanedPidProfiles(parentDir, $"{profileName}-pid-", logger);

        return await CreateWithPidFallbackAsync(envPath, ResolvePidFallbackPath(profileName), logger, failContext)
            .ConfigureAwait(true);
    }

    public static async Task<CoreWebView2Environment> CreateWithPidFallbackAsync(
        string envPath, string pidFallbackPath, Logger logger, string failContext)
    {
        EnsureTransparentDefaultBackgroundEnv(logger);

        var options = CreateOptions();
        try
        {
            // ConfigureAwait(true) resumes on the caller's synchronization context rather than a
            // pool thread.
            return await CoreWebView2Environment.CreateAsync(null, envPath, options).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            logger.Warn(ex, "{Context} WebView2 profile create failed at {Path}; falling back to per-PID profile", failContext, envPath);
            // The fallback reuses the same options and is not guarded, so its exception propagates
            // to the caller.
            return await CoreWebView2Environment.CreateAsync(null, pidFallbackPath, options).ConfigureAwait(true);
        }
    }

    private static void CleanupOrphanedPidProfiles(string parentDir, string prefix, Logger logger)
    {
        try
        {
            if (string.IsNullOrEmpty(parentDir) || !Directory.Exists(parentDir)) return;
            foreach (string dir in Directory.EnumerateDirectories(parentDir, prefix + "*"))
            {
                string? name = Path.GetFileName(dir);
                // Re-checks the prefix case-insensitively on the bare directory name before
                // parsing the suffix.
                if (name is null || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                // Prefix "cube-pid-" on "cube-pid-4242" leaves "4242"; a non-numeric suffix such
                // as "cube-pid-old" is skipped and kept.
                if (!int.TryParse(name.AsSpan(prefix.Length), out int owningPid)) continue;
                // A live process that happens to reuse the same id also keeps the directory.
                if (IsProcessAlive(owningPid)) continue;

                try
                {
                    // A failed delete is logged at debug level and the loop moves on to the next
                    // directory.
                    Directory.Delete(dir, recursive: true);
                    logger.Info("Removed orphaned overlay WebView2 profile: {Path}", dir);
                }
                catch (Exception ex) { logger.Debug(ex, "Failed to remove orphaned overlay profile: {Path}", dir); }
            }
        }
        catch (Exception ex) { logger.Debug(ex, "CleanupOrphanedPidProfiles"); }
    }

    private static bool IsProcessAlive(int pid)
    {
        // Non-positive ids count as dead, so a directory like "cube-pid-0" is deleted.
        if (pid <= 0) return false;
        try
        {
            // GetProcessById throws when no such process exists, which the catch turns into false.
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch { return false; }
    }

    public static void ApplyFixedContentScale(WebView2 webView)
    {
        // Disposed or null controls are ignored; otherwise zoom is forced back to 100% each call.
        if (webView is null || webView.IsDisposed) return;
        try { webView.ZoomFactor = 1.0; }
        catch (Exception ex) { LogManager.GetCurrentClassLogger().Debug(ex, "OverlayWebViewEnvironment ApplyFixedContentScale"); }
    }

    /// <summary>Apply host settings, disable zoom and suppress Release DevTools accelerators.</summary>
    public static void ApplyHostPolicy(WebView2 webView)
    {
        // Does nothing until CoreWebView2 has been initialized on the control.
        if (webView?.CoreWebView2 is null || webView.IsDisposed) return;
        WebView2PluginEnvironment.ApplyHostSettings(webView.CoreWebView2);
        try
        {
            // Kept in its own try so a settings failure still lets the accelerator hook below run.
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
        }
        catch (Exception ex)
        {
            LogManager.GetCurrentClassLogger().Debug(ex, "OverlayWebViewEnvironment zoom policy");
        }

        // Passes the static handler field, so every hooked view shares one delegate instance.
        WebView2PluginEnvironment.TryHookAcceleratorKeyPressed(webView, SuppressReleaseDevTools);
    }

    /// <summary>
    /// Returns the DPI of the monitor hosting the given HWND.
    /// </summary>
    public static uint GetWindowDpi(IntPtr hwnd)
        => ViewportCompositingColor.GetWindowDpi(hwnd);

    /// <summary>
    /// Compensates a canonical sRGB color for viewport compositing on the host display.
    /// </summary>
    public static Color CompensateForViewportCompositing(Color canonical, IntPtr hwnd)
        => ViewportCompositingColor.CompensateForViewportCompositing(canonical, hwnd);

    /// <summary>
    /// Compensates the colors of <paramref name="theme"/> for the host display.
    /// </summary>
    public static object? CompensateThemeForDisplay(object? theme, IntPtr hwnd)
        => ViewportCompositingColor.CompensateThemeForDisplay(theme, hwnd);

    public static object? CompensateThemeInState(object? state, IntPtr hwnd)
        => ViewportCompositingColor.CompensateThemeInState(state, hwnd);

    /// <summary>
    /// Created once as a static lambda that captures nothing.
    /// </summary>
    private static readonly EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> SuppressReleaseDevTools =
        static (_, e) => WebView2PluginEnvironment.TrySuppressReleaseDevToolsAccelerator(e);
}
