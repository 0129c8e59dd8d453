/*
 * Builds JavaScript strings for the catalog page to run. The inject script writes the snapshot's
 * tokens and expiry to three localStorage keys, sets window.__ziqHostSession and fires the event.
 * The clear script removes those keys, resets the flag and fires the same event. The probe yields
 * true only when the flag is true and an access token is stored. Each script swallows its own
 * errors, and the cleaner deletes a WebView2 user-data folder and reports the outcome as a bool.
 */
using Newtonsoft.Json;
using Velveren.Common;

namespace RenteVo.Warehouse;

/// <summary>
/// Скрипты страницы каталога: передать ей сессию хоста (токены в localStorage и событие
/// "ziqqurat-host-session"), стереть ее, проверить, что страница ее приняла
/// </summary>
public static class ZigguratCatalogAuthInjector
{
    private const string Keys = "['ziqqurat.accessToken','ziqqurat.refreshToken','ziqqurat.expiresAt']";

    /// <summary>
    /// A null snapshot serializes three nulls, so each key is set to '' and the probe then yields
    /// false.
    /// </summary>
    public static string BuildInjectScript(ZigguratSessionSnapshot snapshot) =>
        "(function(){try{var s=" + JsonConvert.SerializeObject(new { snapshot?.AccessToken, snapshot?.RefreshToken, snapshot?.ExpiresAt }) + ";"
        + "localStorage.setItem('ziqqurat.accessToken',s.AccessToken||'');localStorage.setItem('ziqqurat.refreshToken',s.RefreshToken||'');"
        + "localStorage.setItem('ziqqurat.expiresAt',String(s.ExpiresAt||''));window.__ziqHostSession=true;"
        + "window.dispatchEvent(new Event('ziqqurat-host-session'));}catch(e){}})();";

    public static string BuildDocumentCreatedInjectScript(ZigguratSessionSnapshot snapshot) => BuildInjectScript(snapshot);

    public static string BuildClearCatalogAuthScript() =>
        "(function(){try{" + Keys + ".forEach(function(k){localStorage.removeItem(k);});window.__ziqHostSession=false;"
        + "window.dispatchEvent(new Event('ziqqurat-host-session'));}catch(e){}})();";

    public static string BuildHostSyncProbeScript() =>
        "(function(){try{return window.__ziqHostSession===true&&!!localStorage.getItem('ziqqurat.accessToken');}catch(e){return false;}})();";
}

/// <summary>Удаление папки профиля WebView2 библиотеки</summary>
public static class ZigguratWebViewProfileCleaner
{
    public static bool TryWipeUserDataProfileDirectory(string subfolder)
    {
        try
        {
            var dir = WebView2PluginEnvironment.GetUserDataFolder(subfolder);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
