// Stand-in for the host: text objects (type ModelText, field "text" of the project file, one
// paragraph per line) with their rectangle (from the box, in the object's placement); drawings
// (field "drawings" of the project file: [{ "id": 500, "name": "Лист 1" }]), each a model of its own
// where operations create drawing texts and references to DXF files, and the drawing view that
// shows the first drawing (ViewType_Drawing, see Views.cs).

namespace Renga
{
    public partial class ModelObject : ITextObject
    {
        public string Text { get; set; }
        private RichTextDocument _richText;
        private Rect? _boundRect;

        public IRichTextDocument GetRichTextDocument() => _richText ??= new RichTextDocument(this);

        public Rect BoundRect
        {
            get => _boundRect ?? new Rect { Left = 0, Bottom = 0, Right = Box?[0] ?? 0, Top = Box?[1] ?? 0 };
            set => _boundRect = value;
        }
    }

    public class RichTextDocument : IRichTextDocument
    {
        private readonly ModelObject _owner;
        private readonly List<RichTextParagraph> _paragraphs;

        public RichTextDocument(ModelObject owner)
        {
            _owner = owner;
            _paragraphs = (owner.Text ?? "").Split('\n').Where(l => l.Length > 0)
                .Select(l => new RichTextParagraph(this, new RichTextToken { Text = l })).ToList();
        }

        public int ParagraphCount => _paragraphs.Count;
        public IRichTextParagraph GetParagraph(int index) => _paragraphs[index];
        public void AppendParagraph(RichTextToken[] tokens) { _paragraphs.Add(new RichTextParagraph(this, tokens)); Sync(); }

        /// <summary>Текст объекта следует за абзацами</summary>
        internal void Sync() => _owner.Text = string.Join("\n", _paragraphs.Select(p => string.Concat(p.Tokens.Select(t => t.Text))));
    }

    public class RichTextParagraph : IRichTextParagraph
    {
        private readonly RichTextDocument _doc;
        internal readonly List<RichTextToken> Tokens;

        public RichTextParagraph(RichTextDocument doc, params RichTextToken[] tokens) { _doc = doc; Tokens = tokens.ToList(); }

        public int TokenCount => Tokens.Count;
        public RichTextToken GetToken(int index) => Tokens[index];
        public void InsertToken(int index, RichTextToken token) { Tokens.Insert(index, token); _doc.Sync(); }
    }
}

namespace Renga
{
    public partial class ModelView
    {
        // Вид модели: чертёж он не показывает
        public int RepresentedEntityId => 0;
    }

    public partial class Entity
    {
        private readonly Guid _entityUniqueId = Guid.NewGuid();
        Guid IEntity.UniqueId => (this as ModelObject)?.UniqueId ?? _entityUniqueId;
    }

    public partial class NewEntityArgs
    {
        public Placement2D Placement2D { get; set; }
    }

    public partial class ProjectFile
    {
        public List<Drawing> Drawings { get; set; } = new List<Drawing>();
    }

    public partial class Project
    {
        public List<Drawing> DrawingList => _file.Drawings.Select(d => { d.Project = this; return d; }).ToList();

        public IEntityCollection Drawings2 => new Items<Drawing>(DrawingList);

        /// <summary>Снимок объектов чертежей для отката операции</summary>
        private Action SnapshotDrawings()
        {
            var lists = _file.Drawings.Select(d => (Drawing: d, Objects: d.Objects.ToList())).ToList();
            return () =>
            {
                foreach (var (d, objects) in lists) { d.Objects.Clear(); d.Objects.AddRange(objects); }
            };
        }
    }

    /// <summary>
    /// Чертёж: сущность проекта и модель, в которой (только внутри операции проекта) создаются
    /// тексты и ссылки на DXF-файлы
    /// </summary>
    public partial class Drawing : Entity, IModel
    {
        public static readonly Guid TextTypeId = new Guid("688cce66-411f-44a2-a5cc-149bdde3169c");
        public static readonly Guid ReferenceTypeId = new Guid("939595f1-a6a7-4ee7-9a54-27950f209e92");

