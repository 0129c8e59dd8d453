using Newtonsoft.Json.Linq;
using Velveren.Common;

namespace RenteVo.Navigator
{
    /// <summary>
    /// Локальные шаблоны группировки в настройках инструмента: Navigator.GroupingTemplates.Model|Drawing
    /// (id -> тело шаблона) и активный шаблон Navigator.ActiveGroupingTemplate.Model|Drawing
    /// </summary>
    public static class NavigatorGroupingConfigLoader
    {
        private static string Mode(bool isDrawingMode) => isDrawingMode ? "Drawing" : "Model";

        public static string GetTemplatesSettingsPath(bool isDrawingMode) => "Navigator.GroupingTemplates." + Mode(isDrawingMode);

        public static string GetActiveTemplateSettingsPath(bool isDrawingMode) => "Navigator.ActiveGroupingTemplate." + Mode(isDrawingMode);

        public static JObject GetTemplates<T>(Configuration<T> config, bool isDrawingMode) where T : class =>
            config?.JsonRoot.SelectToken(GetTemplatesSettingsPath(isDrawingMode)) as JObject ?? new JObject();

        /// <summary>
        /// Заданный страницей шаблон, если он есть; иначе сохраненный активный, если он есть;
        /// иначе первый шаблон режима (нет шаблонов - null)
        /// </summary>
        public static string GetActiveTemplateId<T>(Configuration<T> config, bool isDrawingMode, string requestedId) where T : class
        {
            var templates = GetTemplates(config, isDrawingMode);
            if (!string.IsNullOrWhiteSpace(requestedId) && templates[requestedId] is JObject) return requestedId;
            var active = config?.JsonRoot.SelectToken(GetActiveTemplateSettingsPath(isDrawingMode))?.Type == JTokenType.String
                ? (string)config.JsonRoot.SelectToken(GetActiveTemplateSettingsPath(isDrawingMode)) : null;
            if (!string.IsNullOrWhiteSpace(active) && templates[active] is JObject) return active;
            return templates.Properties().FirstOrDefault(p => p.Value is JObject)?.Name;
        }

        /// <summary>Группировка из тела шаблона; нет тела - по уровням, без категорий</summary>
        public static NavigatorGroupingConfig FromTemplate(JObject template) =>
            template?.ToObject<NavigatorGroupingConfig>() ?? new NavigatorGroupingConfig();
    }
}
