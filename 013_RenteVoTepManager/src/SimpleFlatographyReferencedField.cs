namespace RenteVo.TepManager;

/// <summary>Поле, на которое ссылается простая плоскография.</summary>
internal sealed class SimpleFlatographyReferencedField
{
    /// <summary>
    /// Null-forgiving default, so the caller must set the role before use.
    /// </summary>
    public string Role { get; set; } = null!;

    /// <summary>Идентификатор поля, если найден.</summary>
    public string? FieldId { get; set; }

    /// <summary>Куда назначается ссылка (<c>room</c> или <c>section</c>).</summary>
    public string AssignTarget { get; set; } = "room";
}
