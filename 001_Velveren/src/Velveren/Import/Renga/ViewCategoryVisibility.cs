using Renga;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Видимость объектов в виде модели по категориям (типам объектов): скрытые id каждой
    /// категории. Без вида модели (чертеж, таблица) объекты считаются видимыми.
    /// </summary>
    public sealed class ViewCategoryVisibility
    {
        private readonly Dictionary<Guid, HashSet<int>> _hiddenByCategory = new Dictionary<Guid, HashSet<int>>();

        public static ViewCategoryVisibility Read(IView view, IEnumerable<IModelObject> objects)
        {
            var result = new ViewCategoryVisibility();
            if (!(view is IModelView modelView)) return result;
            foreach (var o in objects)
            {
                if (modelView.IsObjectVisible(o.Id)) continue;
                if (!result._hiddenByCategory.TryGetValue(o.ObjectType, out var hidden))
                    result._hiddenByCategory[o.ObjectType] = hidden = new HashSet<int>();
                hidden.Add(o.Id);
            }
            return result;
        }

        public bool IsHidden(Guid category, int objectId) =>
            _hiddenByCategory.TryGetValue(category, out var hidden) && hidden.Contains(objectId);
    }
}
