/*
 * Builds the data behind the Navigator tree from the model's object collection. NavigatorData
 * refreshes the Last* view flags and filters the whole model, while NavigatorDataForIds takes only
 * the given ids. Both hand their object list to ReadNavigatorData, which turns each object into a
 * NavigatorObjectData with level, category name, visibility in the active view and grouping
 * values. It can also store the raw object in a cache, keyed by id, that the caller supplies.
 */
using Renga;
using Velveren.Common;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Объект модели для дерева Навигатора (009): имя, уровень, категория (тип объекта),
    /// закрепление, видимость в активном виде и значения свойств группировки по порядку
    /// </summary>
    public class NavigatorObjectData
    {
        public int Id { get; set; }
        public string UniqueId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Level label as built in ReadNavigatorData; an empty string when the object has no level.
        /// </summary>
        public string Level { get; set; }
        /// <summary>
        /// Elevation of that level; it stays 0 when no level is found.
        /// </summary>
        public double Elevation { get; set; }
        public Guid CategoryId { get; set; }
        /// <summary>
        /// Display name of the object type, or an empty string when the type has no known name.
        /// </summary>
        public string Category { get; set; }
        public bool Pinned { get; set; }
        /// <summary>
        /// Whether ViewCategoryVisibility reports the object as hidden in the active view.
        /// </summary>
        public bool Hidden { get; set; }
        /// <summary>
        /// One entry per grouping property, in config order; an entry is null when the object lacks
        /// that property or its value.
        /// </summary>
        public List<string> GroupValues { get; set; } = new List<string>();
    }

    /// <summary>
    /// Члены App для Навигатора (009): данные дерева объектов модели и вид, для которого оно
    /// строится (Last* - каким был активный вид при последнем чтении)
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Set on every GetActiveViewStateKey call; both flags are false when there is no project
        /// or no active view.
        /// </summary>
        public bool LastIsAssemblyView { get; private set; }
        public bool LastIsDrawingView { get; private set; }
        public string LastAssemblyName { get; private set; }
        public string LastDrawingName { get; private set; }

        /// <summary>Ключ активного вида ("тип:id"); запоминает, сборка это или чертеж</summary>
        public string GetActiveViewStateKey()
        {
            // The flags are a side effect; the key itself comes from ViewStateKey.Build.
            var view = GetActiveView();
            LastIsAssemblyView = view?.Type == ViewType.ViewType_Assembly;
            LastIsDrawingView = view?.Type == ViewType.ViewType_Drawing;
            return ViewStateKey.Build(renga);
        }

        /// <summary>
        /// Объекты модели для дерева: уровни - узлы, а не объекты; mergeLevels - уровни с одним
        /// именем в одном узле; skipModelLines - без линий модели; nameFilter - часть имени (пусто - все)
        /// </summary>
        public Dictionary<int, NavigatorObjectData> NavigatorData(string nameFilter, bool mergeLevels, bool skipModelLines,
            NavigatorGroupingConfig config, Dictionary<int, object> modelObjectCache)
        {
            // Called only to refresh the Last* flags; the returned key is discarded.
            GetActiveViewStateKey();
            var objects = GetProject()?.Model?.GetObjects();
            // No project gives null rather than an empty dictionary, so callers can tell a missing
            // model from an empty result.
            if (objects == null) return null;
            // Levels are excluded because they become tree nodes. Name matching is a
            // case-insensitive substring test, and a null name is treated as empty, so it passes
            // only an empty filter.
            var all = Enumerable.Range(0, objects.Count).Select(objects.GetByIndex)
                .Where(o => o.ObjectType != ObjectTypes.Level && !(skipModelLines && o.ObjectType == ObjectTypes.Line3D))
                .Where(o => string.IsNullOrEmpty(nameFilter) || (o.Name ?? "").IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0);
            // The full tree always includes hidden objects and grouping values.
            return ReadNavigatorData(objects, all.ToList(), true, true, mergeLevels, config, modelObjectCache);
        }

        /// <summary>То же для заданных id (новые и измененные объекты); несуществующие id пропускаются</summary>
        public Dictionary<int, NavigatorObjectData> NavigatorDataForIds(IEnumerable<int> ids, bool includeHidden, bool includeDisplayProperties,
            NavigatorGroupingConfig config, Dictionary<int, object> modelObjectCache)
        {
            var objects = GetProject()?.Model?.GetObjects();
            if (objects == null || ids == null) return null;
            // Duplicate ids are read once, and ids not in the model, as well as levels, are
            // dropped. mergeLevels is fixed to true here.
            var found = ids.Distinct().Select(objects.GetById).Where(o => o != null && o.ObjectType != ObjectTypes.Level).ToList();
            return ReadNavigatorData(objects, found, includeHidden, includeDisplayProperties, true, config, modelObjectCache);
        }

        private Dictionary<int, NavigatorObjectData> ReadNavigatorData(IModelObjectCollection objects, List<IModelObject> found,
            bool includeHidden, bool includeDisplayProperties, bool mergeLevels, NavigatorGroupingConfig config, Dictionary<int, object> modelObjectCache)
        {
            // Type names are keyed by type GUID. When several members share a GUID, the first name
            // wins, so duplicates do not make ToDictionary throw.
            var typeNames = Helper.EnumerateEntityTypeMembers().GroupBy(t => t.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
            // Visibility is read once for the whole batch, not once per object.
            var visibility = ViewCategoryVisibility.Read(GetActiveView(), found);
            var result = new Dictionary<int, NavigatorObjectData>();
            foreach (var o in found)
            {
                var hidden = visibility.IsHidden(o.ObjectType, o.Id);
                if (hidden && !includeHidden) continue;
                var data = new NavigatorObjectData
                {
                    Id = o.Id,
                    UniqueId = o.UniqueId.ToString("D"),
                    Name = o.Name,
                    Level = "",
                    CategoryId = o.ObjectType,
                    Category = typeNames.TryGetValue(o.ObjectType, out var typeName) ? typeName : "",
                    Pinned = o.Pinned,
                    Hidden = hidden,
                };
                // Only objects placed on a level get a label. A LevelId that does not resolve to a
                // level leaves Level empty and Elevation at 0.
                if (o is ILevelObject levelObject && objects.GetById(levelObject.LevelId) is ILevel level)
                {
                    // With mergeLevels, two levels named "Level 1" share the label "Level 1".
                    // Otherwise a level with id 42 becomes "Level 1 [42]", which keeps same-named
                    // levels apart.
                    data.Level = mergeLevels ? level.LevelName : $"{level.LevelName} [{levelObject.LevelId}]";
                    data.Elevation = level.Elevation;
                }
                if (includeDisplayProperties)
                    data.GroupValues = (config?.GroupByProperties ?? new List<string>()).Select(name => ReadPropertyText(o, name)).ToList();
                // Cache entries are overwritten by id, so a later read replaces the stored object.
                if (modelObjectCache != null) modelObjectCache[o.Id] = o;
                result[o.Id] = data;
            }
            return result;
        }

        /// <summary>Значение свойства объекта по имени текстом; нет свойства или значения - null</summary>
        private static string ReadPropertyText(IModelObject o, string propertyName)
        {
            var container = o.GetProperties();
            var ids = container.GetIds();
            for (var i = 0; i < ids.Count; i++)
            {
                var property = container.GetS(ids.Get(i).ToString());
                // Names are compared ignoring case, and the first matching property wins.
                if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase)) continue;
                // A property that exists but has no value gives null, the same as a missing
                // property.
                return property.HasValue() ? Helper.PropertyValueToString(Helper.GetValueByPropertyType(property)) : null;
            }
            return null;
        }
    }
}