        [Newtonsoft.Json.JsonIgnore] internal Project Project;
        [Newtonsoft.Json.JsonIgnore] public List<ModelObject> Objects { get; } = new List<ModelObject>();

        Guid IModel.Id => ((IEntity)this).UniqueId;
        public IModelObjectCollection GetObjects() => new Items<ModelObject>(Objects);
        public INewEntityArgs CreateNewEntityArgs() => new NewEntityArgs();

        public IModelObject CreateObject(INewEntityArgs args)
        {
            if (Project == null || !Project.HasActiveOperation()) throw new InvalidOperationException("CreateObject outside an operation");
            if (args.TypeId != TextTypeId && args.TypeId != ReferenceTypeId) throw new ArgumentException("Unknown drawing object type " + args.TypeId);
            if (args.TypeId == ReferenceTypeId && (string.IsNullOrEmpty(args.FilePath) || !File.Exists(args.FilePath) || new FileInfo(args.FilePath).Length == 0))
                throw new FileNotFoundException("CreateObject: DXF file missing or empty", args.FilePath);
            var created = new DrawingObject
            {
                Id = Objects.Select(o => o.Id).DefaultIfEmpty(Id).Max() + 1,
                TypeId = args.TypeId,
                Type = args.TypeId == TextTypeId ? "DrawingText" : "DrawingReference",
                Name = args.TypeId == TextTypeId ? "Текст" : Path.GetFileNameWithoutExtension(args.FilePath),
                FilePath = args.TypeId == ReferenceTypeId ? args.FilePath : null,
                Placement2D = args.Placement2D,
                Placement = new[] { args.Placement2D.Origin.X, args.Placement2D.Origin.Y, 0 },
                Project = Project,
            };
            Objects.Add(created);
            return created;
        }

        public void DeleteObjectById(int id)
        {
            if (Project == null || !Project.HasActiveOperation()) throw new InvalidOperationException("DeleteObjectById outside an operation");
            Objects.RemoveAll(o => o.Id == id);
        }

        public int GetIdFromUniqueIdS(string uniqueId) => Objects.FirstOrDefault(o => o.UniqueId.ToString() == uniqueId)?.Id ?? 0;
        public string GetUniqueIdFromIdS(int id) => Objects.FirstOrDefault(o => o.Id == id)?.UniqueId.ToString() ?? "";
    }

    /// <summary>Объект чертежа: текст (rich text объекта) или ссылка на DXF-файл с размещением и масштабом</summary>
    public class DrawingObject : ModelObject, IModelObject
    {
        public Guid TypeId { get; set; }
        public string FilePath { get; set; }
        public Placement2D Placement2D { get; set; }
        Guid IModelObject.ObjectType => TypeId;
    }

    /// <summary>Вид чертежа: показывает первый чертёж проекта</summary>
    public sealed class DrawingView : ModelView, IModelView
    {
        private readonly int _id;
        private readonly int _drawingId;

        private DrawingView(Project project, int id, int drawingId) : base(project)
        {
            _id = id;
            _drawingId = drawingId;
        }

        int IView.Id => _id;
        ViewType IView.Type => ViewType.ViewType_Drawing;
        int IModelView.RepresentedEntityId => _drawingId;

        /// <summary>Вид чертежа, если выбран тип ViewType_Drawing и в проекте есть чертёж; иначе null</summary>
        internal static IView For(Project project, ViewType type, int id) =>
            type == ViewType.ViewType_Drawing && project.DrawingList.Count > 0 ? new DrawingView(project, id, project.DrawingList[0].Id) : null;
    }
}

namespace Renga
{
    public partial class Project
    {
        public EngineeringObjectConnector EngineeringObjectConnector => new EngineeringObjectConnector(this);
    }

    public partial class ApplicationClass
    {
        /// <summary>Текст последней ошибки API (пусто - ошибок не было)</summary>
        public string LastError { get => _lastError; set => _lastError = value ?? ""; }
        internal static string _lastError = "";
    }

