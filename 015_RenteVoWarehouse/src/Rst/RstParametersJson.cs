/*
 * Shape of an RST parameters.json for System.Text.Json, with each property mapped to its camelCase
 * JSON name. List properties start empty, so an absent array reads as an empty list.
 */
namespace RenteVo.Warehouse.Rst;

using System.Text.Json.Serialization;

internal sealed class RstParametersJson
{
    [JsonPropertyName("metadata")]
    public RstMetadata? Metadata { get; set; }

    [JsonPropertyName("styleParameters")]
    public List<RstParameterGroup> StyleParameters { get; set; } = new();

    [JsonPropertyName("ports")]
    public List<RstPortJson> Ports { get; set; } = new();

    [JsonPropertyName("portGroups")]
    public List<RstPortGroupJson> PortGroups { get; set; } = new();
}

/// <summary>
/// MinCount and MaxCount are nullable, so a missing bound stays null rather than becoming 0.
/// </summary>
internal sealed class RstPortGroupJson
{
    [JsonPropertyName("namePrefix")]
    public string NamePrefix { get; set; } = string.Empty;

    [JsonPropertyName("multiplicity")]
    public string? Multiplicity { get; set; }

    [JsonPropertyName("minCount")]
    public int? MinCount { get; set; }

    [JsonPropertyName("maxCount")]
    public int? MaxCount { get; set; }
}
