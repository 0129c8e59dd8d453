// Stand-in for the host application: the data exporter. Each object with a box is exported as one
// mesh of six grids, one per face of its axis-aligned box (two triangles, four vertices and their
// normals each); the grid type of a face follows the object type. GetGrids pairs every grid with
// the colour of the object's material.

namespace Renga
{
    public partial class DataExporter : IDataExporter
    {
        private readonly List<ExportedObject> _objects;
        private readonly Project _project;

        public DataExporter(Project project)
        {
            _project = project;
            _objects = project.Objects.Where(o => o.Box != null).Select(o => new ExportedObject(o)).ToList();
        }

        public IExportedObject3DCollection GetObjects3D() => new Items<ExportedObject>(_objects);

        public IGridWithMaterialCollection GetGrids() =>
            new Items<GridWithMaterial>(_objects.SelectMany(e => e.Grids.Select(g => new GridWithMaterial(g, _project.ColorOf(e.Source)))));
    }

    public partial class ExportedObject : IExportedObject3D, IMesh
    {
        // Грани габарита: номера углов (бит 0 - X, бит 1 - Y, бит 2 - Z) против часовой стрелки
        // снаружи и нормаль; порядок: низ, верх, перед (-Y), зад (+Y), первый торец (-X), второй (+X)
        private static readonly int[][] Faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        private static readonly float[][] Normals = { new[] { 0f, 0, -1 }, new[] { 0f, 0, 1 }, new[] { 0f, -1, 0 }, new[] { 0f, 1, 0 }, new[] { -1f, 0, 0 }, new[] { 1f, 0, 0 } };

        // Типы гридов граней (в том же порядке) для типов объектов, у которых они есть
        private static readonly Dictionary<Guid, int[]> FaceTypes = new Dictionary<Guid, int[]>
        {
            { ObjectTypes.Wall, new[] { (int)GridTypes.Wall.Bottom, (int)GridTypes.Wall.Top, (int)GridTypes.Wall.FrontSide, (int)GridTypes.Wall.BackSide, (int)GridTypes.Wall.FirstButt, (int)GridTypes.Wall.SecondButt } },
            { ObjectTypes.Column, new[] { (int)GridTypes.Column.Bottom, (int)GridTypes.Column.Top, (int)GridTypes.Column.Side, (int)GridTypes.Column.Side, (int)GridTypes.Column.Side, (int)GridTypes.Column.Side } },
            { ObjectTypes.Door, new[] { (int)GridTypes.Door.Threshold, (int)GridTypes.Door.Frame, (int)GridTypes.Door.Solid, (int)GridTypes.Door.Solid, (int)GridTypes.Door.Reveal, (int)GridTypes.Door.Reveal } },
            { ObjectTypes.Window, new[] { (int)GridTypes.Window.Sill, (int)GridTypes.Window.Frame, (int)GridTypes.Window.Glass, (int)GridTypes.Window.Glass, (int)GridTypes.Window.Reveal, (int)GridTypes.Window.Reveal } },
        };

        public ExportedObject(ModelObject source)
        {
            Source = source;
            var p = source.Placement;
            var s = source.Box;
            FloatPoint3D Corner(int i) => new FloatPoint3D
            {
                X = (float)(p[0] + ((i & 1) != 0 ? s[0] : 0)),
                Y = (float)(p[1] + ((i & 2) != 0 ? s[1] : 0)),
                Z = (float)(p[2] + ((i & 4) != 0 ? s[2] : 0)),
            };
            FaceTypes.TryGetValue(source.ObjectType, out var types);
            Grids = Faces.Select((f, i) => new FaceGrid(f.Select(Corner).ToArray(),
                new FloatVector3D { X = Normals[i][0], Y = Normals[i][1], Z = Normals[i][2] }, types?[i] ?? 0)).ToList();
        }

        public ModelObject Source { get; }
        public List<FaceGrid> Grids { get; }

        public int ModelObjectId => Source.Id;
        public Guid ModelObjectType => Source.ObjectType;
        public int MeshCount => 1;
        public IMesh GetMesh(int index) => this;

        public Guid MeshType =>
            ModelObjectType == ObjectTypes.Door ? MeshTypes.DoorPanel
            : ModelObjectType == ObjectTypes.Window ? MeshTypes.WindowPanel
            : MeshTypes.Undefined;
        public int GridCount => Grids.Count;
        public IGrid GetGrid(int index) => Grids[index];
    }

    /// <summary>
    /// Грань габарита: четыре вершины, два треугольника, нормаль в каждой вершине
    /// </summary>
    public partial class FaceGrid : IGrid
    {
        private readonly FloatPoint3D[] _vertices;
        private readonly FloatVector3D _normal;

        public FaceGrid(FloatPoint3D[] vertices, FloatVector3D normal, int gridType)
        {
            _vertices = vertices;
            _normal = normal;
            GridType = gridType;
        }

        public int TriangleCount => 2;
        public Triangle GetTriangle(int index) => new Triangle { V0 = 0, V1 = (uint)index + 1, V2 = (uint)index + 2 };
        public int VertexCount => _vertices.Length;
        public FloatPoint3D GetVertex(int index) => _vertices[index];
        public int NormalCount => _vertices.Length;
        public FloatVector3D GetNormal(int index) => _normal;
        public int GridType { get; }
    }

    public partial class GridWithMaterial : IGridWithMaterial, IGridMaterial
    {
        public GridWithMaterial(IGrid grid, Color color)
        {
            Grid = grid;
            Color = color;
        }

        public IGrid Grid { get; }
        public IGridMaterial Material => this;
        public Color Color { get; }
    }
}
