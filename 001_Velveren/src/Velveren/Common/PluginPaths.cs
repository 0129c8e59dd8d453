namespace Velveren.Common
{
    /// <summary>
    /// Папки плагина: папка установки (рядом с Velveren.dll, там же начальные файлы настроек) и
    /// папка данных пользователя
    /// </summary>
    public static class PluginPaths
    {
        public static string GetInstallDirectory() =>
            Path.GetDirectoryName(typeof(PluginPaths).Assembly.Location) ?? AppDomain.CurrentDomain.BaseDirectory;

        public static string GetWritableDataDirectory() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ziqqurat");

        public static string GetUserDataPath(string relativePath) =>
            Path.Combine(GetWritableDataDirectory(), Normalize(relativePath));

        public static string GetDefaultSeedPath(string relativePath) =>
            Path.Combine(GetInstallDirectory(), Normalize(relativePath));

        public static string GetInstalledPath(string relativePath) => GetDefaultSeedPath(relativePath);

        /// <summary>
        /// Относительный путь в виде этой ОС: без ведущего разделителя, с ее разделителями
        /// </summary>
        private static string Normalize(string relativePath) =>
            (relativePath ?? "").Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
    }
}
