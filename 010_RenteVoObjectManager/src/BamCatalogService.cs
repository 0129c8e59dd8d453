/*
 * Keeps a list of BAM catalog entries loaded from a JSON file in the user data folder and answers
 * which types fit a given OPRO type and mounting. EnsureLocalFile followed by LoadFromDisk fills
 * the list; TrySyncFromUrlAsync can replace both the file and the list with a downloaded copy.
 */
using Newtonsoft.Json;
using Velveren.Common;

namespace RenteVo.ObjectManager
{
    /// <summary>
    /// Справочник типов БАМ: по типу ОПРО и способу монтажа - допустимые типы. Файл
    /// tools/ObjectManager/bam-catalog.json в папке данных пользователя, обновляется с адреса из
    /// настроек (bamCatalog.Url), если он задан
    /// </summary>
    public sealed class BamCatalogService
    {
        /// <summary>
        /// One catalog row; the property names are the JSON keys used in the file.
        /// </summary>
        public class Entry
        {
            public string typeOpro { get; set; }
            public string mounting { get; set; }
            public string[] types { get; set; }
        }

        private readonly string _path = PluginPaths.GetUserDataPath("tools/ObjectManager/bam-catalog.json");
        private List<Entry> _entries = new();

        public void EnsureLocalFile()
        {
            if (File.Exists(_path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // An empty JSON array, so a later LoadFromDisk yields an empty list.
            File.WriteAllText(_path, "[]");
        }

        /// <summary>
        /// Reads the file as it is, so the file must exist; JSON null gives an empty list.
        /// </summary>
        public void LoadFromDisk() =>
            _entries = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(_path)) ?? new List<Entry>();

        /// <summary>Скачивает справочник; удачный ответ заменяет файл. false - не удалось</summary>
        public async Task<bool> TrySyncFromUrlAsync(string url)
        {
            try
            {
                using var http = new System.Net.Http.HttpClient();
                string json = await http.GetStringAsync(url).ConfigureAwait(false);
                // Parsed before the file is written, so a failed download or invalid JSON leaves
                // both the file and the list untouched.
                var entries = JsonConvert.DeserializeObject<List<Entry>>(json);
                if (entries == null) return false;
                File.WriteAllText(_path, json);
                _entries = entries;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Both keys are compared ignoring case. Entries with null types add nothing, and
        /// duplicates across matching entries appear once; e.g. two matching entries with [A, B]
        /// and [B, C] give A, B, C.
        /// </summary>
        public IEnumerable<string> ResolveBamTypes(string typeOpro, string mounting) =>
            _entries.Where(e => string.Equals(e.typeOpro, typeOpro, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(e.mounting, mounting, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(e => e.types ?? new string[0]).Distinct();
    }
}
