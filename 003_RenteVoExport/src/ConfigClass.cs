/*
 * Typed model of a JSON configuration, bound by Newtonsoft.Json through the JsonProperty names.
 * Config groups the settings: forms as an untyped dynamic value, an Export section, remote and
 * local IFC mapping paths, and a list of additional strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RenteVo.Export
{
    public class Config
    {
        [JsonProperty("Forms")]
        public dynamic Forms { get; set; }

        [JsonProperty("export")]
        public Export Export { get; set; }

        [JsonProperty("exportIfcRemote")]
        public ExportIfcPaths ExportIfcRemote { get; set; }

        [JsonProperty("exportIfcLocal")]
        public ExportIfcPaths ExportIfcLocal { get; set; }

        [JsonProperty("additional")]
        public List<string> Additional { get; set; }
    }

    /// <summary>
    /// The export section. ExportDaeWeb reads folder, daeFolder and format from it and writes them
    /// back through the keys export.folder, export.daeFolder and export.format.
    /// </summary>
    public class Export
    {
        [JsonProperty("folder")]
        public string folder { get; set; }

        /// <summary>
        /// ExportDaeWeb prefers this value and uses folder only when it is null or whitespace.
        /// </summary>
        [JsonProperty("daeFolder")]
        public string daeFolder { get; set; }

        [JsonProperty("format")]
        public string format { get; set; }

        [JsonProperty("ifcFilePath")]
        public string ifcFilePath { get; set; }

        /// <summary>
        /// Nullable, so a key missing from the JSON stays null instead of becoming 0 or false.
        /// </summary>
        [JsonProperty("ifcExportMode")]
        public int? ifcExportMode { get; set; }

        [JsonProperty("ifcHideRooms")]
        public bool? ifcHideRooms { get; set; }

        [JsonProperty("ifcApiMainUrl")]
        public string ifcApiMainUrl { get; set; }

        [JsonProperty("defaultColor")]
        public int[] defaultColor { get; set; }

        [JsonProperty("glassColor")]
        public int[] glassColor { get; set; }

    }
}
