/*
 * Defines a template that the property constructor saves as JSON: a named, ordered list of rows,
 * each pointing at a source path and carrying prefix and postfix text. The JsonProperty attributes
 * fix the camel-case keys used when it is stored and loaded. Clone makes a deep copy with fresh
 * ids for the template and every row, so editing the copy never touches the original's row
 * objects. NormalizeRowOrder rewrites each row's Order from its list position.
 */
using Newtonsoft.Json;

namespace RenteVo.Modules.PropertyConstructor;

/// <summary>
/// Шаблон для генерации свойства объекта
/// </summary>
public class PropertyTemplate
{
    [JsonProperty("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonProperty("name")]
    public string Name { get; set; } = "Новый шаблон";

    [JsonProperty("description")]
    public string Description { get; set; } = string.Empty;

    [JsonProperty("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [JsonProperty("modifiedAt")]
    public DateTime ModifiedAt { get; set; } = DateTime.Now;

    [JsonProperty("separator")]
    public string Separator { get; set; } = " ";

    [JsonProperty("rows")]
    public List<TemplateRow> Rows { get; set; } = new();

    /// <summary>
    /// Создает копию шаблона с новыми ID строк
    /// </summary>
    public PropertyTemplate Clone()
    {
        // The copy gets a new Id, fresh timestamps and a marked name, and its own Rows list, so
        // adding or removing rows on the clone leaves the source list unchanged.
        var clone = new PropertyTemplate
        {
            Id = Guid.NewGuid().ToString(),
            Name = Name + " (копия)",
            Description = Description,
            CreatedAt = DateTime.Now,
            ModifiedAt = DateTime.Now,
            Separator = Separator,
            Rows = new List<TemplateRow>()
        };

        foreach (var row in Rows)
        {
            // Each row is cloned so it gets a new Id, while its Order is kept and the rows stay in
            // the same relative order.
            clone.Rows.Add(row.Clone());
        }

        return clone;
    }

    /// <summary>
    /// Пересчитывает порядок строк в шаблоне начиная с 0
    /// </summary>
    public void NormalizeRowOrder()
    {
        // List position wins over the stored Order: rows holding Order 5, 2 and 9 in that list
        // order become 0, 1 and 2. TemplateExecutor sorts by Order, so after this call rows run in
        // list order.
        for (int i = 0; i < Rows.Count; i++)
        {
            Rows[i].Order = i;
        }
    }
}

public class TemplateRow
{
    [JsonProperty("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString();

    [JsonProperty("label")]
    public string Label { get; set; } = string.Empty;

    [JsonProperty("sourcePath")]
    public string SourcePath { get; set; } = string.Empty;

    [JsonProperty("sourceType")]
    public string SourceType { get; set; } = "Property";

    [JsonProperty("prefix")]
    public string Prefix { get; set; } = string.Empty;

    [JsonProperty("postfix")]
    public string Postfix { get; set; } = string.Empty;

    [JsonProperty("order")]
    public int Order { get; set; } = 0;

    [JsonProperty("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Создает копию строки с новым ID
    /// </summary>
    public TemplateRow Clone()
    {
        // Only the Id changes. Order, Enabled and all text fields are copied as they are.
        return new TemplateRow
        {
            Id = Guid.NewGuid().ToString(),
            Label = Label,
            SourcePath = SourcePath,
            SourceType = SourceType,
            Prefix = Prefix,
            Postfix = Postfix,
            Order = Order,
            Enabled = Enabled
        };
    }
}
