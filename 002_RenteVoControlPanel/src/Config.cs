/*
 * Settings read from JSON by Newtonsoft.Json, with each property bound to the named key; the two
 * base URLs keep their defaults when their key is absent.
 */
using Newtonsoft.Json;

namespace RenteVo.ControlPanel
{
    public class Config
    {
        // PeÅ‚ny adres URL aplikacji panelu
        [JsonProperty("siteUrl")]
        public string SiteUrl { get; set; }

        // API kostek
        [JsonProperty("cubeLibraryId")]
        public string CubeLibraryId { get; set; }

        // domyÅ›lnie
        [JsonProperty("libraryApiBaseUrl")]
        public string LibraryApiBaseUrl { get; set; } = "https://portal.example/library/";

        // domyÅ›lnie
        [JsonProperty("cubeApiBaseUrl")]
        public string CubeApiBaseUrl { get; set; } = "https://portal.example/editor/";

        /// <summary>
        /// Because this is typed as object, Newtonsoft leaves the value as an untyped JSON token.
        /// </summary>
        [JsonProperty("Forms")]
        public object Forms { get; set; }
    }
}
