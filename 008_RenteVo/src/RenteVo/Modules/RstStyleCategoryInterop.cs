using Renga;

namespace RenteVo.Modules
{
    /// <summary>
    /// Категории стилей: стиль из коллекции «XStyles» относится к категории из коллекции
    /// «XCategories» проекта по своему параметру PlacementRstCategoryId (или параметру объекта).
    /// </summary>
    internal static class RstStyleCategoryInterop
    {
        private const string CategoryParameterName = "PlacementRstCategoryId";

        public static string GetCategoryCollectionForStyleCollection(string styleCollectionName) =>
            styleCollectionName != null && styleCollectionName.EndsWith("Styles", StringComparison.Ordinal)
                ? styleCollectionName.Substring(0, styleCollectionName.Length - "Styles".Length) + "Categories"
                : null;

        /// <summary>
        /// Тип объекта в виде Helper.GetTypeOfModelObject(obj, "en"): "wall", "lighting fixture"
        /// </summary>
        public static string GetCategoryCollectionForObjectType(string objectType) =>
            string.IsNullOrWhiteSpace(objectType) ? null
                : string.Concat(objectType.Split(' ').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1))) + "Categories";

        public static IEntityCollection GetProjectCollection(IProject project, string collectionName) =>
            project?.GetType().GetProperty(collectionName)?.GetValue(project) as IEntityCollection;

        public static bool TryResolveRstCategoryId(IParameterContainer styleParams, IParameterContainer objectParams, IEntity styleEntity,
            string styleName, int fallbackId, out int categoryId, out string resolutionMethod, IEntityCollection projectCategories)
        {
            categoryId = fallbackId;
            resolutionMethod = null;
            foreach (var (source, container) in new[] { ("style", styleParams), ("object", objectParams) })
            {
                var id = ReadCategoryId(container);
                if (id > 0 && (projectCategories == null || projectCategories.GetById(id) != null))
                {
                    categoryId = id;
                    resolutionMethod = source;
                    return true;
                }
            }
            return false;
        }

        private static int ReadCategoryId(IParameterContainer container)
        {
            var ids = container?.GetIds();
            for (int i = 0; i < (ids?.Count ?? 0); i++)
            {
                var parameter = container.Get(ids.Get(i));
                if (parameter?.Definition?.Name == CategoryParameterName && parameter.HasValue())
                    return parameter.GetIntValue();
            }
            return 0;
        }
    }
}
