namespace Velveren.Import.Renga
{
    /// <summary>
    /// Свойство проекта для штампа: имя, тип ("String", "Enumeration", ...) и значения перечисления
    /// </summary>
    public class PropertyStampDescriptor
    {
        public string PropertyId { get; set; }
        public string Name { get; set; }
        public string PropertyType { get; set; }
        public List<string> EnumerationValues { get; set; } = new List<string>();
    }
}
