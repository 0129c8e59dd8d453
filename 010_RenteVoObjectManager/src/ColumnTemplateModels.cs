/*
 * Serializable Newtonsoft.Json models for column templates. A ColumnTemplateCollection holds the
 * stored list of templates together with a revision number, a migration flag and the save time.
 * Export wraps only a name and the columns in an envelope that carries a format tag. The columns
 * stay raw JArray data, so their entries pass through without a fixed schema.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.ObjectManager;

internal sealed class ColumnTemplate
{
    [JsonProperty("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("D");

    [JsonProperty("name")]
    public string Name { get; set; } = "Новый шаблон";

    [JsonProperty("source")]
    public string Source { get; set; } = "local";

    [JsonProperty("cloudProfileId")]
    public string? CloudProfileId { get; set; }

    [JsonProperty("remoteEtag")]
    public string? RemoteEtag { get; set; }

    [JsonProperty("columns")]
    public JArray Columns { get; set; } = new JArray();
}

internal sealed class ColumnTemplateCollection
{
    [JsonProperty("configRevision")]
    public int ConfigRevision { get; set; }

    [JsonProperty("sessionColumnsMigrated")]
    public bool SessionColumnsMigrated { get; set; }

    [JsonProperty("savedAt")]
    public DateTime? SavedAt { get; set; }

    [JsonProperty("templates")]
    public List<ColumnTemplate> Templates { get; set; } = new();
}

internal sealed class ColumnTemplateExportEnvelope
{
    [JsonProperty("format")]
    public string Format { get; set; } = "obtador.object-manager.column-template";

    [JsonProperty("formatVersion")]
    public string FormatVersion { get; set; } = "1.0";

    [JsonProperty("exportedAt")]
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;

    [JsonProperty("template")]
    public ColumnTemplateExportBody? Template { get; set; }
}

/// <summary>Тело шаблона при выгрузке и при импорте (без метаданных Obtador).</summary>
internal sealed class ColumnTemplateExportBody
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Unlike ColumnTemplate, the body has no id, source or etag, so an imported template gets new
    /// values.
    /// </summary>
    [JsonProperty("columns")]
    public JArray Columns { get; set; } = new JArray();
}
