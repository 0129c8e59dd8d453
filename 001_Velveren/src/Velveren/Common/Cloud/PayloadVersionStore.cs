using System.Reflection;
using NLog;

namespace Velveren.Common
{
    /// <summary>
    /// Установленные файлы плагина (папка установки): их версия - файл payload-version.txt, который
    /// кладет установка или архив обновления; разрешение обновлений из плагина - из cloudSettings.json
    /// </summary>
    public static class PayloadVersionStore
    {
        public const string VersionFileName = "payload-version.txt";

        public static bool AllowUserUpdateEnabled() => CloudSettings.Current.AllowUserUpdate;

        public static string ReadEffectiveInstalledVersion()
        {
            try
            {
                var path = Path.Combine(PluginPaths.GetInstallDirectory(), VersionFileName);
                var text = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Можно ли писать в папку установки (тогда обновление - архивом, без установщика)
        /// </summary>
        public static bool IsMainAppDirectoryWritable()
        {
            try
            {
                var probe = Path.Combine(PluginPaths.GetInstallDirectory(), ".write-probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Описание плагина для хоста (*.rndesc в папке установки) не называет установленную версию
        /// </summary>
        public static string TryGetRndescMismatchMessage()
        {
            var version = ReadEffectiveInstalledVersion();
            if (version == null) return null;
            foreach (var file in Directory.GetFiles(PluginPaths.GetInstallDirectory(), "*.rndesc"))
            {
                if (File.ReadAllText(file).IndexOf(version, StringComparison.OrdinalIgnoreCase) < 0)
                    return $"Файл описания плагина {Path.GetFileName(file)} не соответствует установленной версии {version}. Переустановите плагин.";
            }
            return null;
        }
    }

    /// <summary>
    /// Проверка, что файлы плагина - одной сборки
    /// </summary>
    public static class PayloadCoherence
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Версии сборок RenteVo.*.dll в папке установки и tools/*/ должны совпадать
        /// </summary>
        public static void LogStartupWarnings()
        {
            try
            {
                var dir = PluginPaths.GetInstallDirectory();
                var versions = Directory.GetFiles(dir, "RenteVo.*.dll")
                    .Concat(Directory.Exists(Path.Combine(dir, "tools"))
                        ? Directory.GetFiles(Path.Combine(dir, "tools"), "RenteVo.*.dll", SearchOption.AllDirectories)
                        : Array.Empty<string>())
                    .GroupBy(f => AssemblyName.GetAssemblyName(f).Version?.ToString())
                    .ToList();
                if (versions.Count > 1)
                    logger.Warn("Файлы плагина разных версий: {0}",
                        string.Join("; ", versions.Select(g => g.Key + ": " + string.Join(", ", g.Select(Path.GetFileName)))));
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Payload coherence check failed");
            }
        }
    }
}
