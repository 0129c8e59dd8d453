namespace Velveren.Import.Renga
{
    /// <summary>
    /// Что показать для значения свойства у выделения: нет выделения, пусто, одно значение, разные
    /// </summary>
    public enum PropertyStampSelectionDisplayKind
    {
        NoSelection,
        Empty,
        Value,
        Mixed,
    }
}
