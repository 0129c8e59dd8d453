namespace Velveren.Import.Renga
{
    /// <summary>
    /// Объекты модели со значением штампа и их видимость и закрепление в активном виде
    /// </summary>
    public class StampEnumerationMatchResult
    {
        public List<int> ObjectIds { get; set; } = new List<int>();
        public bool AnyVisible { get; set; }
        public bool AnyHidden { get; set; }
        public bool AnyPinned { get; set; }
        public bool AnyUnpinned { get; set; }
    }
}
