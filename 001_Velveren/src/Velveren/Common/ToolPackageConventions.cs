namespace Velveren.Common
{
    /// <summary>
    /// Раскладка файлов плагина: инструменты в tools/&lt;Инструмент&gt;/ (и в папке установки, и в
    /// папке данных пользователя), общие настройки хоста и общие данные модели. Файл пользователя
    /// создается копией начального (seed) файла из папки установки.
    /// </summary>
    public static class ToolPackageConventions
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static string GetToolDirectoryRelativePath(string toolId) => Path.Combine("tools", toolId);

        public static string GetUserConfigRelativePath(string toolId) => Path.Combine(GetToolDirectoryRelativePath(toolId), "config.json");

        public static string GetHostSharedSettingsRelativePath() => "hostSettings.json";

        public static string GetSharedModelDataRelativePath(string fileName) => Path.Combine("model", fileName);

        /// <summary>
        /// Файл пользователя прежнего модуля: Modules/&lt;модуль&gt;.user.json в папке данных
        /// </summary>
        public static string GetModuleUserJsonAbsolutePath(string moduleKey) =>
            PluginPaths.GetUserDataPath(Path.Combine("Modules", moduleKey + ".user.json"));

        public static void EnsureToolConfigLayout(string toolId) => EnsureUserConfig(GetUserConfigRelativePath(toolId));

        public static void EnsureHostSharedSettingsLayout() => EnsureUserConfig(GetHostSharedSettingsRelativePath());

        public static void EnsureSharedModelDataLayout() => EnsureUserConfig(GetSharedModelDataRelativePath("config.json"));

        /// <summary>
        /// Создает файл пользователя из seed-файла, если его еще нет
        /// </summary>
        public static void EnsureUserConfig(string relativePath)
        {
            var userPath = PluginPaths.GetUserDataPath(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(userPath)!);
            var seed = PluginPaths.GetDefaultSeedPath(relativePath);
            if (!File.Exists(userPath) && File.Exists(seed))
            {
                File.Copy(seed, userPath);
                logger.Info("User config created from seed: {0}", userPath);
            }
        }

        /// <summary>
        /// Заменяет файл настроек инструмента seed-файлом (force - и когда файл уже есть); false, если
        /// seed-файла нет
        /// </summary>
        public static bool ResetUserConfigFromSeed(string toolId, bool force = true)
        {
            var relativePath = GetUserConfigRelativePath(toolId);
            var seed = PluginPaths.GetDefaultSeedPath(relativePath);
            var userPath = PluginPaths.GetUserDataPath(relativePath);
            if (!File.Exists(seed)) return false;
            if (!force && File.Exists(userPath)) return true;
            Directory.CreateDirectory(Path.GetDirectoryName(userPath)!);
            File.Copy(seed, userPath, true);
            return true;
        }

        /// <summary>
        /// Заменяет общие настройки хоста seed-файлом и перечитывает их; false, если seed-файла нет
        /// </summary>
        public static bool ResetHostSharedSettingsFromSeed()
        {
            var relativePath = GetHostSharedSettingsRelativePath();
            var seed = PluginPaths.GetDefaultSeedPath(relativePath);
            if (!File.Exists(seed)) return false;
            var userPath = PluginPaths.GetUserDataPath(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(userPath)!);
            File.Copy(seed, userPath, true);
            Configuration<HostSharedSettings>.Instance.LoadConfig(relativePath);
            return true;
        }
    }
}
