namespace Velveren.Geometry
{
    // Члены, которые читает менеджер объектов (010)
    public partial class Mesh
    {
        /// <summary>Категория объекта (значение свойства категории), слой и отметка уровня</summary>
        public string category { get; set; } = "";
        public string layerName { get; set; } = "";
        public float H { get; set; }
        /// <summary>Значения, привязанные к объекту (у уровня - группы его объектов)</summary>
        public List<object> objects { get; set; } = new List<object>();

        [Newtonsoft.Json.JsonIgnore]
        public List<Grid> Grids => grids;

        /// <summary>Есть свойство с одним из имён names и значением value</summary>
        public bool HaveProperty(string[] names, string value) =>
            properties != null && properties.Any(p => names.Contains(p.Name) && p.Value?.ToString() == value);

        /// <summary>Контрол: метка объекта - «Контрол»</summary>
        public bool IsControlMesh() =>
            properties != null && properties.Any(p => p.Value?.ToString() == "Контрол");

        public Point3D? CenterVertice() => BoundingBoxCenter();

        /// <summary>Переносит свою геометрию в меш с тем же id из списка</summary>
        public void AddGeometryInMeshes(List<Mesh> meshes)
        {
            foreach (var m in meshes.Where(m => m.id == id))
                m.grids = grids;
        }
    }

    public partial class Grid
    {
        [Newtonsoft.Json.JsonIgnore]
        public List<Triangle> Triangles => triangles;
    }

    public partial struct Point3D
    {
        public readonly float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public partial struct Triangle
    {
        public readonly Point3D V1 => P1;

        /// <summary>
        /// Пересекает ли отрезок a-b один из треугольников; point - первая найденная точка
        /// (треугольники проверяются параллельно)
        /// </summary>
        public static bool SegmentIntersectsTriangles_Parallel(Point3D a, Point3D b, List<Triangle> triangles, out Point3D? point)
        {
            var hits = new System.Collections.Concurrent.ConcurrentBag<Point3D>();
            System.Threading.Tasks.Parallel.ForEach(triangles ?? new List<Triangle>(), t =>
            {
                if (t.IntersectSegment(a, b, out Point3D p)) hits.Add(p);
            });
            point = hits.IsEmpty ? (Point3D?)null : hits.First();
            return point != null;
        }

        // Möller–Trumbore для отрезка
        private readonly bool IntersectSegment(Point3D a, Point3D b, out Point3D p)
        {
            p = default;
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double e1x = P2.X - P1.X, e1y = P2.Y - P1.Y, e1z = P2.Z - P1.Z;
            double e2x = P3.X - P1.X, e2y = P3.Y - P1.Y, e2z = P3.Z - P1.Z;
            double hx = dy * e2z - dz * e2y, hy = dz * e2x - dx * e2z, hz = dx * e2y - dy * e2x;
            double det = e1x * hx + e1y * hy + e1z * hz;
            if (Math.Abs(det) < 1e-12) return false;
            double f = 1 / det, sx = a.X - P1.X, sy = a.Y - P1.Y, sz = a.Z - P1.Z;
            double u = f * (sx * hx + sy * hy + sz * hz);
            if (u < 0 || u > 1) return false;
            double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
            double v = f * (dx * qx + dy * qy + dz * qz);
            if (v < 0 || u + v > 1) return false;
            double t = f * (e2x * qx + e2y * qy + e2z * qz);
            if (t < 0 || t > 1) return false;
            p = new Point3D((float)(a.X + t * dx), (float)(a.Y + t * dy), (float)(a.Z + t * dz));
            return true;
        }
    }

    public partial class DeviceNode
    {
        /// <summary>Номер типа подключения и номера шкаф/линия/устройство узла (0 - не задан)</summary>
        public int ConTypeNumber { get; set; }
        public int CabNumber => Dali?.Cab ?? 0;
        public int LinNumber => Dali?.Lin ?? 0;
        public int DevNumber => Dali?.Dev ?? 0;
    }
}
