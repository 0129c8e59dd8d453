using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager;

/// <summary>Один шаблон простой плоскографии (имя + настройки + копии определений свойств).</summary>
internal class SimpleFlatographyPreset
{
    /// <summary>Устойчивый идентификатор (глобально уникальный).</summary>
    [JsonProperty("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Display name defaults to a placeholder; nothing here makes it unique, so the Id, not the
    /// name, identifies a preset.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; } = "Новый шаблон";

    /// <summary>Источник шаблона (по умолчанию local).</summary>
    [JsonProperty("source")]
    public string Source { get; set; } = "local";

    /// <summary>Дата создания.</summary>
    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>Дата последнего сохранения содержимого (настройки/определения).</summary>
    [JsonProperty("modifiedAt")]
    public DateTime ModifiedAt { get; set; } = DateTime.Now;

    /// <summary>Идентификатор профиля в облаке плоскографии.</summary>
    [JsonProperty("cloudProfileId")]
    public string? CloudProfileId { get; set; }

    /// <summary>ETag профиля плоскографии в облаке (последняя известная версия на сервере).</summary>
    [JsonProperty("remoteEtag")]
    public string? RemoteEtag { get; set; }

    /// <summary>Дата последнего удалённого обновления по данным сервера (если известна).</summary>
    [JsonProperty("remoteUpdatedAt")]
    public DateTime? RemoteUpdatedAt { get; set; }

    /// <summary>
    /// Never null after construction, so callers can read settings without a null check; JSON
    /// deserialization may still replace it with null if the file holds an explicit null.
    /// </summary>
    [JsonProperty("settings")]
    public SimpleFlatographySettings Settings { get; set; } = new();

    /// <summary>Копии определений свойств (dataStorage) на момент сохранения.</summary>
    [JsonProperty("propertyDefinitions")]
    public List<JObject> PropertyDefinitions { get; set; } = [];
}
