namespace Velveren.Import.Renga
{
    /// <summary>Параметры RST-пакета, значения которых снимаются со стиля выделенного объекта</summary>
    public sealed class RstStyleCaptureArgs
    {
        public Guid EntityTypeId { get; set; }
        public string RstHash { get; set; }
        public string RstVersion { get; set; }
        public List<RstStyleCaptureParameter> Parameters { get; set; } = new List<RstStyleCaptureParameter>();
    }

    public sealed class RstStyleCaptureParameter
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public List<RstStyleCaptureEnumItem> EnumItems { get; set; } = new List<RstStyleCaptureEnumItem>();
    }

    public sealed class RstStyleCaptureEnumItem
    {
        public string Key { get; set; }
        public string Text { get; set; }
    }

    /// <summary>Стиль выделенного объекта: имя, категория и значения параметров</summary>
    public sealed class RstCapturedStyle
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string StyleName { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string RengaEntityTypeDisplayName { get; set; }
        public string CategoryCollectionName { get; set; }
        public string CategoryResolveMethod { get; set; }
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Члены App склада (015): применение RST-стиля и снятие стиля с выделенного объекта
    /// </summary>
    public partial class App
    {
        public sealed class RstApplyResult
        {
            public bool Success { get; set; }
            public int StyleId { get; set; }
            public string StyleName { get; set; }
            public string Message { get; set; }
            public bool IsCategoryUpdate { get; set; }
            public bool IsCategoryFork { get; set; }
            public List<string> Warnings { get; set; } = new List<string>();
        }

        // Не написано (см. отчет сессии): создание категории и стиля из RST-пакета в хосте.
        public Task<RstApplyResult> ApplyRstStyleAsync(Guid entityTypeId, string styleName, string rstHash, string rstVersion, byte[] rstBytes,
            List<(string name, string type, string value)> parameterValues,
            List<(Guid propertyGuid, string propertyName, string propertyType)> propertyDefinitions,
            string categoryCollection, string styleCollection,
            List<(Guid propertyGuid, string propertyName, string propertyType, string rawValue)> propertyValues,
            int packageId, IReadOnlyDictionary<string, int> portStandardValues) =>
            throw new NotImplementedException("ApplyRstStyleAsync не написан");

        // Не написано (см. отчет сессии): чтение стиля выделенного объекта.
        public RstCapturedStyle CaptureRstStyleFromSelection(Guid entityTypeId, string categoryCollectionName, string styleCollectionName,
            string modelObjectType, string displayName, string rstHash, string rstVersion, List<RstStyleCaptureParameter> parameters, byte[] rstBytes) =>
            throw new NotImplementedException("CaptureRstStyleFromSelection не написан");
    }
}
