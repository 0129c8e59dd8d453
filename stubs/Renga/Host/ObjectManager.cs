// Stand-in for the host: text objects (type ModelText, field "text" of the project file, one
// paragraph per line) with their rectangle (from the box, in the object's placement).

namespace Renga
{
    internal partial class ModelObject : ITextObject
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

    internal class RichTextDocument : IRichTextDocument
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

    internal class RichTextParagraph : IRichTextParagraph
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
    internal partial class ModelView
    {
        // Вид модели: чертёж он не показывает
        public int RepresentedEntityId => 0;
    }

    internal partial class Entity
    {
        private readonly Guid _entityUniqueId = Guid.NewGuid();
        Guid IEntity.UniqueId => (this as ModelObject)?.UniqueId ?? _entityUniqueId;
    }

    internal partial class NewEntityArgs
    {
        public Placement2D Placement2D { get; set; }
    }

    internal partial class Project
    {
        // В файле проекта этого формата чертежей нет
        public IEntityCollection Drawings2 => new Items<Entity>(new List<Entity>());
    }
}

namespace Renga
{
    /// <summary>
    /// Члены проекта, которые код берёт позднним связыванием (dynamic): объявлены в открытом базовом
    /// классе, потому что сам класс проекта внутренний
    /// </summary>
    public abstract partial class LateBoundProject
    {
        public abstract EngineeringObjectConnector EngineeringObjectConnector { get; }
    }

    internal partial class Project : LateBoundProject
    {
        public override EngineeringObjectConnector EngineeringObjectConnector => new EngineeringObjectConnector(this);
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
