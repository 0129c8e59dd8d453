// Stand-in for the host application: what 015 Warehouse calls beyond the rest.
// - Categories of fixtures and equipment from RST files: "<X>Categories".Create(args with FilePath)
//   keeps a category named after the file, whose style parameters are the file's parameters.json
//   ("styleParameters": groups of {name, type}); "<X>Styles".Create(args with CategoryId) makes a
//   style of that category (the category's parameters without values, the category id in the
//   StyleParameters.CategoryId parameter, the name in "EntityName").
// - The host's clipboard: Ctrl+C (a key-down of C with Ctrl, in any window of the process but a
//   text box with selected text) puts the selected objects on the clipboard in the host's own format
//   ("application/renga-modelData-v<major><minor>": UTF-8 JSON {"objects": [...]}, each object in
//   the project file's form); Ctrl+V, while the clipboard holds that format, pastes its objects into
//   the model in one operation (new ids, the first level when theirs is missing) and selects them;
//   without that format Ctrl+V goes on to the focused control (another program's text into a text box).
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renga
{
    public partial class ApplicationClass
    {
        static ApplicationClass() => System.Windows.Forms.Application.AddMessageFilter(new HostClipboardKeys());

        /// <summary>Формат буфера обмена объектов модели этой версии</summary>
        public static string ClipboardFormat => $"application/renga-modelData-v{new ApplicationClass().Version.Major}{new ApplicationClass().Version.Minor}";

        /// <summary>Ctrl+C: выделенные объекты в буфер обмена в формате хоста</summary>
        public static bool CopySelection()
        {
            if (_project == null) return false;
            var ids = ((int[])_selection.GetSelectedObjects()).ToList();
            var objects = _project.Objects.Where(o => ids.Contains(o.Id) && !(o is LevelObject)).ToList();
            if (objects.Count == 0) return false;
            var data = new DataObject();
            data.SetData(ClipboardFormat, new MemoryStream(Encoding.UTF8.GetBytes(new JObject { ["objects"] = new JArray(objects.Select(global::Renga.Project.ToClipboard)) }.ToString(Formatting.None))));
            Clipboard.SetDataObject(data, true);
            return true;
        }

        /// <summary>Ctrl+V: объекты из буфера обмена формата хоста - в модель; false - в буфере нет этого формата</summary>
        public static bool PasteClipboard()
        {
            IDataObject data;
            try { data = Clipboard.GetDataObject(); }
            catch (System.Runtime.Serialization.SerializationException)
            {
                // Mono читает формат, который процесс сам клал в буфер, как сериализованный объект; у другой
                // программы (отдает свои данные под любым форматом) это не он: формат больше не читается так,
                // и Ctrl+V идет дальше - в элемент с фокусом
                typeof(DataFormats.Format).GetField("is_serializable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(DataFormats.GetFormat(ClipboardFormat), false);
                return false;
            }
            if (_project == null || data == null || !data.GetDataPresent(ClipboardFormat)) return false;
            var bytes = data.GetData(ClipboardFormat) is MemoryStream stream ? stream.ToArray() : null;
            if (bytes == null) return false;
            var objects = (JArray)JObject.Parse(Encoding.UTF8.GetString(bytes))["objects"];
            _selection.SetSelectedObjects(_project.Paste(objects.OfType<JObject>()).ToArray());
            return true;
        }
    }

    /// <summary>Клавиши буфера обмена хоста (Ctrl+C, Ctrl+V) в окнах процесса</summary>
    internal sealed class HostClipboardKeys : IMessageFilter
    {
        public bool PreFilterMessage(ref System.Windows.Forms.Message m)
        {
            if (m.Msg != 0x100 || (Control.ModifierKeys & Keys.Control) == 0) return false;
            var key = (Keys)(int)m.WParam;
            if (key == Keys.V) return ApplicationClass.PasteClipboard();
            if (key == Keys.C && !(Control.FromHandle(m.HWnd) is TextBoxBase { SelectionLength: > 0 })) return ApplicationClass.CopySelection();
            return false;
        }
    }

    public partial class Project
    {
        internal static JObject ToClipboard(ModelObject o)
        {
            JArray Values(List<Parameter> list) => new JArray(list.Select(p => new JObject { ["guid"] = p.Guid, ["name"] = p.Name, ["type"] = p.Type, ["value"] = p.Value == null ? null : JToken.FromObject(p.Value) }));
            return new JObject
            {
                ["type"] = o.Type, ["name"] = o.Name, ["levelId"] = o.LevelId,
                ["placement"] = new JArray(o.Placement), ["box"] = o.Box == null ? null : new JArray(o.Box),
                ["materialId"] = o.MaterialId, ["layeredMaterialId"] = o.LayeredMaterialId,
                ["parameters"] = Values(o.Parameters), ["properties"] = Values(o.Properties),
                ["quantities"] = JObject.FromObject(o.Quantities),
                ["ports"] = new JArray(o.Ports.Select(p => new JObject { ["name"] = p.Name, ["flowDirection"] = p.FlowDirection })),
            };
        }

        /// <summary>Новые объекты из данных буфера обмена (в одной операции); их id</summary>
        internal List<int> Paste(IEnumerable<JObject> objects)
        {
            var operation = CreateOperation();
            operation.Start();
            var ids = new List<int>();
            foreach (var json in objects)
            {
                var o = json.ToObject<ModelObject>();
                o.Id = Objects.Max(x => x.Id) + 1;
                o.UniqueId = Guid.NewGuid();
                o.Project = this;
                if (!Objects.OfType<LevelObject>().Any(l => l.Id == o.LevelId))
                    o.LevelId = Objects.OfType<LevelObject>().FirstOrDefault()?.Id ?? 0;
                foreach (var p in o.Properties.Where(p => !_file.PropertyDefinitions.Any(d => d.Id == p.Guid)))
                    _file.PropertyDefinitions.Add(new PropertyDefinition { Id = p.Guid, Name = p.Name, TypeName = p.Type });
                Objects.Add(o);
                ids.Add(o.Id);
            }
            operation.Apply();
            return ids;
        }

        // Категории RST по видам объектов (имена коллекций, которые читает 015)
        public IEntityCollection LightingFixtureCategories => Categories(nameof(LightingFixtureCategories));
        public IEntityCollection EquipmentCategories => Categories(nameof(EquipmentCategories));
        public IEntityCollection PlumbingFixtureCategories => Categories(nameof(PlumbingFixtureCategories));
        public IEntityCollection WiringAccessoryCategories => Categories(nameof(WiringAccessoryCategories));
        public IEntityCollection ElectricDistributionBoardCategories => Categories(nameof(ElectricDistributionBoardCategories));
        public IEntityCollection MechanicalEquipmentCategories => Categories(nameof(MechanicalEquipmentCategories));
        public IEntityCollection MechanicalEquipmentStyles => Styles(nameof(MechanicalEquipmentStyles));

        private IEntityCollection Categories(string name) => new StyleCollection(this, name);

        internal List<Entity> List(string name)
        {
            if (!_file.Styles.TryGetValue(name, out var list)) _file.Styles[name] = list = new List<Entity>();
            return list;
        }
    }

    public partial class NewEntityArgs
    {
        public int CategoryId { get; set; }
    }

    public partial class Entity
    {
        /// <summary>Параметры стилей категории (из parameters.json RST-файла)</summary>
        [JsonIgnore]
        internal List<Parameter> StyleParameters = new List<Parameter>();
    }

    /// <summary>
    /// Справочник стилей или категорий проекта: Create добавляет категорию из RST-файла
    /// (FilePath) или стиль категории (CategoryId), только внутри операции
    /// </summary>
    public sealed class StyleCollection : Items<Entity>, IEntityCollection
    {
        private readonly Project _project;
        private readonly string _name;

        public StyleCollection(Project project, string name) : base(project.List(name))
        {
            _project = project;
            _name = name;
        }

        IEntity IEntityCollection.Create(INewEntityArgs args)
        {
            if (!_project.HasActiveOperation()) throw new InvalidOperationException("Create outside an operation");
            var list = _project.List(_name);
            var entity = new Entity { Id = list.Select(e => e.Id).DefaultIfEmpty(0).Max() + 1 };
            if (!string.IsNullOrEmpty(args.FilePath))
            {
                entity.Name = Path.GetFileNameWithoutExtension(args.FilePath);
                using var zip = new System.IO.Compression.ZipArchive(File.OpenRead(args.FilePath), System.IO.Compression.ZipArchiveMode.Read);
                var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "parameters.json", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("RST file without parameters.json");
                using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                var groups = JObject.Parse(reader.ReadToEnd())["styleParameters"] as JArray ?? new JArray();
                entity.StyleParameters = groups.SelectMany(g => g["params"] as JArray ?? new JArray()).Select(p => new Parameter
                {
                    Guid = Guid.NewGuid(), Name = (string)p["name"], Type = ValueType((string)p["type"]),
                }).ToList();
            }
            else
            {
                var category = _project.List(_name.Replace("Styles", "Categories")).FirstOrDefault(e => e.Id == args.CategoryId)
                    ?? throw new ArgumentException("No category " + args.CategoryId);
                entity.Name = category.Name;
                entity.Parameters = category.StyleParameters.Select(p => new Parameter { Guid = p.Guid, Name = p.Name, Type = p.Type }).ToList();
                entity.Parameters.Add(new Parameter { Guid = Items<Entity>.EntityNameParameterId, Name = "EntityName", Type = "String", Value = category.Name });
                entity.Parameters.Add(new Parameter { Guid = StyleParameters.CategoryId, Name = "CategoryId", Type = "Int", Value = category.Id });
            }
            list.Add(entity);
            Add(entity);
            return entity;
        }

        private static string ValueType(string rstType) => (rstType ?? "").ToLowerInvariant() switch
        {
            "integer" or "int" => "Int",
            "boolean" or "bool" => "Bool",
            "string" or "id" or "enum" or "enumeration" => "String",
            _ => "Double",
        };
    }
}
