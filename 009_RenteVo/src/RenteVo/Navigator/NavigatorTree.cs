using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Velveren.Common;

namespace RenteVo.Navigator
{
    /// <summary>
    /// Узел дерева Навигатора: уровень, папка группы, категория или объект (лист, id - id объекта).
    /// Id узлов ветвей те же, что в таблицах id -> объекты окна (BuildTreePayloadFromResolvedData).
    /// </summary>
    public class NavigatorTreeNode
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)] public int? Count { get; set; }
        [JsonProperty("visible", NullValueHandling = NullValueHandling.Ignore)] public bool? Visible { get; set; }
        [JsonProperty("pinned", NullValueHandling = NullValueHandling.Ignore)] public bool? Pinned { get; set; }
        [JsonProperty("elevation", NullValueHandling = NullValueHandling.Ignore)] public double? Elevation { get; set; }
        [JsonProperty("selected", NullValueHandling = NullValueHandling.Ignore)] public bool? Selected { get; set; }
        [JsonProperty("levelOffsetMm")] public double? LevelOffsetMm { get; set; }
        [JsonProperty("localZMm")] public double? LocalZMm { get; set; }
        [JsonProperty("children", NullValueHandling = NullValueHandling.Ignore)] public List<NavigatorTreeNode> Children { get; set; }
    }

    /// <summary>Дерево одного вида в кэше окна и его таблицы id ветвей -> объекты</summary>
    public class CachedTreeData
    {
        public object TreePayload { get; set; }
        public Dictionary<string, List<int>> LevelToObjectIds { get; set; }
        public Dictionary<string, List<int>> CategoryToObjectIds { get; set; }
        public Dictionary<string, List<int>> GroupToObjectIds { get; set; }
        public Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)> ResolvedNavigatorData { get; set; }
    }

    /// <summary>
    /// Строит дерево: уровни (по отметке) - папки групп (до 10 вложенных) - категории - объекты
    /// </summary>
    public static class NavigatorTreeBuilder
    {
        private const string DefaultGroupName = "Общая Геометрия";

        /// <summary>Часть id узла: всё, кроме букв, цифр и "_", заменяется на "-"</summary>
        public static string SanitizeTreeNodeIdPart(string part) => Regex.Replace(part ?? "", @"[^\p{L}\p{N}_]+", "-");

        public static List<NavigatorTreeNode> Build(
            Dictionary<int, (string Name, string Level, double Z, string Category, bool IsPinned, bool Hidden, string GroupKey, (string GroupNamePath, string[] PathComponents) GroupPath)> resolved,
            NavigatorGroupingConfig config, string initialSelectedName)
        {
            var roots = new List<NavigatorTreeNode>();
            var index = new Dictionary<string, NavigatorTreeNode>();

            NavigatorTreeNode Branch(List<NavigatorTreeNode> siblings, string id, string name, string type)
            {
                if (!index.TryGetValue(id, out var node))
                {
                    node = new NavigatorTreeNode { Id = id, Name = name, Type = type, Count = 0, Children = new List<NavigatorTreeNode>() };
                    index[id] = node;
                    siblings.Add(node);
                }
                node.Count++;
                return node;
            }

            foreach (var kv in resolved.OrderBy(kv => kv.Value.Z).ThenBy(kv => kv.Value.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var data = kv.Value;
                var siblings = roots;
                var levelKey = "level-all";
                if (config.GroupByLevel)
                {
                    levelKey = string.IsNullOrEmpty(data.Level) ? "level-none" : $"level-{data.Level.GetHashCode()}";
                    var level = Branch(roots, levelKey, string.IsNullOrEmpty(data.Level) ? "Без уровня" : data.Level, "level");
                    level.Elevation = data.Z;
                    siblings = level.Children;
                }

                var groupName = data.GroupKey ?? DefaultGroupName;
                var groupId = config.GroupByLevel ? $"grp-{levelKey}-{groupName.Replace(" ", "-")}" : $"grp-{groupName.Replace(" ", "-")}";
                var group = Branch(siblings, groupId, groupName, "group");
                var components = data.GroupPath.PathComponents ?? Array.Empty<string>();
                for (var j = 1; j < components.Length && j < 10; j++)
                {
                    groupId = $"{groupId}-{SanitizeTreeNodeIdPart(components[j])}";
                    group = Branch(group.Children, groupId, components[j], "group");
                }

                if (config.GroupByCategory)
                    group = Branch(group.Children, $"cat-{groupId}-{(data.Category ?? string.Empty).Replace(" ", "-")}", data.Category ?? "", "category");

                group.Children.Add(new NavigatorTreeNode
                {
                    Id = kv.Key.ToString(),
                    Name = data.Name,
                    Type = "object",
                    Visible = !data.Hidden,
                    Pinned = data.IsPinned,
                    Selected = !string.IsNullOrEmpty(initialSelectedName) && data.Name == initialSelectedName ? true : (bool?)null,
                });
            }
            return roots;
        }
    }
}
