using Newtonsoft.Json;

namespace RenteVo.TepManager;

/// <summary>Одна строка отчёта о проверке свойств для простой плоскографии.</summary>
internal sealed class SimpleFlatographyPropertyHealthItem
{
    /// <summary>Ключ логического поля.</summary>
    [JsonProperty("fieldKey")]
    public string FieldKey { get; set; } = null!;

    /// <summary>Идентификатор свойства, если найден.</summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>Отображаемое имя свойства/атрибута.</summary>
    [JsonProperty("displayName")]
    public string DisplayName { get; set; } = null!;

    /// <summary>Статус проверки поля.</summary>
    [JsonProperty("status")]
    public string Status { get; set; } = null!;

    /// <summary>Роль поля.</summary>
    [JsonProperty("role")]
    public string? Role { get; set; }

    /// <summary>Уровень назначения.</summary>
    [JsonProperty("assignTarget")]
    public string? AssignTarget { get; set; }

    /// <summary>Можно ли автоматически создать поле (если отсутствует).</summary>
    [JsonProperty("canCreate")]
    public bool CanCreate { get; set; }

    /// <summary>Имя шаблона.</summary>
    [JsonProperty("presetName")]
    public string? PresetName { get; set; }

    /// <summary>Имя проекта.</summary>
    [JsonProperty("projectName")]
    public string? ProjectName { get; set; }
}

/// <summary>Отчёт о состоянии всех необходимых для формул полей.</summary>
internal sealed class SimpleFlatographyPropertyHealthReport
{
    /// <summary>Список всех проверенных полей.</summary>
    [JsonProperty("items")]
    public List<SimpleFlatographyPropertyHealthItem> Items { get; set; } = [];

    /// <summary>Флаг блокировки действий.</summary>
    [JsonProperty("blocksActions")]
    public bool BlocksActions { get; set; }

    /// <summary>Количество отсутствующих полей.</summary>
    [JsonProperty("missingCount")]
    public int MissingCount { get; set; }

    /// <summary>Количество полей с расхождением имен.</summary>
    [JsonProperty("nameMismatchCount")]
    public int NameMismatchCount { get; set; }

    /// <summary>true, если есть отсутствующие свойства, которые можно автоматически создать.</summary>
    [JsonProperty("canCreateAny")]
    public bool CanCreateAny { get; set; }

    /// <summary>true, если в проекте есть определения свойств.</summary>
    [JsonProperty("hasDefinitions")]
    public bool HasDefinitions { get; set; }

    /// <summary>Подсказка, если определения свойств не заданы.</summary>
    [JsonProperty("legacyHint")]
    public string? LegacyHint { get; set; }
}
