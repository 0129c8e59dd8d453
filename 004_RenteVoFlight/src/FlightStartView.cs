using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.Flight
{
    /// <summary>
    /// Стартовый вид, который плагин должен открыть при следующем входе.
    /// Сохраняется в поле <c>startView</c> файла <c>index.json</c> хранилища проекта.
    /// </summary>
    internal sealed class FlightStartView
    {
        /// <summary>
        /// Written in lower case, but every comparison ignores case, so other spellings read from
        /// the file still count.
        /// </summary>
        public const string SourceLocal = "local";
        public const string SourceCloud = "cloud";

        /// <summary>
        /// <see cref="SourceLocal"/> или <see cref="SourceCloud"/>.
        /// </summary>
        [JsonProperty("source")]
        public string Source { get; set; }

        /// <summary>
        /// Id локального вида либо id облачного вида в формате <c>"{packId}:{index}"</c>.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        
        /// <summary>
        /// Для облачного источника: <c>personal</c> или <c>org</c>.
        /// </summary>
        [JsonProperty("scope", NullValueHandling = NullValueHandling.Ignore)]
        public string Scope { get; set; }

        [JsonIgnore]
        public bool IsCloud
        {
            get { return string.Equals(Source, SourceCloud, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Каноническая строка id облачного вида: <c>"{packId}:{index}"</c>.
        /// </summary>
        public static string CloudId(string packId, int index)
        {
            return string.Format("{0}:{1}", packId, index);
        }

        /// <summary>
        /// Безопасно разбирает id облачного вида; false, если формат неверный.
        /// </summary>
        public static bool TryParseCloudId(string id, out string packId, out int index)
        {
            packId = null;
            index = -1;
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            // The last colon is the separator, so a pack id may itself contain colons. For
            // example, "a:b:3" gives pack "a:b" and index 3.
            int sep = id.LastIndexOf(':');
            // Rejects a colon at the start or end: ":3" and "p:" both fail.
            if (sep <= 0 || sep >= id.Length - 1)
            {
                return false;
            }

            // Negative numbers are rejected even though int.TryParse accepts them, so "p:-1"
            // fails.
            if (!int.TryParse(id.Substring(sep + 1), out index) || index < 0)
            {
                return false;
            }

            packId = id.Substring(0, sep);
            return !string.IsNullOrWhiteSpace(packId);
        }

        /// <summary>
        /// JSON-объект стартового вида. Пустой scope опускается.
        /// </summary>
        public JObject ToJson()
        {
            var result = new JObject();
            // Null becomes an empty string, so the object always has "source" and "id" keys,
            // unlike Scope.
            result["source"] = Source ?? "";
            result["id"] = Id ?? "";
            if (!string.IsNullOrWhiteSpace(Scope))
            {
                result["scope"] = Scope;
            }
            return result;
        }
    }
}
