// Stand-in for the host application: what 013 TepManager calls beyond the rest - enumeration
// values, property descriptions and type assignments read back, and element styles created from a
// shape file (the style keeps the file and takes its name; its "EntityName" parameter renames it).
namespace Renga
{
    public partial class Parameter
    {
        public void SetEnumerationValue(string value) => Value = value;
    }

    public partial class PropertyDefinition
    {
        public Array GetEnumerationItems() => EnumerationItems;
    }

    public partial class PropertyManager
    {
        /// <summary>
        /// Назначено: у типа есть выражение свойства или объекты типа несут свойство
        /// </summary>
        public bool IsPropertyAssignedToTypeS(string propertyId, string entityType)
        {
            var definition = Find(propertyId);
            return definition != null && (definition.Expressions.ContainsKey(entityType)
                || _project.Objects.Any(o => o.ObjectType == Guid.Parse(entityType) && o.Properties.Any(p => p.Guid == definition.Id)));
        }

        public IPropertyDescription GetPropertyDescription2(Guid propertyId) => _definitions.FirstOrDefault(d => d.Id == propertyId);
        public IPropertyDescription GetPropertyDescription2S(string propertyId) => GetPropertyDescription2(Guid.Parse(propertyId));
    }

    public partial class NewEntityArgs
    {
        public string FilePath { get; set; }
    }

    public partial class Project
    {
        /// <summary>
        /// Стили элементов: коллекция пишет новые стили в список проекта
        /// </summary>
        IEntityCollection IProject.ElementStyles
        {
            get
            {
                if (!_file.Styles.TryGetValue("ElementStyles", out var list))
                    _file.Styles["ElementStyles"] = list = new List<Entity>();
                return new Items<Entity>(list) { Source = list, Project = this };
            }
        }
    }

    public partial class Items<T>
    {
        /// <summary>
        /// Список проекта, в который Create добавляет сущность
        /// </summary>
        internal List<Entity> Source;
        internal Project Project;

        public static readonly Guid EntityNameParameterId = new Guid("7b57355d-ed38-4ad3-91db-ab538a9c1d98");

        public INewEntityArgs CreateNewEntityArgs() => new NewEntityArgs();

        /// <summary>
        /// Новый стиль из файла формы (только внутри операции): id - следующий свободный
        /// </summary>
        public IEntity Create(INewEntityArgs args)
        {
            if (Source == null || Project == null || !Project.HasActiveOperation())
                throw new InvalidOperationException("Create: no collection to add to or no active operation");
            if (string.IsNullOrEmpty(args.FilePath) || new FileInfo(args.FilePath).Length == 0)
                throw new FileNotFoundException("Create: shape file missing or empty", args.FilePath);
            var name = Path.GetFileNameWithoutExtension(args.FilePath);
            var entity = new Entity
            {
                Id = Source.Select(e => e.Id).DefaultIfEmpty(0).Max() + 1,
                Name = name,
                Parameters = { new Parameter { Guid = EntityNameParameterId, Name = "EntityName", Type = "String", Value = name } }
            };
            Source.Add(entity);
            Add((T)(object)entity);
            return entity;
        }
    }

    public partial class Entity
    {
        string IEntity.Name => Parameters.FirstOrDefault(p => p.Guid == Items<Entity>.EntityNameParameterId)?.GetStringValue() ?? Name;
    }
}
