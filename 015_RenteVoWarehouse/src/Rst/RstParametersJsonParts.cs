/*
 * Models for System.Text.Json over parameters.json. Named properties take only name, params and
 * type. Every other JSON property goes into Fields through [JsonExtensionData], so serializing the
 * object again writes those properties back. Newtonsoft ignores these attributes, so these types
 * must be read with System.Text.Json.
 */
namespace RenteVo.Warehouse.Rst;

using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>metadata из parameters.json (сохраняется как есть)</summary>
internal sealed class RstMetadata
{
    [JsonExtensionData]
    public Dictionary<string, object> Fields { get; set; } = new();
}

/// <summary>Группа параметров стиля: имя и параметры</summary>
internal sealed class RstParameterGroup
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("params")]
    public List<RstParameterJson> Params { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, object> Fields { get; set; } = new();
}

internal sealed class RstParameterJson
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, object> Fields { get; set; } = new();
}

/// <summary>Порт из parameters.json (поля сохраняются как есть)</summary>
internal sealed class RstPortJson
{
    /// <summary>
    /// With no named properties, every field of a port, its name included, lands in Fields.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object> Fields { get; set; } = new();
}
