/*
 * Holds three mapping file paths read from JSON; Config uses it for both its remote and its local
 * IFC export sections.
 */
using Newtonsoft.Json;

namespace RenteVo.Export
{
    public class ExportIfcPaths
    {
        [JsonProperty("entityTypeMappingFilePath")]
        public string entityTypeMappingFilePath { get; set; }

        [JsonProperty("layerMappingFilePath")]
        public string layerMappingFilePath { get; set; }

        [JsonProperty("valueMappingFilePath")]
        public string valueMappingFilePath { get; set; }
    }
}
