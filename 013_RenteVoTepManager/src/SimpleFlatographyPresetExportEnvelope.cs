using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager;

/// <summary>Конверт JSON для экспорта шаблона простой плоскографии. Поля <c>format/formatVersion</c> описывают формат файла.</summary>
internal class SimpleFlatographyPresetExportEnvelope
{
    [JsonProperty("format")]
    public string Format { get; set; } = "SimpleFlatographyPreset";

    [JsonProperty("formatVersion")]
    public string FormatVersion { get; set; } = "1.0";

    /// <summary>
    /// Stamped in UTC, unlike the local-time dates stored in presets and the collection file.
    /// </summary>
    [JsonProperty("exportedAt")]
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null-forgiving default: a freshly built envelope has no body until the caller assigns one.
    /// </summary>
    [JsonProperty("preset")]
    public SimpleFlatographyPresetExportBody Preset { get; set; } = null!;
}

/// <summary>Тело пресета в файле экспорта: без удалённых Id и кэша синхронизации.</summary>
internal class SimpleFlatographyPresetExportBody
{
    /// <summary>
    /// Body fields start null; only name, settings and definitions travel, not ids, source, dates
    /// or cloud sync data.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; } = null!;

    [JsonProperty("settings")]
    public SimpleFlatographySettings Settings { get; set; } = null!;

    /// <summary>Копии определений свойств шаблона.</summary>
    [JsonProperty("propertyDefinitions")]
    public List<JObject> PropertyDefinitions { get; set; } = null!;
}