    /// <summary>Параметры соединения трассой (высоты и отступы лишь запоминаются)</summary>
    public class SystemConnectionParameters
    {
        public double Height { get; set; }
        public double offset { get; set; }
        public bool ConsiderEnclosingStructures { get; set; }
        public double HeightMagistral { get; set; }
        public double HeightBranch { get; set; }
        public double OffsetMagistral { get; set; }
        public double OffsetBranch { get; set; }
        public bool ConsiderEnclosingStructuresMagistral { get; set; }
        public bool ConsiderEnclosingStructuresBranch { get; set; }
    }

    /// <summary>
    /// Соединяет порты двух объектов новой трассой (внутри операции). Отказ (нет объекта или
    /// порта, порт уже занят, нет стиля системы этой категории) - текст в LastError приложения
    /// </summary>
    public class EngineeringObjectConnector
    {
        private readonly Project _project;

        internal EngineeringObjectConnector(Project project) => _project = project;

        public SystemConnectionParameters CreateElectricalSystemConnectionParameters() => new SystemConnectionParameters();
        public SystemConnectionParameters CreatePipeSystemConnectionParameters() => new SystemConnectionParameters();
        public SystemConnectionParameters CreateDuctSystemConnectionParameters() => new SystemConnectionParameters();

        /// <summary>
        /// The connection parameters passed as p are ignored in this stub: heights, offsets and
        /// enclosing structures do not shape the route, which always runs straight from one
        /// object's placement to the other's.
        /// </summary>
        public void CreateElectricalSystemConnection(SystemConnectionParameters p, int fromId, int fromPort, int toId, int toPort, SystemCategory category) =>
            Connect(fromId, fromPort, toId, toPort, category);
        public void CreatePipeSystemConnection(SystemConnectionParameters p, int fromId, int fromPort, int toId, int toPort, SystemCategory category) =>
            Connect(fromId, fromPort, toId, toPort, category);
        public void CreateDuctSystemConnection(SystemConnectionParameters p, int fromId, int fromPort, int toId, int toPort, SystemCategory category) =>
            Connect(fromId, fromPort, toId, toPort, category);

        private void Connect(int fromId, int fromPort, int toId, int toPort, SystemCategory category)
        {
            if (!_project.HasActiveOperation()) throw new InvalidOperationException("Connection outside an operation");
            var from = _project.Objects.FirstOrDefault(o => o.Id == fromId);
            var to = _project.Objects.FirstOrDefault(o => o.Id == toId);
            string error =
                from == null || to == null ? "Object not found"
                : fromPort < 0 || fromPort >= from.Ports.Count || toPort < 0 || toPort >= to.Ports.Count ? "Port not found"
                : _project.Objects.OfType<RouteObject>().Any(r => (r.Route.SourceId == fromId && r.Route.SourcePortIndex == fromPort) || (r.Route.TargetId == fromId && r.Route.TargetPortIndex == fromPort)
                    || (r.Route.SourceId == toId && r.Route.SourcePortIndex == toPort) || (r.Route.TargetId == toId && r.Route.TargetPortIndex == toPort)) ? "Port is already connected"
                : null;
            var style = _project.SystemStyles.GetIds().Cast<int>().Select(id => _project.GetSystemStyle(id)).FirstOrDefault(s => s.SystemCategory == category);
            if (error == null && style == null && _project.SystemStyles.GetIds().Length > 0)
                error = "Objects can't be connected in desired system category";
            if (error != null)
            {
                ApplicationClass._lastError = error;
                return;
            }
            int id = _project.Objects.Max(o => o.Id) + 1;
            from.Ports[fromPort].RouteId = id;
            to.Ports[toPort].RouteId = id;
            _project.Objects.Add(new RouteObject
            {
                Id = id,
                Type = nameof(ObjectTypes.Route),
                Name = "Трасса",
                Project = _project,
                LevelId = from.LevelId,
                Route = new RouteData
                {
                    SourceId = fromId, SourcePortIndex = fromPort, TargetId = toId, TargetPortIndex = toPort, StyleId = style?.Id ?? 0,
                    Points = new[] { from.Placement.ToArray(), to.Placement.ToArray() },
                },
            });
        }
    }
}
