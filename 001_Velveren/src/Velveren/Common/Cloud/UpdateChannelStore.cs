/*
 * Resolves the update channel from the saved setting, falling back to the installed version's
 * suffix, and saves new choices normalized to "stable" or "dev". Example: no setting and
 * "1.4.0-dev.2" installed gives "dev".
 */
namespace Velveren.Common
{
    /// <summary>
    /// Выбранный канал обновлений (updateChannel в cloudSettings.json); без выбора - канал
    /// установленной версии
    /// </summary>
    public static class UpdateChannelStore
    {
        public static string Read() =>
            InstallerUpdateCatalog.NormalizeChannel(
                CloudSettings.Current.UpdateChannel
                ?? InstallerUpdateCatalog.ChannelFromVersion(PayloadVersionStore.ReadEffectiveInstalledVersion()));

        public static bool TrySet(string channel, out string error)
        {
            error = null;
            try
            {
                // Any failure writing the setting comes back through error instead of being
                // thrown.
                CloudSettings.Config.SetValue("updateChannel", InstallerUpdateCatalog.NormalizeChannel(channel));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
