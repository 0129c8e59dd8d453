using System.Text.RegularExpressions;

namespace Velveren.Common
{
    /// <summary>
    /// Шаблон имени вида "{cab}.{lin}": Parameters - имена в фигурных скобках, Render подставляет значения
    /// </summary>
    public class Templater
    {
        private static readonly Regex Placeholder = new Regex(@"\{([^{}]+)\}");
        private readonly string _template;

        public Templater(string template)
        {
            _template = template ?? "";
            Parameters = Placeholder.Matches(_template).Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
        }

        public List<string> Parameters { get; }

        /// <summary>
        /// Параметр без значения заменяется пустой строкой
        /// </summary>
        public string Render(Dictionary<string, string> values) =>
            Placeholder.Replace(_template, m => values != null && values.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
    }
}
