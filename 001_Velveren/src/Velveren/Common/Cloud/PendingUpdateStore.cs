/*
 * Keeps one downloaded update in a per-user folder until it is applied: StagePackage copies the
 * file and writes apply.cmd and a pending.json marker, TryRead reloads the marker, and Clear or
 * TryDiscard remove the folder. A lock file outside that folder lets TryBeginApply and EndApply
 * bracket one apply at a time across processes; the lock lasts until EndApply deletes it or it is
 * ten minutes old.
 */
using Newtonsoft.Json;

namespace Velveren.Common
{
    /// <summary>
    /// Скачанное и проверенное обновление, отложенное до следующего запуска: папка update-pending в
    /// папке данных пользователя (файл, pending.json, apply.cmd)
    /// </summary>
    public static class PendingUpdateStore
    {
        public class PendingInfo
        {
            public string StagedPath { get; set; }
            public string ProductVersion { get; set; }
            public string Sha256 { get; set; }
        }

        private static string PendingDirectory => PluginPaths.GetUserDataPath("update-pending");
        private static string MarkerPath => Path.Combine(PendingDirectory, "pending.json");
        private static string LockPath => PluginPaths.GetUserDataPath("update-pending.lock");

        /// <summary>
        /// Копирует файл в папку отложенного обновления; возвращает папку
        /// </summary>
        public static string StagePackage(string installerPath, string productVersion, string fileName, string sha256)
        {
            // Staging replaces any earlier pending update, so only one package and marker exist at
            // a time.
            Clear();
            Directory.CreateDirectory(PendingDirectory);
            // The name comes from fileName when given, else from installerPath; Path.GetFileName
            // drops any directory parts.
            var staged = Path.Combine(PendingDirectory, Path.GetFileName(string.IsNullOrWhiteSpace(fileName) ? installerPath : fileName));
            File.Copy(installerPath, staged, true);
            // A .zip is extracted into the install directory with tar, anything else is run as an
            // installer; the zip test sees only the file name, since no kind is set.
            File.WriteAllText(Path.Combine(PendingDirectory, "apply.cmd"),
                InstallerUpdateCatalog.IsPayloadZipArtifact(new InstallerArtifact { File = staged })
                    ? $"tar -xf \"{staged}\" -C \"{PluginPaths.GetInstallDirectory()}\"\r\n"
                    : $"\"{staged}\"\r\n");
            // The marker is written last, so Exists reports an update only once the file and
            // apply.cmd are in place.
            File.WriteAllText(MarkerPath, JsonConvert.SerializeObject(
                new PendingInfo { StagedPath = staged, ProductVersion = productVersion, Sha256 = sha256 }, Formatting.Indented));
            return PendingDirectory;
        }

        public static bool Exists() => File.Exists(MarkerPath);

        /// <summary>
        /// false - нет отметки, она не читается или файла обновления нет
        /// </summary>
        public static bool TryRead(out PendingInfo pending)
        {
            pending = null;
            try
            {
                pending = JsonConvert.DeserializeObject<PendingInfo>(File.ReadAllText(MarkerPath));
                // A marker whose staged file is gone counts as no update, though pending is still
                // filled in.
                return pending != null && File.Exists(pending.StagedPath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Одно применение за раз на все запущенные экземпляры; отметка старше 10 минут - брошенная
        /// </summary>
        public static bool TryBeginApply()
        {
            try
            {
                // A lock older than ten minutes is treated as abandoned and removed before trying
                // again.
                if (File.Exists(LockPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(LockPath) > TimeSpan.FromMinutes(10))
                    File.Delete(LockPath);
                Directory.CreateDirectory(Path.GetDirectoryName(LockPath)!);
                // CreateNew throws IOException if the lock exists, so creating it is the atomic
                // test-and-set.
                using (new FileStream(LockPath, FileMode.CreateNew, FileAccess.Write)) { }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static void EndApply()
        {
            try { File.Delete(LockPath); } catch (IOException) { }
        }

        public static void Clear()
        {
            if (Directory.Exists(PendingDirectory)) Directory.Delete(PendingDirectory, true);
        }

        public static string ResolveExistingPendingDirectory() => Directory.Exists(PendingDirectory) ? PendingDirectory : null;

        /// <summary>
        /// Отменяет отложенное обновление; true - папки больше нет
        /// </summary>
        public static bool TryDiscard(string stagedPath)
        {
            try
            {
                Clear();
                // True only if the folder is actually gone after Clear.
                return !Directory.Exists(PendingDirectory);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
