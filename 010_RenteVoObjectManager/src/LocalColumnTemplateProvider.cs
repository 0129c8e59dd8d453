/*
 * Stores the user's column templates in one JSON file and offers listing, lookup, add, update,
 * delete, a one-time migration, export and import. It keeps no data in memory: every call loads
 * the file afresh, and every change loads, edits and saves the whole collection. Column arrays
 * passed in are deep-copied, so later edits by the caller do not reach stored templates.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Common;

namespace RenteVo.ObjectManager
{
    /// <summary>
    /// Шаблоны колонок пользователя в файле tools/ObjectManager/column-templates.json (папка данных
    /// пользователя); каждое изменение сразу пишется в файл
    /// </summary>
    internal sealed class LocalColumnTemplateProvider
    {
        private readonly string _path;

        public LocalColumnTemplateProvider(string path = null)
        {
            // A given path replaces the default location under the user data folder.
            _path = path ?? PluginPaths.GetUserDataPath(ColumnTemplateConstants.RelativePath);
        }

        /// <summary>
        /// Null becomes an empty array, so templates written here always have a Columns array.
        /// </summary>
        public static JArray CloneColumns(JArray columns) => columns == null ? new JArray() : (JArray)columns.DeepClone();

        private ColumnTemplateCollection Load()
        {
            // A missing file reads as an empty collection, and so does JSON null.
            if (!File.Exists(_path)) return new ColumnTemplateCollection();
            return JsonConvert.DeserializeObject<ColumnTemplateCollection>(File.ReadAllText(_path)) ?? new ColumnTemplateCollection();
        }

        private void Save(ColumnTemplateCollection c)
        {
            // SavedAt is stamped in UTC on every save, and the folder is created if it is absent.
            c.SavedAt = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonConvert.SerializeObject(c, Formatting.Indented));
        }

        public List<ColumnTemplate> GetAll() => Load().Templates;

        /// <summary>
        /// Id comparison ignores case; no match gives null.
        /// </summary>
        public ColumnTemplate GetById(string id) =>
            Load().Templates.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

        public ColumnTemplate Add(string name, JArray columns)
        {
            var c = Load();
            // A blank or whitespace name becomes the default name; any other name is trimmed.
            var t = new ColumnTemplate { Name = string.IsNullOrWhiteSpace(name) ? "Новый шаблон" : name.Trim(), Columns = CloneColumns(columns) };
            c.Templates.Add(t);
            Save(c);
            return t;
        }

        /// <summary>null - шаблона с таким id нет</summary>
        public ColumnTemplate Update(string id, string name, JArray columns)
        {
            var c = Load();
            var t = c.Templates.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (t == null) return null;
            // A blank name keeps the old one, but Columns are always replaced; null columns leave
            // the template with an empty array.
            if (!string.IsNullOrWhiteSpace(name)) t.Name = name.Trim();
            t.Columns = CloneColumns(columns);
            Save(c);
            return t;
        }

        public bool Delete(string id)
        {
            var c = Load();
            // Removes every template whose id matches ignoring case; with no match, the file is
            // not rewritten.
            if (c.Templates.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) == 0) return false;
            Save(c);
            return true;
        }

        /// <summary>
        /// Первый запуск: колонки сессии (если есть) становятся шаблоном по умолчанию
        /// </summary>
        public void EnsureMigratedFromSessionColumns(JArray sessionColumns)
        {
            var c = Load();
            // Runs once per file: after the flag is saved, later calls return at once.
            if (c.SessionColumnsMigrated) return;
            // The default template is added only when session columns exist and no template
            // already has the default id. The flag is set and saved either way, so empty session
            // columns still end the migration.
            if (sessionColumns != null && sessionColumns.Count > 0 && !c.Templates.Any(t => t.Id == ColumnTemplateConstants.DefaultTemplateId))
                c.Templates.Add(new ColumnTemplate { Id = ColumnTemplateConstants.DefaultTemplateId, Name = "По умолчанию", Columns = CloneColumns(sessionColumns) });
            c.SessionColumnsMigrated = true;
            Save(c);
        }

        /// <summary>JSON выгрузки шаблона; null - шаблона нет</summary>
        public string ExportTemplate(string id)
        {
            var t = GetById(id);
            if (t == null) return null;
            return JsonConvert.SerializeObject(new ColumnTemplateExportEnvelope
            {
                Template = new ColumnTemplateExportBody { Name = t.Name, Columns = CloneColumns(t.Columns) }
            }, Formatting.Indented);
        }

        /// <summary>Новый локальный шаблон из файла выгрузки; null - не тот формат</summary>
        public ColumnTemplate ImportTemplate(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            ColumnTemplateExportEnvelope env;
            try { env = JsonConvert.DeserializeObject<ColumnTemplateExportEnvelope>(json); }
            catch (JsonException) { return null; }
            // Envelopes with another Format value or without a Template are rejected. A valid one
            // becomes a new local template through Add, which trims the name, copies the columns
            // and saves.
            if (env?.Format != ColumnTemplateConstants.ExportFormat || env.Template == null) return null;
            return Add(env.Template.Name, env.Template.Columns);
        }
    }
}
