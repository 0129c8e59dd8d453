/*
 * Style groups Property values for a graph sensor, keyed by Guid in Properties and by integer in
 * Parameters. Property holds an untyped value together with a source string and a source object.
 */
namespace Velveren.Geometry
{
    /// <summary>
    /// Стиль датчика для графа
    /// </summary>
    [Serializable]
    internal struct Style
    {
        public int Id { get; set; }
        public Dictionary<Guid, Property> Properties { get; set; }
        public Dictionary<int, Property> Parameters { get; set; }
    }

    [Serializable]
    public struct Property
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public string Source { get; set; }
        public object SourceObject { get; set; }
    }
}
