using System.Reflection;

namespace Velveren.Common
{
    /// <summary>
    /// Файлы, встроенные в сборку ресурсом (иконки меню, логотипы, модели, части страниц). Ресурс
    /// ищется по окончанию имени на имя файла (ведущий '\' отбрасывается); без ресурса берется файл
    /// рядом со сборкой или в ее папке.
    /// </summary>
    public static class EmbeddedResourceResolver
    {
        /// <summary>
        /// Путь к файлу: ресурс выкладывается во временную папку; иначе файл рядом со сборкой; иначе null
        /// </summary>
        public static string TryGetMaterializedFilePath(Assembly assembly, string name)
        {
            if (assembly == null || string.IsNullOrWhiteSpace(name)) return null;
            var resource = FindResource(assembly, name);
            if (resource == null) return FindFile(assembly, name);

            using var stream = assembly.GetManifestResourceStream(resource);
            var dir = Path.Combine(Path.GetTempPath(), "Ziqqurat", "resources", assembly.GetName().Name);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, FileName(name));
            if (!File.Exists(path) || new FileInfo(path).Length != stream.Length)
            {
                using var file = File.Create(path);
                stream.CopyTo(file);
            }
            return path;
        }

        /// <summary>
        /// Содержимое файла из сборки по ее пути (сборка загружается, если еще не загружена)
        /// </summary>
        public static byte[] TryReadEmbeddedBytes(string assemblyPath, string name)
        {
            try
            {
                return ReadBytes(Assembly.LoadFrom(assemblyPath), name);
            }
            catch (Exception ex) when (ex is IOException || ex is BadImageFormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Текст файла (UTF-8) или null
        /// </summary>
        public static string ReadTextOrNull(Assembly assembly, string name)
        {
            var bytes = ReadBytes(assembly, name);
            if (bytes == null) return null;
            using var reader = new StreamReader(new MemoryStream(bytes), System.Text.Encoding.UTF8, true);
            return reader.ReadToEnd();
        }

        private static byte[] ReadBytes(Assembly assembly, string name)
        {
            if (assembly == null || string.IsNullOrWhiteSpace(name)) return null;
            var resource = FindResource(assembly, name);
            if (resource == null)
            {
                var path = FindFile(assembly, name);
                return path != null ? File.ReadAllBytes(path) : null;
            }
            using var stream = assembly.GetManifestResourceStream(resource);
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        private static string FileName(string name) => Path.GetFileName(name.Replace('\\', '/'));

        private static string FindResource(Assembly assembly, string name)
        {
            var fileName = FileName(name);
            return assembly.GetManifestResourceNames().FirstOrDefault(r =>
                r.Equals(fileName, StringComparison.OrdinalIgnoreCase) ||
                r.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
        }

        private static string FindFile(Assembly assembly, string name)
        {
            var dir = Path.GetDirectoryName(assembly.Location);
            if (string.IsNullOrEmpty(dir)) return null;
            var relative = name.TrimStart('\\', '/').Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            var beside = Path.Combine(dir, relative);
            if (File.Exists(beside)) return beside;
            var inFolder = Path.Combine(dir, FileName(name));
            return File.Exists(inFolder) ? inFolder : null;
        }
    }
}
