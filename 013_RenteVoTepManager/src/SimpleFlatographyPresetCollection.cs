/*
 * Serializable container that holds the local presets along with a format version, a save time and
 * a configuration revision counter.
 */
using Newtonsoft.Json;

namespace RenteVo.TepManager;

/// <summary>Файл со всеми локальными шаблонами простой плоскографии.</summary>
internal class SimpleFlatographyPresetCollection
{
    [JsonProperty("version")]
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Defaults to the local clock time at construction, unlike the UTC timestamp used by the
    /// export envelope.
    /// </summary>
    [JsonProperty("savedAt")]
    public DateTime SavedAt { get; set; } = DateTime.Now;

    /// <summary>Ревизия конфигурации шаблонов.</summary>
    [JsonProperty("configRevision")]
    public int ConfigRevision { get; set; }

    [JsonProperty("presets")]
    public List<SimpleFlatographyPreset> Presets { get; set; } = [];
}
