namespace Velveren.Import.Renga
{
    /// <summary>
    /// Значение свойства штампа у выделенных объектов: Display - показываемое значение,
    /// DistinctValues - разные непустые значения
    /// </summary>
    public class PropertyStampSelectionState
    {
        public bool HasSelection { get; set; }
        public string Display { get; set; } = string.Empty;
        public IReadOnlyList<string> DistinctValues { get; set; } = new List<string>();
        public PropertyStampSelectionDisplayKind DisplayKind { get; set; } = PropertyStampSelectionDisplayKind.NoSelection;
    }
}
