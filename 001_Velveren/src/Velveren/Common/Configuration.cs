/*
 * Keeps one lazily created settings object per type T, backed by a JSON file whose text first
 * passes through JsoncConverter. LoadConfig resolves the path in the user data folder, falling
 * back to the seed file or copying it. Load then parses the text into JsonRoot, and
 * RefreshConfigObjectFromJson maps that onto T. SetValues edits JsonRoot through case-insensitive
 * dotted paths, writes the file back to the user folder and maps T again, so ConfigObject reflects
 * each write.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Velveren.Common
{
    /// <summary>
    /// Настройки одного JSON-файла: один экземпляр на тип T. Путь задается относительно папки
    /// данных пользователя; отсутствующий файл берется из начального (seed) файла плагина.
    /// </summary>
    public class Configuration<T> where T : class
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly object sync = new object();
        private static Configuration<T> instance;

        public static Configuration<T> Instance
        {
            get
            {
                // The lock only makes first creation single under concurrent access; none of the
                // instance methods take a lock.
                lock (sync) return instance ??= new Configuration<T>();
            }
        }

        /// <summary>
        /// Сбрасывает экземпляр: следующий Instance начнет с пустых настроек
        /// </summary>
        public static void ResetInstance()
        {
            // Code already holding the old instance keeps using it; only later Instance reads
            // create a fresh one.
            lock (sync) instance = null;
        }

        /// <summary>
        /// Kept so SaveConfig still writes to the user data folder when ConfigFilePath points at
        /// the seed file.
        /// </summary>
        private string relativePath;

        public string ConfigFilePath { get; private set; }

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Разобранный JSON файла настроек
        /// </summary>
        public JObject JsonRoot { get; private set; } = new JObject();

        /// <summary>
        /// Настройки в виде объекта T
        /// </summary>
        public T ConfigObject { get; private set; }

        /// <summary>
        /// Загружает файл. При loadFirstTime отсутствующий файл пользователя создается из seed-файла.
        /// </summary>
        public void LoadConfig(string fileName, bool loadFirstTime = false, bool suppressReload = false)
        {
            // suppressReload (002): файл читается заново и так; уведомлений о перезагрузке здесь нет
            relativePath = fileName;
            ConfigFilePath = PluginPaths.GetUserDataPath(fileName);
            // If neither the user file nor the seed exists, ConfigFilePath stays on the user path
            // and Load reads an empty object.
            if (!File.Exists(ConfigFilePath))
            {
                var seed = PluginPaths.GetDefaultSeedPath(fileName);
                // With loadFirstTime the seed becomes the user's own copy; otherwise the seed is
                // read in place and only copied out by the first SaveConfig.
                if (loadFirstTime && File.Exists(seed))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
                    File.Copy(seed, ConfigFilePath);
                }
                else if (File.Exists(seed))
                {
                    ConfigFilePath = seed;
                }
            }
            Load();
        }

        /// <summary>
        /// Перечитывает файл, заданный в LoadConfig
        /// </summary>
        public void Load()
        {
            try
            {
                // A missing file parses as "{}", so IsLoaded becomes true even with nothing on
                // disk.
                var text = ConfigFilePath != null && File.Exists(ConfigFilePath) ? File.ReadAllText(ConfigFilePath) : "{}";
                JsonRoot = JObject.Parse(JsoncConverter.ConvertJsoncToJson(text));
                IsLoaded = true;
            }
            catch (Exception ex)
            {
                // On a read or parse failure IsLoaded keeps its previous value and JsonRoot falls
                // back to an empty object, which is then still mapped onto T.
                logger.Error(ex, "Ошибка чтения настроек {0}", ConfigFilePath);
                JsonRoot = new JObject();
            }
            RefreshConfigObjectFromJson();
        }

        public void RefreshConfigObjectFromJson()
        {
            try
            {
                // If mapping fails, ConfigObject keeps its previous value, which is null before
                // the first successful load.
                ConfigObject = JsonRoot.ToObject<T>();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Настройки {0} не соответствуют {1}", ConfigFilePath, typeof(T).Name);
            }
        }

        /// <summary>
        /// JSON элемента по пути через точку ("transform.resizer"); регистр имен не важен
        /// </summary>
        public string GetElementJson(string path)
        {
            // Returns null when a segment is missing or the path passes through a value that is
            // not an object.
            return Find(path, false)?.ToString(Formatting.None);
        }

        public void SetValue(string path, object value)
        {
            SetValues(new Dictionary<string, object> { { path, value } });
        }

        /// <summary>
        /// Записывает значения по путям через точку, сохраняет файл и обновляет ConfigObject
        /// </summary>
        public void SetValues(IEnumerable<KeyValuePair<string, object>> values)
        {
            foreach (var kv in values)
            {
                var parts = kv.Key.Split('.');
                // Every parent segment is created, or replaced by an empty object when it is not
                // one. For a one-segment key the parent path is empty and Find returns the root.
                // For example, "transform.resizer.width" takes the parent "transform.resizer".
                var parent = (JObject)Find(string.Join(".", parts.Take(parts.Length - 1)), true);
                // The existing property's spelling is reused, so a key differing only in case
                // overwrites that property instead of adding a second one.
                var name = parent.Properties().FirstOrDefault(p => string.Equals(p.Name, parts.Last(), StringComparison.OrdinalIgnoreCase))?.Name ?? parts.Last();
                parent[name] = kv.Value == null ? JValue.CreateNull() : JToken.FromObject(kv.Value);
            }
            // The file is written once after all values are set, not once per key.
            SaveConfig();
            RefreshConfigObjectFromJson();
        }

        public void SaveConfig()
        {
            if (ConfigFilePath == null) return;
            // Saving always targets the user data folder, so a config read from the seed is copied
            // out here and ConfigFilePath then points at the user copy.
            var userPath = relativePath != null ? PluginPaths.GetUserDataPath(relativePath) : ConfigFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(userPath)!);
            File.WriteAllText(userPath, JsonRoot.ToString(Formatting.Indented));
            ConfigFilePath = userPath;
        }

        private JToken Find(string path, bool create)
        {
            JToken current = JsonRoot;
            if (string.IsNullOrEmpty(path)) return current;
            foreach (var part in path.Split('.'))
            {
                var obj = current as JObject;
                if (obj == null) return null;
                var prop = obj.Properties().FirstOrDefault(p => string.Equals(p.Name, part, StringComparison.OrdinalIgnoreCase));
                // With create, a value in the path that is not an object is overwritten by an
                // empty object, and its old content is lost.
                if (prop == null || (create && prop.Value.Type != JTokenType.Object))
                {
                    if (!create) return null;
                    var child = new JObject();
                    obj[prop?.Name ?? part] = child;
                    current = child;
                }
                else
                {
                    current = prop.Value;
                }
            }
            return current;
        }
    }
}
