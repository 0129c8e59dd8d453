namespace Velveren.Common
{
    /// <summary>
    /// Группировка дерева Навигатора (009): по уровням, по категориям и по значениям свойств
    /// (имена свойств по порядку вложенности папок). Читается из тела шаблона группировки.
    /// </summary>
    public class NavigatorGroupingConfig
    {
        public bool GroupByLevel { get; set; } = true;
        public bool GroupByCategory { get; set; }
        public List<string> GroupByProperties { get; set; } = new List<string>();
    }
}
