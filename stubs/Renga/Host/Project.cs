// Stand-in for the host application: the project, read from a JSON project file of this
// stand-in's own format, with its model, materials, styles, property manager and operations.
//
// Project file (JSON; names are case-insensitive; lengths in mm, areas in m², volumes in m³,
// masses in kg, colours 0..255):
// {
//   "uniqueId": "guid",   // the project's unique id (optional; a new one on each opening)
//   "levels":    [ { "id": 1, "uniqueId": "guid", "name": "Этаж 1", "elevation": 0 } ],
//   "materials": [ { "id": 1, "name": "Бетон", "color": [128, 128, 128, 255] } ],
//   "layeredMaterials": [ { "id": 1, "name": "Стена 200", "group": "Wall", "baseLayerIndex": 0,
//                           "layers": [ { "materialId": 1, "thickness": 200 } ], "properties": [] } ],
//   "styles": { "LightingFixtureStyles": [ { "id": 1, "name": "...", "parameters": [], "properties": [] } ],
//               "SystemStyles": [ ... ] },       // keys: the IProject style collection names below
//   "propertyDefinitions": [ { "id": "guid", "name": "...", "type": "String" } ],
//   "objects": [ {
//       "id": 10, "uniqueId": "guid", "type": "Wall",   // type: a name of Renga.ObjectTypes
//       "name": "Стена 1", "levelId": 1,
//       "placement": [0, 0, 0], "box": [5000, 200, 3000],   // box from placement to placement + box
//       "materialId": 0, "layeredMaterialId": 1,
//       "parameters": [ { "guid": "...", "name": "...", "type": "Int", "value": 1 } ],     // ParameterValueType_*
//       "properties": [ { "guid": "...", "name": "...", "type": "Length", "value": 2500 } ], // PropertyType_*
//       "quantities": { "NominalLength": 5000, "Volume": 3 },   // Renga.QuantityIds names
//       "ports": [ { "name": "Port1", "flowDirection": "Outlet" } ],  // FlowDirectionType_*
//       "route": { "sourceId": 30, "targetId": 20, "sourcePortIndex": 0, "targetPortIndex": 0,
//                  "styleId": 1, "points": [[0, 0, 0], [1000, 0, 0]],      // objects of type "Route"
//                  "joints": [ { "routeId": 41, "parameter": 0.5 } ],
//                  "objectsOnRoute": [ { "id": 12, "parameter": 0.5 } ] } } ]
// }
// Geometry and hosting (Host/Generator.cs): "contour": [[x, y], ...] the plan baseline of a floor,
// room, wall or hatch (else from the box); "axis": [[x, y, z], [x, y, z]] of a beam or 3D line
// (else from the box); "hostId" the host of a hosted object; a port's "position" (from placement)
// and "routeId"; a system style's "category" (a SystemCategory name).
// Drawings (Host/ObjectManager.cs): "drawings": [ { "id": 500, "name": "Лист 1" } ].
// Levels are model objects of type Level. Properties of objects are registered in the property
// manager along with "propertyDefinitions". The file is only read: nothing writes it back.
// Each applied operation appends to the journal (<project file>.journal) a line per removed, created
// and changed object and per changed property: "Removed Object <uniqueId>", "Created Object <uniqueId>",
// "Edited Object <uniqueId>", "Edited Property <propertyId>".
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renga
{
    public partial class ProjectFile
    {
        public List<LevelObject> Levels { get; set; } = new List<LevelObject>();
        public List<Material> Materials { get; set; } = new List<Material>();
        public List<LayeredMaterial> LayeredMaterials { get; set; } = new List<LayeredMaterial>();
        public Dictionary<string, List<Entity>> Styles { get; set; } = new Dictionary<string, List<Entity>>();
        public List<PropertyDefinition> PropertyDefinitions { get; set; } = new List<PropertyDefinition>();
        public List<JObject> Objects { get; set; } = new List<JObject>();
    }

    public partial class Project : IProject, IModel, IMaterialManager, ILayeredMaterialManager
    {
        private readonly ProjectFile _file;
        private readonly PropertyManager _propertyManager;
        private Operation _activeOperation;

        public Project(string filePath)
        {
            FilePath = filePath;
            _file = JsonConvert.DeserializeObject<ProjectFile>(File.ReadAllText(filePath));
            Objects = _file.Levels.Concat(_file.Objects.Select(o =>
                (string)o["type"] == "Route" ? o.ToObject<RouteObject>() : o.ToObject<ModelObject>())).ToList();
            foreach (var o in Objects) o.Project = this;
            foreach (var lm in _file.LayeredMaterials)
                for (int i = 0; i < lm.Layers.Count; i++)
                {
                    lm.Layers[i].Id = i;
                    lm.Layers[i].Material = GetMaterial(lm.Layers[i].MaterialId);
                }
            _propertyManager = new PropertyManager(this, _file.PropertyDefinitions);
            foreach (var p in Objects.SelectMany(o => o.Properties).Where(p => !_file.PropertyDefinitions.Any(d => d.Id == p.Guid)))
                _file.PropertyDefinitions.Add(new PropertyDefinition { Id = p.Guid, Name = p.Name, TypeName = p.Type });
        }

        /// <summary>
        /// Объекты модели: уровни, затем объекты файла
        /// </summary>
        public List<ModelObject> Objects { get; }

        public string FilePath { get; }
        public IModel Model => this;
        public IMaterialManager MaterialManager => this;
        public ILayeredMaterialManager LayeredMaterialManager => this;
        public IPropertyManager PropertyManager => _propertyManager;
        IEntityCollection IProject.Materials => new Items<Material>(_file.Materials);
        public IDataExporter DataExporter => new DataExporter(this);

        public string JournalPath => FilePath + ".journal";
        public IProjectInfo ProjectInfo => new Info { UniqueIdS = Id.ToString() };

        private class Info : IProjectInfo
        {
            public string UniqueIdS { get; set; }
        }

        public IOperation CreateOperation() => new Operation(this);
        public bool HasActiveOperation() => _activeOperation != null;

        /// <summary>
        /// Пишет текстовый список объектов проекта (свой формат заглушки): заголовок, файлы
        /// сопоставлений, затем строка "id, тип, имя, uniqueId" на объект
        /// </summary>
        public int ExportToIfc2(string fileName, bool overwrite, IIfcExportSettings settings)
        {
            if (File.Exists(fileName) && !overwrite) return 1;
            var text = new StringBuilder();
            text.AppendLine("IFC export of " + FilePath);
            text.AppendLine($"entity types: {settings.EntityTypeMappingFilePath}; layers: {settings.LayerMappingFilePath}; values: {settings.ValueMappingFilePath}");
            foreach (var o in Objects) text.AppendLine($"{o.Id}\t{o.Type}\t{o.Name}\t{o.UniqueId}");
            File.WriteAllText(fileName, text.ToString());
            return 0;
        }

        // IModel
        public IModelObjectCollection GetObjects() => new Items<ModelObject>(Objects);
        public Guid Id => _file.UniqueId ??= Guid.NewGuid();

        public IMaterial GetMaterial(int id) => _file.Materials.FirstOrDefault(m => m.Id == id);
        public ILayeredMaterial GetLayeredMaterial(int id) => _file.LayeredMaterials.FirstOrDefault(m => m.Id == id);

        // Справочники стилей, которые код читает по имени свойства
        public IEntityCollection LayeredMaterials => new Items<LayeredMaterial>(_file.LayeredMaterials);
        public IEntityCollection WindowStyles => Styles(nameof(WindowStyles));
        public IEntityCollection DoorStyles => Styles(nameof(DoorStyles));
        public IEntityCollection LightingFixtureStyles => Styles(nameof(LightingFixtureStyles));
        public IEntityCollection WiringAccessoryStyles => Styles(nameof(WiringAccessoryStyles));
        public IEntityCollection ElectricalCircuitLineStyles => Styles(nameof(ElectricalCircuitLineStyles));
        public IEntityCollection ColumnStyles => Styles(nameof(ColumnStyles));
        public IEntityCollection BeamStyles => Styles(nameof(BeamStyles));
        public IEntityCollection DuctAccessoryStyles => Styles(nameof(DuctAccessoryStyles));
        public IEntityCollection DuctFittingStyles => Styles(nameof(DuctFittingStyles));
        public IEntityCollection DuctStyles => Styles(nameof(DuctStyles));
        public IEntityCollection ElectricalConductorStyles => Styles(nameof(ElectricalConductorStyles));
        public IEntityCollection ElectricDistributionBoardStyles => Styles(nameof(ElectricDistributionBoardStyles));
        public IEntityCollection ElementStyles => Styles(nameof(ElementStyles));
        public IEntityCollection EquipmentStyles => Styles(nameof(EquipmentStyles));
        public IEntityCollection PipeAccessoryStyles => Styles(nameof(PipeAccessoryStyles));
        public IEntityCollection PipeFittingStyles => Styles(nameof(PipeFittingStyles));
        public IEntityCollection PipeStyles => Styles(nameof(PipeStyles));
        public IEntityCollection PlateStyles => Styles(nameof(PlateStyles));
        public IEntityCollection PlumbingFixtureStyles => Styles(nameof(PlumbingFixtureStyles));
        public IEntityCollection SystemStyles => Styles(nameof(SystemStyles));
        public IEntityCollection Assemblies => Styles(nameof(Assemblies));

        private IEntityCollection Styles(string name) => new StyleCollection(this, name);

        /// <summary>
        /// Цвет объекта: его материал, базовый слой многослойного материала или серый по умолчанию
        /// </summary>
        public Color ColorOf(ModelObject o)
        {
            var layered = o.HasLayeredMaterial() ? _file.LayeredMaterials.FirstOrDefault(m => m.Id == o.LayeredMaterialId) : null;
            var material = o.HasMaterial() ? GetMaterial(o.MaterialId) : layered?.Layers[layered.BaseLayerIndex].Material;
            return material?.Color ?? new Color { Red = 200, Green = 200, Blue = 200, Alpha = 255 };
        }

        /// <summary>
        /// Снимок изменяемого состояния (параметры и свойства всех сущностей, реестр свойств);
        /// возвращает действие, которое его восстанавливает
        /// </summary>
        internal Action Snapshot()
        {
            var entities = Objects.Concat<Entity>(_file.Materials).Concat(_file.LayeredMaterials).Concat(_file.Styles.Values.SelectMany(s => s));
            var lists = entities.SelectMany(e => new[] { e.Parameters, e.Properties }).Select(l => (List: l, Items: l.ToList())).ToList();
            var values = lists.SelectMany(l => l.Items).Select(p => (Parameter: p, p.Value)).ToList();
            var definitions = _file.PropertyDefinitions.Select(d => (Definition: d, Expressions: d.Expressions.ToList())).ToList();
            var objects = SnapshotObjects() + SnapshotDrawings();
            return () =>
            {
                objects();
                foreach (var (list, items) in lists) { list.Clear(); list.AddRange(items); }
                foreach (var (parameter, value) in values) parameter.Value = value;
                _file.PropertyDefinitions.Clear();
                foreach (var (definition, expressions) in definitions)
                {
                    definition.Expressions = expressions.ToDictionary(e => e.Key, e => e.Value);
                    _file.PropertyDefinitions.Add(definition);
                }
            };
        }

        private class Operation : IOperation
        {
            private readonly Project _project;
            private Action _restore;
            private Dictionary<ModelObject, Dictionary<Guid, object>> _before;

            public Operation(Project project) => _project = project;

            private Dictionary<ModelObject, Dictionary<Guid, object>> Values() =>
                _project.Objects.ToDictionary(o => o, o => o.Parameters.Concat(o.Properties).GroupBy(p => p.Guid).ToDictionary(g => g.Key, g => g.First().Value));

            public void Start()
            {
                _restore = _project.Snapshot();
                _before = Values();
                _project._activeOperation = this;
            }

            /// <summary>
            /// Пишет в журнал удаленные, созданные и измененные объекты и свойства
            /// </summary>
            public void Apply()
            {
                _project._activeOperation = null;
                var lines = _before.Keys.Where(o => !_project.Objects.Contains(o)).Select(o => "Removed Object " + o.UniqueId).ToList();
                foreach (var after in Values())
                {
                    if (!_before.ContainsKey(after.Key)) lines.Add("Created Object " + after.Key.UniqueId);
                    var before = _before.TryGetValue(after.Key, out var known) ? known : new Dictionary<Guid, object>();
                    var changed = after.Value.Where(kv => !before.TryGetValue(kv.Key, out var v) || !Equals(v, kv.Value)).Select(kv => kv.Key).ToList();
                    if (changed.Count == 0) continue;
                    lines.Add("Edited Object " + after.Key.UniqueId);
                    lines.AddRange(changed.Select(id => "Edited Property " + id));
                }
                if (lines.Count > 0) File.AppendAllLines(_project.JournalPath, lines);
            }

            public void Rollback()
            {
                _restore?.Invoke();
                _project._activeOperation = null;
            }
        }
    }

    /// <summary>
    /// Зарегистрированное свойство проекта (оно же описание при регистрации)
    /// </summary>
    public partial class PropertyDefinition : IPropertyDescription
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Имя PropertyType без префикса (как в файле проекта)
        /// </summary>
        [JsonProperty("type")]
        public string TypeName { get; set; }
        public PropertyType Type => Units.Parse<PropertyType>(TypeName);
        public Array EnumerationItems { get; set; }
        /// <summary>
        /// Выражения по типам объектов (Guid типа строкой)
        /// </summary>
        public Dictionary<string, string> Expressions { get; set; } = new Dictionary<string, string>();

        public void SetEnumerationItems(Array enumItems) => EnumerationItems = enumItems;
        void IPropertyDescription._VtblGap1_2() { }
    }

    public partial class PropertyManager : IPropertyManager
    {
        private readonly Project _project;
        private readonly List<PropertyDefinition> _definitions;

        public PropertyManager(Project project, List<PropertyDefinition> definitions)
        {
            _project = project;
            _definitions = definitions;
        }

        private PropertyDefinition Find(string id) => _definitions.FirstOrDefault(d => d.Id == Guid.Parse(id));

        public int PropertyCount => _definitions.Count;
        public string GetPropertyIdS(int index) => _definitions[index].Id.ToString();
        public string GetPropertyNameS(string id) => Find(id)?.Name;
        public PropertyType GetPropertyTypeS(string id) => Find(id).Type;

        public IPropertyDescription CreatePropertyDescription(string name, PropertyType type) =>
            new PropertyDefinition { Name = name, TypeName = type.ToString().Replace("PropertyType_", "") };

        public void RegisterProperty2(Guid id, IPropertyDescription description)
        {
            var definition = (PropertyDefinition)description;
            definition.Id = id;
            _definitions.Add(definition);
        }

        public void RegisterPropertyS2(string id, IPropertyDescription description) => RegisterProperty2(Guid.Parse(id), description);

        public void RegisterPropertyS(string id, string name, PropertyType type) => RegisterProperty2(Guid.Parse(id), CreatePropertyDescription(name, type));

        /// <summary>
        /// Объекты этого типа получают свойство (без значения)
        /// </summary>
        public void AssignPropertyToTypeS(string propertyId, string objectType)
        {
            var definition = Find(propertyId);
            foreach (var o in _project.Objects.Where(o => o.ObjectType == Guid.Parse(objectType) && !o.Properties.Any(p => p.Guid == definition.Id)))
                o.Properties.Add(new Parameter { Guid = definition.Id, Name = definition.Name, Type = definition.TypeName });
        }

        public void SetExpressionS(string propertyId, string objectType, string expression) => Find(propertyId).Expressions[objectType] = expression;
    }
}
