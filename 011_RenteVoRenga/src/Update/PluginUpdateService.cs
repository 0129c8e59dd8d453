/*
 * Checks a JSON update catalog over HTTP and compares its product version with the installed one.
 * On request it downloads the chosen artifact, checks its SHA-256 and hands it to an import bridge
 * that restarts Renga after exit. Background work runs on thread-pool tasks, and every UI step is
 * sent to the STA control through PostToSta. One int guard, taken with TryBeginWork and released
 * with EndWork, keeps manual checks, channel switches and downloads from overlapping; every
 * finishing path releases it except the successful hand-off to the restart. StartBackgroundCheck
 * must run first: it publishes the instance for SwitchChannelAndInstall, queues startup notices
 * and pending-update handling, and starts the silent probe.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velveren.Common;
using NLog;

namespace RenteVo.Renga.Update;

/// <summary>
/// Проверка обновлений при запуске и по кнопке в меню.
/// Обновление скачивается и применяется с перезапуском Renga.
/// </summary>
internal sealed class PluginUpdateService
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// One client shared by every probe and download in the process, built by CreateHttpClient with
    /// a 15-second timeout and a fixed User-Agent.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    /// <summary>
    /// HKLM subkey, opened read-only by ReadRegistryValue, from which the Version and InstallerKind
    /// values are read.
    /// </summary>
    private const string RegistryPath = @"Software\Ziqqurat\Obnobex BIM Lab";

    private readonly global::Renga.IApplication _rengaApp;
    private readonly global::Renga.IUI _ui;
    /// <summary>
    /// Control whose thread owns the UI; PostToSta sends work to it from background tasks, and once
    /// it is disposed any posted work is dropped.
    /// </summary>
    private readonly Control _staControl;

    /// <summary>
    /// Set only after a successful registration, so a failed RegisterMenuAction can be retried
    /// later by ApplyUpdateAvailableUi.
    /// </summary>
    private bool _updateToolRegistered;
    /// <summary>
    /// Latest catalog result, together with the two fields below; background tasks and STA handlers
    /// both write it, and ApplyUpdateAvailableUi, BuildUpdateConfirmText and the download path read
    /// it.
    /// </summary>
    private InstallersManifest? _manifest;
    private InstallerArtifact? _artifact;
    private string? _artifactUrl;
    /// <summary>
    /// Latches the switch to the "update available" menu so it happens once;
    /// SwitchChannelAndInstall clears it so a result from the new channel can switch the menu
    /// again.
    /// </summary>
    private bool _updateUiApplied;
    /// <summary>
    /// 0 means idle and 1 means a check, channel switch or download holds the guard; it changes
    /// only through Interlocked in TryBeginWork and EndWork.
    /// </summary>
    private int _updateInProgress;

    /// <summary>
    /// The check label is registered at startup and is replaced by the update label once a newer
    /// version is found; both labels call the same handler.
    /// </summary>
    private const string CheckActionName = "Проверить обновления";
    private const string UpdateActionName = "Обновить Зиккурат";

    /// <summary>
    /// Instance set by StartBackgroundCheck so static callers can reach it; it is null until then,
    /// and the most recently started instance wins.
    /// </summary>
    private static PluginUpdateService? _active;

    /// <summary>
    /// Entry point for a channel change made elsewhere. The probe reads the channel from
    /// UpdateChannelStore, not from nextChannel, so the new channel is expected to be stored
    /// already; nextChannel only picks the notice label, and previousChannel is kept so a failed
    /// switch can be reverted. If another operation holds the guard, the call only logs and leaves
    /// the stored channel as it is.
    /// </summary>
    public static void SwitchChannelAndInstall(string previousChannel, string nextChannel)
    {
        var svc = _active;
        if (svc is null)
        {
            Logger.Warn("SwitchChannelAndInstall: update service not active");
            return;
        }

        if (!svc.TryBeginWork())
        {
            Logger.Info("SwitchChannelAndInstall skipped: update already in progress");
            return;
        }

        // Cached results from the old channel are cleared so no stale artifact is used and
        // ApplyUpdateAvailableUi can act again for the new result.
        svc._updateUiApplied = false;
        svc._manifest = null;
        svc._artifact = null;
        svc._artifactUrl = null;

        var previous = InstallerUpdateCatalog.NormalizeChannel(previousChannel);
        var next = InstallerUpdateCatalog.NormalizeChannel(nextChannel);
        _ = Task.Run(() => svc.RunChannelSwitchInstallAsync(previous, next));
    }

    public PluginUpdateService(global::Renga.IApplication rengaApp, global::Renga.IUI ui, Control staControl)
    {
        _rengaApp = rengaApp ?? throw new ArgumentNullException(nameof(rengaApp));
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));
        _staControl = staControl ?? throw new ArgumentNullException(nameof(staControl));
    }

    /// <summary>
    /// Posts the startup steps to the STA in this order. When called off the UI thread they are
    /// queued with BeginInvoke; on the UI thread each one runs immediately. The catalog probe then
    /// runs on the thread pool, and its result comes back through PostToSta.
    /// </summary>
    public void StartBackgroundCheck()
    {
        _active = this;
        // Posted first, so a staged package from an earlier session is handed off before the menu
        // and the flag notices.
        PostToSta(TryApplyPendingUpdateOnStartup);
        // The menu tool is registered only when PayloadVersionStore allows user updates; otherwise
        // no update entry appears.
        if (PayloadVersionStore.AllowUserUpdateEnabled())
        {
            PostToSta(RegisterMenuAction);
        }
        else
        {
            Logger.Info("Plugin update menu skipped: AllowUserUpdate disabled");
        }

        PostToSta(NotifyDeferredUpdateIfNeeded);
        PostToSta(NotifyUpdateSucceededIfNeeded);
        PostToSta(NotifyUpdateFailedIfNeeded);
        PostToSta(NotifyRndescMismatchIfNeeded);
        PayloadCoherence.LogStartupWarnings();
        _ = Task.Run(() => CheckAndApplyUiAsync());
    }

    /// <summary>
    /// Consumes a flag file in the shared temp folder; deleting it means the log entry is written
    /// once. Any file error is logged at debug level and ignored.
    /// </summary>
    private void NotifyDeferredUpdateIfNeeded()
    {
        try
        {
            var flag = Path.Combine(Path.GetTempPath(), "Ziqqurat", "update-deferred.flag");
            if (!File.Exists(flag))
            {
                return;
            }

            File.Delete(flag);
            Logger.Info("Plugin update was deferred (other Renga still running). Retry when all sessions are closed.");
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, nameof(NotifyDeferredUpdateIfNeeded));
        }
    }

    private void NotifyUpdateFailedIfNeeded()
    {
        try
        {
            var flag = Path.Combine(Path.GetTempPath(), "Ziqqurat", "update-fail.flag");
            if (!File.Exists(flag))
            {
                return;
            }

            // An empty or whitespace file still counts as a failure and is logged with
            // reason=unknown.
            var reason = (File.ReadAllText(flag) ?? string.Empty).Trim();
            File.Delete(flag);
            Logger.Warn("Plugin zip update failed previously (reason={Reason}). Payload may be mixed — reinstall / retry update.",
                string.IsNullOrWhiteSpace(reason) ? "unknown" : reason);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, nameof(NotifyUpdateFailedIfNeeded));
        }
    }

    /// <summary>
    /// The success flag holds the applied version. Seeing it also clears the pending-update store,
    /// so a staged package is not offered again at the next start.
    /// </summary>
    private void NotifyUpdateSucceededIfNeeded()
    {
        try
        {
            var flag = Path.Combine(Path.GetTempPath(), "Ziqqurat", "update-ok.flag");
            if (!File.Exists(flag))
            {
                return;
            }

            var version = (File.ReadAllText(flag) ?? string.Empty).Trim();
            File.Delete(flag);
            PendingUpdateStore.Clear();
            // A blank version file still counts as success; only the log text differs.
            if (string.IsNullOrWhiteSpace(version))
            {
                Logger.Info("Plugin update applied (zip).");
            }
            else
            {
                Logger.Info("Plugin update applied (zip) to {Version}.", version);
            }
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, nameof(NotifyUpdateSucceededIfNeeded));
        }
    }

    /// <summary>
    /// Shows a warning box only when PayloadVersionStore returns a non-blank Rndesc mismatch
    /// message; a blank result means there is nothing to show.
    /// </summary>
    private void NotifyRndescMismatchIfNeeded()
    {
        try
        {
            var message = PayloadVersionStore.TryGetRndescMismatchMessage();
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            _ui.ShowMessageBox(
                global::Renga.MessageIcon.MessageIcon_Warning,
                "Зиккурат",
                message);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, nameof(NotifyRndescMismatchIfNeeded));
        }
    }

    /// <summary>
    /// Uses the socket handler from PublicOriginFallback; the 15-second timeout and the User-Agent
    /// apply to every request sent through Http.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient(PublicOriginFallback.CreateSocketsHandler())
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Ziqqurat-RengaPlugin-UpdateCheck/1.0");
        return client;
    }

    /// <summary>
    /// Outcome of one catalog probe; every finishing method switches on it.
    /// </summary>
    private enum CatalogProbeKind
    {
        UpdateAvailable,
        UpToDate,
        NoInstalledVersion,
        Failed,
    }

    /// <summary>
    /// Result built only through the four factories. Each factory fills just the fields its kind
    /// needs, so Manifest, Artifact and ArtifactUrl are set only for UpdateAvailable and Error only
    /// for Failed.
    /// </summary>
    private sealed class CatalogProbe
    {
        public CatalogProbeKind Kind { get; private set; }

        public string? Installed { get; private set; }

        public string? Error { get; private set; }

        public InstallersManifest? Manifest { get; private set; }

        public InstallerArtifact? Artifact { get; private set; }

        public string? ArtifactUrl { get; private set; }

        public static CatalogProbe Available(string installed, InstallersManifest manifest, InstallerArtifact artifact, string artifactUrl) =>
            new CatalogProbe
            {
                Kind = CatalogProbeKind.UpdateAvailable,
                Installed = installed,
                Manifest = manifest,
                Artifact = artifact,
                ArtifactUrl = artifactUrl,
            };

        public static CatalogProbe UpToDate(string installed) =>
            new CatalogProbe { Kind = CatalogProbeKind.UpToDate, Installed = installed };

        public static CatalogProbe NoInstalledVersion() =>
            new CatalogProbe { Kind = CatalogProbeKind.NoInstalledVersion };

        public static CatalogProbe Failed(string error) =>
            new CatalogProbe { Kind = CatalogProbeKind.Failed, Error = error };
    }

    /// <summary>
    /// Prefers the version recorded by PayloadVersionStore and falls back to the registry Version
    /// value; null from both means the probe reports NoInstalledVersion.
    /// </summary>
    internal static string? ReadInstalledVersion()
    {
        return PayloadVersionStore.ReadEffectiveInstalledVersion() ?? ReadRegistryValue("Version");
    }

    internal static string? ReadInstalledChannel()
    {
        return UpdateChannelStore.Read();
    }

    /// <summary>
    /// A missing registry value passes null into NormalizeInstallerKind, which decides the default
    /// kind.
    /// </summary>
    internal static string ReadInstallerKind()
    {
        return InstallerUpdateCatalog.NormalizeInstallerKind(ReadRegistryValue("InstallerKind"));
    }

    /// <summary>
    /// Returns a trimmed, non-blank value or null. A missing key, a missing value or any registry
    /// exception also gives null, and values of any registry type are converted with ToString.
    /// </summary>
    private static string? ReadRegistryValue(string name)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath, false);
            var value = key?.GetValue(name)?.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "ReadRegistryValue {Name}", name);
            return null;
        }
    }

    /// <summary>
    /// Silent startup probe that does not take the work guard. Only an available update has an
    /// effect: the result is cached and the menu is switched on the STA. Up-to-date, failed and
    /// local results stay silent, and exceptions are logged at debug level.
    /// </summary>
    private async Task CheckAndApplyUiAsync()
    {
        try
        {
            if (!PayloadVersionStore.AllowUserUpdateEnabled())
            {
                Logger.Info("Plugin update check skipped: AllowUserUpdate disabled");
                return;
            }

            var probe = await TryProbeCatalogAsync().ConfigureAwait(false);
            if (probe.Kind != CatalogProbeKind.UpdateAvailable)
            {
                return;
            }

            // These fields are written here on a pool thread and read on the STA by
            // ApplyUpdateAvailableUi, which is posted right after.
            _manifest = probe.Manifest;
            _artifact = probe.Artifact;
            _artifactUrl = probe.ArtifactUrl;
            PostToSta(ApplyUpdateAvailableUi);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Plugin update check failed");
        }
    }

    /// <summary>
    /// Resolves the manifest URL, downloads and parses it, compares versions and then picks an
    /// artifact. HTTP, network and parse problems become Failed with a user-facing message;
    /// exceptions raised outside the HTTP block reach the caller. It writes no fields, so each
    /// caller decides what to cache.
    /// </summary>
    private async Task<CatalogProbe> TryProbeCatalogAsync()
    {
        if (!PayloadVersionStore.AllowUserUpdateEnabled())
        {
            Logger.Info("Plugin update probe skipped: AllowUserUpdate disabled");
            // With user updates disabled the probe reports UpToDate rather than an error, and the
            // installed text may be empty.
            return CatalogProbe.UpToDate(ReadInstalledVersion() ?? string.Empty);
        }

        var installed = ReadInstalledVersion();
        // A blank installed version means a local or dev build; no network request is made.
        if (string.IsNullOrWhiteSpace(installed))
        {
            Logger.Debug("Plugin update check skipped: no HKLM Version (local/dev stage)");
            return CatalogProbe.NoInstalledVersion();
        }

        var channel = ReadInstalledChannel();
        // A non-blank OBNOBEX_INSTALLERS_MANIFEST_URL replaces the channel's default URL after
        // trimming. In both cases the URL then goes through PublicOriginFallback.Rewrite.
        var manifestUrl = Environment.GetEnvironmentVariable("OBNOBEX_INSTALLERS_MANIFEST_URL");
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            manifestUrl = InstallerUpdateCatalog.ManifestUrl(channel);
        }
        else
        {
            manifestUrl = manifestUrl.Trim();
        }

        manifestUrl = PublicOriginFallback.Rewrite(manifestUrl);
        Logger.Info(
            "Plugin update check: channel={Channel} url={Url} installed={Installed}",
            channel,
            manifestUrl,
            installed);

        string json;
        try
        {
            using var response = await Http.GetAsync(manifestUrl).ConfigureAwait(false);
            // A non-success status, for example 404, gives Failed with the numeric code in the
            // message text.
            if (!response.IsSuccessStatusCode)
            {
                Logger.Debug("Plugin update check HTTP {Status}", (int)response.StatusCode);
                return CatalogProbe.Failed($"Не удалось проверить обновления (HTTP {(int)response.StatusCode}).");
            }

            json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "Plugin update check HTTP failed");
            return CatalogProbe.Failed("Не удалось проверить обновления: " + ex.Message);
        }

        // A null result from Parse is treated as an unreadable catalog.
        var manifest = InstallerUpdateCatalog.Parse(json);
        if (manifest is null)
        {
            Logger.Debug("Plugin update check: invalid manifest");
            return CatalogProbe.Failed("Не удалось прочитать каталог обновлений.");
        }

        if (!InstallerUpdateCatalog.IsUpdateAvailable(installed, manifest.ProductVersion, channel))
        {
            Logger.Debug(
                "Plugin update check: up to date ({Installed} vs {Available}, channel={Channel})",
                installed,
                manifest.ProductVersion,
                channel);
            return CatalogProbe.UpToDate(installed);
        }

        var installerKind = ReadInstallerKind();
        // Zip payloads are preferred only when user updates are allowed and the main app directory
        // is writable; otherwise preferZip is false and the choice is left to
        // PickArtifactForInPluginUpdate.
        var preferZip = PayloadVersionStore.AllowUserUpdateEnabled()
            && PayloadVersionStore.IsMainAppDirectoryWritable();
        var artifact = InstallerUpdateCatalog.PickArtifactForInPluginUpdate(
            manifest,
            installerKind,
            preferZip);
        if (artifact is null)
        {
            Logger.Warn("Plugin update check: no artifact for kind={Kind} preferZip={PreferZip}", installerKind, preferZip);
            return CatalogProbe.Failed("Нет подходящего файла обновления для этой установки.");
        }

        // Only logged: a non-zip artifact chosen with preferZip false is still returned as
        // available.
        if (!preferZip && !InstallerUpdateCatalog.IsPayloadZipArtifact(artifact))
        {
            Logger.Debug("Plugin update: ProgramData not writable — full installer (admin may be required)");
        }

        // The artifact file name is resolved against the manifest and rewritten the same way as
        // the manifest URL; a blank result becomes Failed.
        var artifactUrl = PublicOriginFallback.Rewrite(
            InstallerUpdateCatalog.ArtifactUrl(manifest, artifact.File));
        return string.IsNullOrWhiteSpace(artifactUrl)
            ? CatalogProbe.Failed("Не удалось получить адрес файла обновления.")
            : CatalogProbe.Available(installed, manifest, artifact, artifactUrl);
    }

    /// <summary>
    /// Runs the action on the control's thread: it is queued with BeginInvoke from other threads
    /// and run inline when already on that thread. A disposed control drops the action. Errors
    /// raised while posting, or by an inline action, are logged and not thrown; exceptions thrown
    /// later by a queued action are not caught here.
    /// </summary>
    private void PostToSta(Action action)
    {
        try
        {
            if (_staControl.IsDisposed)
            {
                return;
            }

            if (_staControl.InvokeRequired)
            {
                _staControl.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(PostToSta));
        }
    }

    /// <summary>
    /// Registers the check action once. It prefers the update-menu icon and falls back to the plain
    /// logo, so the icon may be null when neither resource can be materialized.
    /// </summary>
    private void RegisterMenuAction()
    {
        if (_updateToolRegistered)
        {
            return;
        }

        try
        {
            var icon = EmbeddedResourceResolver.TryGetMaterializedFilePath(
                           typeof(PluginUpdateService).Assembly,
                           "logo-2-update-menu.png")
                       ?? EmbeddedResourceResolver.TryGetMaterializedFilePath(
                           typeof(PluginUpdateService).Assembly,
                           "logo-2.png");
            InitApp.SetAssemblyUpdateTool(CheckActionName, OnMenuClicked, icon);
            _updateToolRegistered = true;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(RegisterMenuAction));
        }
    }

    /// <summary>
    /// STA-only switch to the "update available" state: it makes sure the tool exists, swaps the
    /// main menu button icon and re-registers the tool under the update label. _updateUiApplied is
    /// set before the work starts, so a failure part-way is not retried until
    /// SwitchChannelAndInstall clears the flag.
    /// </summary>
    private void ApplyUpdateAvailableUi()
    {
        if (_updateUiApplied || _manifest is null)
        {
            return;
        }

        _updateUiApplied = true;
        try
        {
            if (!_updateToolRegistered)
            {
                RegisterMenuAction();
            }

            var asm = typeof(PluginUpdateService).Assembly;
            var logoUpdate = EmbeddedResourceResolver.TryGetMaterializedFilePath(asm, "logo-2-update.png")
                             ?? EmbeddedResourceResolver.TryGetMaterializedFilePath(asm, "logo-2.png");
            if (!string.IsNullOrEmpty(logoUpdate))
            {
                InitApp.SetMenuButtonIconFromUpdate(logoUpdate);
            }

            var menuUpdateIcon = EmbeddedResourceResolver.TryGetMaterializedFilePath(
                                     asm,
                                     "logo-2-update-menu.png")
                                 ?? EmbeddedResourceResolver.TryGetMaterializedFilePath(
                                     asm,
                                     "logo-2-update.png");
            InitApp.SetAssemblyUpdateTool(UpdateActionName, OnMenuClicked, menuUpdateIcon);
            Logger.Info("Plugin update available: {Version} → menu action switched", _manifest.ProductVersion);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(ApplyUpdateAvailableUi));
        }
    }

    /// <summary>
    /// Atomically moves the guard from 0 to 1. True means the caller now owns it and must call
    /// EndWork on every path that does not end in a scheduled restart.
    /// </summary>
    private bool TryBeginWork()
    {
        return Interlocked.CompareExchange(ref _updateInProgress, 1, 0) == 0;
    }

    /// <summary>
    /// Sets the guard back to 0 whether or not it was held.
    /// </summary>
    private void EndWork()
    {
        Interlocked.Exchange(ref _updateInProgress, 0);
    }

    private void OnMenuClicked()
    {
        OnCheckClicked();
    }

    /// <summary>
    /// Click handler on the STA; a click while other work runs is ignored. The finishing methods
    /// reset the wait cursor, but if starting the task throws, the cursor and the guard are
    /// restored here.
    /// </summary>
    private void OnCheckClicked()
    {
        if (!TryBeginWork())
        {
            return;
        }

        try
        {
            Cursor.Current = Cursors.WaitCursor;
            _ = Task.Run(() => RunManualCheckAsync());
        }
        catch (Exception ex)
        {
            Cursor.Current = Cursors.Default;
            EndWork();
            Logger.Warn(ex, nameof(OnCheckClicked));
        }
    }

    /// <summary>
    /// Any probe exception becomes a Failed result, so FinishManualCheck still gets something to
    /// report and can release the guard.
    /// </summary>
    private async Task RunManualCheckAsync()
    {
        CatalogProbe probe;
        try
        {
            probe = await TryProbeCatalogAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(RunManualCheckAsync));
            probe = CatalogProbe.Failed("Не удалось проверить обновления: " + ex.Message);
        }

        PostToSta(() => FinishManualCheck(probe));
    }

    /// <summary>
    /// Same pattern as the manual check, but the result goes to the channel-switch handler, with a
    /// download-specific failure message.
    /// </summary>
    private async Task RunChannelSwitchInstallAsync(string previousChannel, string nextChannel)
    {
        CatalogProbe probe;
        try
        {
            probe = await TryProbeCatalogAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(RunChannelSwitchInstallAsync));
            probe = CatalogProbe.Failed("Не удалось загрузить сборку: " + ex.Message);
        }

        PostToSta(() => FinishChannelSwitchInstall(probe, previousChannel, nextChannel));
    }

    /// <summary>
    /// Reports a channel-switch probe on the STA. An available update skips both the confirmation
    /// and the info box and starts the download while the guard stays held. Every other outcome
    /// releases the guard, and NoInstalledVersion, Failed and unknown kinds also revert the stored
    /// channel.
    /// </summary>
    private void FinishChannelSwitchInstall(CatalogProbe probe, string previousChannel, string nextChannel)
    {
        Cursor.Current = Cursors.Default;
        try
        {
            switch (probe.Kind)
            {
                case CatalogProbeKind.UpdateAvailable:
                    _manifest = probe.Manifest;
                    _artifact = probe.Artifact;
                    _artifactUrl = probe.ArtifactUrl;
                    ApplyUpdateAvailableUi();
                    BeginDownload(skipInfoPrompt: true);
                    break;

                case CatalogProbeKind.UpToDate:
                    // The new channel is kept. The label reads "Тестовая" only when nextChannel is
                    // exactly "dev" and "Стабильная" otherwise.
                    ShowChannelSwitchNotice($"Уже установлена сборка «{(nextChannel == "dev" ? "Тестовая" : "Стабильная")}» ({probe.Installed}).");
                    EndWork();
                    break;

                case CatalogProbeKind.NoInstalledVersion:
                    RevertChannel(previousChannel);
                    ShowChannelSwitchNotice("Локальная сборка: версия неизвестна, переключение отменено.");
                    EndWork();
                    break;

                case CatalogProbeKind.Failed:
                    RevertChannel(previousChannel);
                    ShowChannelSwitchNotice(string.IsNullOrWhiteSpace(probe.Error)
                        ? "Не удалось переключить сборку."
                        : probe.Error!);
                    EndWork();
                    break;

                default:
                    RevertChannel(previousChannel);
                    ShowChannelSwitchNotice("Не удалось переключить сборку.");
                    EndWork();
                    break;
            }
        }
        catch (Exception ex)
        {
            // On an unexpected error the channel is reverted and the guard released, but no notice
            // is shown.
            Logger.Warn(ex, nameof(FinishChannelSwitchInstall));
            RevertChannel(previousChannel);
            EndWork();
        }
    }

    /// <summary>
    /// Restores the previous channel in the store and tells the settings web UI that the switch
    /// failed. The TrySet result is ignored, and exceptions are swallowed so the caller's cleanup
    /// still runs.
    /// </summary>
    private static void RevertChannel(string previousChannel)
    {
        try
        {
            UpdateChannelStore.TrySet(previousChannel, out _);
            HostSettingsWeb.NotifyUpdateChannelUi(previousChannel, ok: false);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, nameof(RevertChannel));
        }
    }

    /// <summary>
    /// Prefers the themed alert from the settings web view; Renga's message box is used only when
    /// that call returns false.
    /// </summary>
    private void ShowChannelSwitchNotice(string message)
    {
        if (HostSettingsWeb.TryShowThemedAlert(message))
        {
            return;
        }

        _ui.ShowMessageBox(
            global::Renga.MessageIcon.MessageIcon_Info,
            "Обновления ЗИККУРАТ",
            message);
    }

    /// <summary>
    /// Reports a probe on the STA. For an available update it caches the result, switches the menu
    /// and asks Yes/No: declining releases the guard, and accepting starts the download with the
    /// guard still held. Every other kind shows a message and releases the guard.
    /// DownloadAndRestartAsync also sends re-probe results that are not an available update here.
    /// </summary>
    private void FinishManualCheck(CatalogProbe probe)
    {
        Cursor.Current = Cursors.Default;
        try
        {
            switch (probe.Kind)
            {
                case CatalogProbeKind.UpdateAvailable:
                    _manifest = probe.Manifest;
                    _artifact = probe.Artifact;
                    _artifactUrl = probe.ArtifactUrl;
                    ApplyUpdateAvailableUi();
                    if (!ConfirmUpdate(fromManualCheck: true))
                    {
                        EndWork();
                        return;
                    }

                    BeginDownload();
                    break;

                case CatalogProbeKind.UpToDate:
                    _ui.ShowMessageBox(
                        global::Renga.MessageIcon.MessageIcon_Info,
                        "Обновление ЗИККУРАТ",
                        "Установлена актуальная версия " + probe.Installed + ".");
                    EndWork();
                    break;

                case CatalogProbeKind.NoInstalledVersion:
                    _ui.ShowMessageBox(
                        global::Renga.MessageIcon.MessageIcon_Info,
                        "Обновление ЗИККУРАТ",
                        "Локальная сборка: версия установщика неизвестна.");
                    EndWork();
                    break;

                case CatalogProbeKind.Failed:
                    _ui.ShowMessageBox(
                        global::Renga.MessageIcon.MessageIcon_Error,
                        "Обновление",
                        string.IsNullOrWhiteSpace(probe.Error)
                            ? "Не удалось проверить обновления."
                            : probe.Error!);
                    EndWork();
                    break;

                default:
                    _ui.ShowMessageBox(
                        global::Renga.MessageIcon.MessageIcon_Error,
                        "Обновление",
                        "Не удалось проверить обновления.");
                    EndWork();
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(FinishManualCheck));
            EndWork();
        }
    }

    /// <summary>
    /// The default button is No, so pressing Enter declines the update.
    /// </summary>
    private bool ConfirmUpdate(bool fromManualCheck)
    {
        var result = MessageBox.Show(
            BuildUpdateConfirmText(fromManualCheck),
            "Обновление ЗИККУРАТ",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);

        return result == DialogResult.Yes;
    }

    /// <summary>
    /// Builds the version lines, a channel note and a restart note. The manual-check text already
    /// ends with a question, so "Продолжить?" is added only to the other form.
    /// </summary>
    private string BuildUpdateConfirmText(bool fromManualCheck)
    {
        var installed = ReadInstalledVersion() ?? "—";
        var available = _manifest?.ProductVersion ?? "—";
        var installedChannel = ReadInstalledChannel();
        // Any stored channel other than exactly "dev", including null, is labelled stable.
        var channelLabel = installedChannel == "dev" ? "Тестовая" : "Стабильная";
        var versionChannel = InstallerUpdateCatalog.ChannelFromVersion(installed);
        // "(переход)" is added when the stored channel differs, ignoring case, from the channel
        // ChannelFromVersion derives from the installed version. A null stored channel against a
        // non-null derived one also counts as different.
        var channelNote = !string.Equals(installedChannel, versionChannel, StringComparison.OrdinalIgnoreCase)
            ? "\nСборка: " + channelLabel + " (переход)."
            : "\nСборка: " + channelLabel + ".";

        var intro = fromManualCheck
            ? $"Обновление найдено.\nУ вас версия {installed}.\nОбновить до {available}?" + channelNote
            : $"У вас версия {installed}.\nДоступна версия {available}." + channelNote;

        // With no project, or a blank FilePath, the note says Renga will reopen empty, and it
        // replaces the zip or installer note.
        var hasProject = _rengaApp.HasProject();
        var projectPath = hasProject ? _rengaApp.Project?.FilePath : null;
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            const string projectNote =
                "Проект не сохранён на диск — после обновления откроется пустая Renga. "
                + "Сохраните файл заранее, если нужен тот же проект.";
            return fromManualCheck
                ? intro + "\n\n" + projectNote
                : intro + "\n\n" + projectNote + "\n\nПродолжить?";
        }

        // The text depends on the artifact kind: zip payloads update without UAC and may be
        // deferred if another user has Renga open, while full installers may need administrator
        // confirmation.
        var pathNote = InstallerUpdateCatalog.IsPayloadZipArtifact(_artifact)
            ? "Сохраните проект при необходимости. Renga будет закрыта, файлы плагина обновятся без UAC; "
              + "после этого Renga откроется снова с тем же проектом.\n\n"
              + "Если Renga открыта у другого пользователя — обновление отложится."
            : "Сохраните проект при необходимости. Renga будет закрыта, затем запустится установщик; "
              + "после установки Renga откроется снова с тем же проектом.\n\n"
              + "Может потребоваться подтверждение администратора.";

        return fromManualCheck
            ? intro + "\n\n" + pathNote
            : intro + "\n\n" + pathNote + "\n\nПродолжить?";
    }

    /// <summary>
    /// Shows an info box unless it is skipped, as it is for a channel switch, then sets the wait
    /// cursor and downloads on the pool. The guard taken earlier stays held until the download or
    /// schedule path releases it.
    /// </summary>
    private void BeginDownload(bool skipInfoPrompt = false)
    {
        var payloadZip = InstallerUpdateCatalog.IsPayloadZipArtifact(_artifact);
        if (!skipInfoPrompt)
        {
            MessageBox.Show(
                payloadZip
                    ? "Скачиваем обновление и перезапускаем Renga.\nОкно закроется само — подождите несколько секунд."
                    : "Скачиваем установщик и перезапускаем Renga.\nМожет появиться запрос администратора.",
                "Обновление ЗИККУРАТ",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        Cursor.Current = Cursors.WaitCursor;
        _ = Task.Run(() => DownloadAndRestartAsync());
    }

    /// <summary>
    /// Probes the catalog again instead of using the cached fields, so the downloaded artifact is
    /// the one current at download time. A result that is not an available update is shown through
    /// FinishManualCheck, which releases the guard. The file is saved in the temp folder under its
    /// catalog name, replacing any earlier copy, and is passed on only after its SHA-256 matches.
    /// </summary>
    private async Task DownloadAndRestartAsync()
    {
        try
        {
            var probe = await TryProbeCatalogAsync().ConfigureAwait(false);
            if (probe.Kind != CatalogProbeKind.UpdateAvailable)
            {
                PostToSta(() =>
                {
                    Cursor.Current = Cursors.Default;
                    FinishManualCheck(probe);
                });
                return;
            }

            _manifest = probe.Manifest;
            _artifact = probe.Artifact;
            _artifactUrl = probe.ArtifactUrl;

            var tempDir = Path.Combine(Path.GetTempPath(), "Ziqqurat");
            Directory.CreateDirectory(tempDir);
            // _artifact is not null here because only UpdateAvailable probes carry an artifact.
            var localPath = Path.Combine(tempDir, _artifact!.File);

            Logger.Info("Downloading update {Url} → {Path} sha={Sha}", _artifactUrl, localPath, _artifact?.Sha256);
            // Reading headers first lets the body stream straight into the file instead of being
            // buffered in memory. A non-success status throws and is handled by the catch below.
            using (var response = await Http.GetAsync(_artifactUrl!, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await response.Content.CopyToAsync(fs).ConfigureAwait(false);
            }

            // A missing catalog hash is handled like a mismatch: the file stays on disk but is not
            // installed. The comparison ignores case because ComputeSha256Hex returns lowercase
            // while the catalog may use either case.
            var expected = _artifact?.Sha256?.Trim();
            var hashMissing = string.IsNullOrWhiteSpace(expected);
            var actualHash = hashMissing ? null : ComputeSha256Hex(localPath);
            if (hashMissing || !string.Equals(actualHash, expected, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Error(
                    "Update SHA256 mismatch expected={Expected} actual={Actual}",
                    _artifact?.Sha256,
                    actualHash);
                var hashMessage = hashMissing
                    ? "В каталоге обновлений нет контрольной суммы установщика. Повторите позже."
                    : "Контрольная сумма установщика не совпала. Повторите позже.";
                PostToSta(() =>
                {
                    Cursor.Current = Cursors.Default;
                    EndWork();
                    try
                    {
                        _ui.ShowMessageBox(
                            global::Renga.MessageIcon.MessageIcon_Error,
                            "Обновление",
                            hashMessage);
                    }
                    catch
                    {
                        // ignore UI errors
                    }
                });
                return;
            }

            var launchPath = localPath;
            PostToSta(() =>
            {
                Cursor.Current = Cursors.Default;
                ScheduleInstallAndExit(launchPath);
            });
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(DownloadAndRestartAsync));
            PostToSta(() =>
            {
                Cursor.Current = Cursors.Default;
                EndWork();
                try
                {
                    _ui.ShowMessageBox(
                        global::Renga.MessageIcon.MessageIcon_Error,
                        "Обновление",
                        "Не удалось скачать установщик: " + ex.Message);
                }
                catch
                {
                    // ignore UI errors
                }
            });
        }
    }

    /// <summary>
    /// Hashes the file as a stream and returns the 32-byte digest as 64 lowercase hex characters.
    /// </summary>
    private static string ComputeSha256Hex(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = System.Security.Cryptography.SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Opens the import bridge on the running Renga app without UI and asks it to restart Renga
    /// after exit with the downloaded file and target version. On success the guard is not released
    /// on this path. If scheduling fails, the guard is released and the file is staged as a pending
    /// update; the bridge's error, or a generic text, is shown only when staging also fails.
    /// </summary>
    private void ScheduleInstallAndExit(string installerPath)
    {
        try
        {
            var bridge = new Velveren.Import.Renga.App();
            if (!bridge.Open(new Velveren.Import.OpenParam
                {
                    Mode = Velveren.Import.OpenMode.None_UI_Mode,
                    Param = _rengaApp,
                }))
            {
                EndWork();
                _ui.ShowMessageBox(
                    global::Renga.MessageIcon.MessageIcon_Error,
                    "Обновление",
                    "Не удалось подключиться к Renga для перезапуска.");
                return;
            }

            if (!bridge.TryScheduleRengaRestartAfterExit(
                    null,
                    installerPath,
                    _manifest?.ProductVersion,
                    out var scheduleError,
                    arnCloseNoArnExit: true))
            {
                EndWork();
                if (TryStagePendingUpdate(installerPath, out var pendingDirRetry))
                {
                    ShowPendingStagedMessage(pendingDirRetry);
                }
                else
                {
                    _ui.ShowMessageBox(
                        global::Renga.MessageIcon.MessageIcon_Warning,
                        "Обновление",
                        string.IsNullOrWhiteSpace(scheduleError)
                            ? "Не удалось запланировать обновление."
                            : scheduleError);
                }
            }
        }
        catch (Exception ex)
        {
            EndWork();
            Logger.Warn(ex, nameof(ScheduleInstallAndExit));
            try
            {
                _ui.ShowMessageBox(
                    global::Renga.MessageIcon.MessageIcon_Error,
                    "Обновление",
                    "Ошибка запуска обновления: " + ex.Message);
            }
            catch
            {
                // ignore UI errors
            }
        }
    }

    /// <summary>
    /// Passes the file, the target version, the catalog file name (or the local file name when no
    /// artifact is cached) and the expected hash to PendingUpdateStore. Success means a non-blank
    /// directory came back; an exception returns false with pendingDir left empty.
    /// </summary>
    private bool TryStagePendingUpdate(string installerPath, out string pendingDir)
    {
        pendingDir = string.Empty;
        try
        {
            pendingDir = PendingUpdateStore.StagePackage(
                installerPath,
                _manifest?.ProductVersion,
                _artifact?.File ?? Path.GetFileName(installerPath),
                _artifact?.Sha256) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(pendingDir);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(TryStagePendingUpdate));
            return false;
        }
    }

    /// <summary>
    /// Shows a WinForms box that can include the staged folder for a manual apply.cmd run. If that
    /// box fails, a shorter Renga message without the path is tried instead.
    /// </summary>
    private void ShowPendingStagedMessage(string pendingDir)
    {
        try
        {
            var extra = string.IsNullOrWhiteSpace(pendingDir)
                ? string.Empty
                : "\n\nПри необходимости можно вручную запустить apply.cmd:\n" + pendingDir;
            MessageBox.Show(
                "Обновление скачано и сохранено.\n\nЗакройте все окна Renga — обновление применится при следующем запуске." + extra,
                "Обновление ЗИККУРАТ",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, nameof(ShowPendingStagedMessage));
            try
            {
                _ui.ShowMessageBox(
                    global::Renga.MessageIcon.MessageIcon_Info,
                    "Обновление ЗИККУРАТ",
                    "Обновление скачано. Закройте все окна Renga — оно применится при следующем запуске.");
            }
            catch
            {
                // ignore UI errors
            }
        }
    }

    /// <summary>
    /// Handles a package staged in an earlier session. If one exists and the apply lock is won, the
    /// bridge is asked to schedule a restart with that package. An unreadable marker is only
    /// logged, while bridge or scheduling failures show a dialog that also offers to discard the
    /// package. EndApply in the finally block releases the lock on every path after TryBeginApply
    /// succeeds.
    /// </summary>
    private void TryApplyPendingUpdateOnStartup()
    {
        if (!PendingUpdateStore.Exists())
        {
            return;
        }

        if (!PendingUpdateStore.TryBeginApply())
        {
            return;
        }

        try
        {
            if (!PendingUpdateStore.TryRead(out var pending) || pending is null)
            {
                Logger.Warn("Pending update marker unreadable or staged file missing.");
                return;
            }

            Logger.Info(
                "Pending update detected: version={Version} path={Path}",
                pending.ProductVersion ?? "?",
                pending.StagedPath);
            var bridge = new Velveren.Import.Renga.App();
            if (!bridge.Open(new Velveren.Import.OpenParam
                {
                    Mode = Velveren.Import.OpenMode.None_UI_Mode,
                    Param = _rengaApp,
                }))
            {
                Logger.Warn("Pending apply: could not open App import bridge.");
                ShowPendingApplyFailedMessage(pending);
                return;
            }

            // arnCloseNoArnExit is false here, whereas the interactive path passes true; on
            // success the log records that Renga is left open.
            if (bridge.TryScheduleRengaRestartAfterExit(
                    null,
                    pending.StagedPath,
                    pending.ProductVersion,
                    out var err,
                    arnCloseNoArnExit: false))
            {
                Logger.Info("Pending update waiter started; Renga left open.");
                return;
            }

            Logger.Warn("Pending apply schedule failed: {Error}", err);
            ShowPendingApplyFailedMessage(pending);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, nameof(TryApplyPendingUpdateOnStartup));
            try
            {
                // The marker is read again only to show the dialog; if it cannot be read, nothing
                // is shown.
                if (PendingUpdateStore.TryRead(out var pending))
                {
                    ShowPendingApplyFailedMessage(pending);
                }
            }
            catch
            {
                // ignore UI errors
            }
        }
        finally
        {
            PendingUpdateStore.EndApply();
        }
    }

    /// <summary>
    /// Finds the staged folder and points the user at its apply.cmd. A TaskDialog offers OK and
    /// "Отменить обновление"; only the second one discards the staged package, and a failed discard
    /// is reported in a separate box.
    /// </summary>
    private void ShowPendingApplyFailedMessage(PendingUpdateStore.PendingInfo? pending)
    {
        try
        {
            // Path.GetDirectoryName(null) returns null, so a missing pending record falls through
            // to the store lookup and then to an empty string, which drops the apply.cmd hint.
            var pendingDir = Path.GetDirectoryName(pending?.StagedPath)
                             ?? PendingUpdateStore.ResolveExistingPendingDirectory()
                             ?? "";
            var hint = string.IsNullOrWhiteSpace(pendingDir)
                ? ""
                : Path.Combine(pendingDir, "apply.cmd");
            var text =
                "Обновление уже скачано, но не удалось запустить применение сейчас.\n\n"
                + "Закройте все окна Renga и откройте программу снова.\n"
                + (string.IsNullOrWhiteSpace(hint) ? "" : "Либо запустите вручную:\n" + hint);

            var okButton = TaskDialogButton.OK;
            var cancelButton = new TaskDialogButton("Отменить обновление", enabled: true, allowCloseDialog: true);
            var page = new TaskDialogPage
            {
                Caption = "Обновление ЗИККУРАТ",
                Text = text,
                Icon = TaskDialogIcon.Information,
                AllowCancel = true,
                DefaultButton = okButton,
            };
            page.Buttons.Add(okButton);
            page.Buttons.Add(cancelButton);

            var result = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner);
            // The result is compared with the custom button instance, so OK, Escape (allowed by
            // AllowCancel) and closing the dialog all leave the package in place.
            if (result != cancelButton)
            {
                return;
            }

            if (PendingUpdateStore.TryDiscard(pending?.StagedPath))
            {
                return;
            }

            MessageBox.Show(
                "Не удалось отменить обновление: нет доступа или папка занята.",
                "Обновление ЗИККУРАТ",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, nameof(ShowPendingApplyFailedMessage));
        }
    }
}
