// Stand-in for the host application: 2D curves (line segments, arcs, poly-curves, parameter =
// length along the curve) and the math factory that makes them, placements, the 2D baselines of
// floors, rooms and walls (from the project file's "contour" [[x,y],...] or the object's box),
// room regions, hosted objects, object creation and the operation with undo that removes them again.
// The project file's optional "hostVersion" ("8.12") is the version the application reports while
// the project is open (else 8.4), for the jobs that need a newer host.
using Newtonsoft.Json;

namespace Renga
{
    public partial class ApplicationClass
    {
        private static readonly MathClass _math = new MathClass();
        public IMath Math => _math;

        /// <summary>The version of the open project's "hostVersion", else 8.4</summary>
        private static ProductVersion HostVersion()
        {
            // The real application reports its own version; here the version comes from the open
            // project's "hostVersion" entry, and it is 8.4 when no project is open or the file
            // gives none.
            var parts = (_project?.HostVersion ?? "8.4").Split('.');
            return new ProductVersion { Major = int.Parse(parts[0]), Minor = parts.Length > 1 ? int.Parse(parts[1]) : 0 };
        }
    }

    public partial class MathClass : IMath
    {
        public ICurve2D CreateLineSegment2D(Point2D start, Point2D end) => new LineSegment2D(start, end);

        public ICurve2D CreateArc2DByCenterStartEndPoints(Point2D center, Point2D start, Point2D end, bool clockwise) =>
            new Arc2D(center, start, end, clockwise);

        public ICurve2D CreateCompositeCurve2D(ICurve2D[] curves) =>
            new PolyCurve2D(curves.SelectMany(c => c is PolyCurve2D p ? p.Segments : new List<Curve2D> { (Curve2D)c }).ToList());
    }

    /// <summary>
    /// Кривая на плоскости; параметр - длина от начала (MinParameter = 0, MaxParameter = длина)
    /// </summary>
    public abstract partial class Curve2D : ICurve2D
    {
        public abstract Curve2DType Curve2DType { get; }
        public double MinParameter => 0;
        public double MaxParameter => GetLength();
        public Point2D GetBeginPoint() => GetPointOn(0);
        public Point2D GetEndPoint() => GetPointOn(GetLength());
        public abstract Point2D GetPointOn(double parameter);
        public abstract double GetLength();
        public abstract Curve2D Part(double from, double to);
        public abstract ICurve2D GetOffseted(double distance);

        /// <summary>
        /// Часть кривой от from до to; from > to - часть в обратном направлении
        /// </summary>
        public ICurve2D GetTrimmed(double from, double to, int direction) => Part(from, to);
        public int TrackingId { get; set; }

        /// <summary>
        /// Параметр ближайшей к point точки кривой (поиск по длине с уточнением)
        /// </summary>
        public double PointProjection(Point2D point)
        {
            double len = GetLength(), best = 0, bestD = double.MaxValue;
            double D(double t) { var q = GetPointOn(t); return (q.X - point.X) * (q.X - point.X) + (q.Y - point.Y) * (q.Y - point.Y); }
            for (int i = 0; i <= 200; i++) { double t = len * i / 200, d = D(t); if (d < bestD) { bestD = d; best = t; } }
            for (double step = len / 200; step > 1e-9; step /= 2)
                foreach (double t in new[] { best - step, best + step })
                    if (t >= 0 && t <= len && D(t) < bestD) { bestD = D(t); best = t; }
            return best;
        }

        internal static Point2D P(double x, double y) => new Point2D { X = x, Y = y };
    }

    public partial class LineSegment2D : Curve2D
    {
        private readonly Point2D _a, _b;

        public LineSegment2D(Point2D a, Point2D b)
        {
            _a = a;
            _b = b;
        }

        public override Curve2DType Curve2DType => Curve2DType.Curve2DType_LineSegment;
        public override double GetLength() => System.Math.Sqrt((_b.X - _a.X) * (_b.X - _a.X) + (_b.Y - _a.Y) * (_b.Y - _a.Y));

        public override Point2D GetPointOn(double parameter)
        {
            double len = GetLength(), t = len > 0 ? parameter / len : 0;
            return P(_a.X + (_b.X - _a.X) * t, _a.Y + (_b.Y - _a.Y) * t);
        }

        public override Curve2D Part(double from, double to) => new LineSegment2D(GetPointOn(from), GetPointOn(to));

        /// <summary>
        /// Сдвиг влево от направления на distance
        /// </summary>
        public override ICurve2D GetOffseted(double distance)
        {
            double len = GetLength(), nx = -(_b.Y - _a.Y) / len * distance, ny = (_b.X - _a.X) / len * distance;
            return new LineSegment2D(P(_a.X + nx, _a.Y + ny), P(_b.X + nx, _b.Y + ny));
        }
    }

    public partial class Arc2D : Curve2D, IArc2D
    {
        private readonly Point2D _center;
        private readonly double _radius, _startAngle, _sweep;

        public Arc2D(Point2D center, Point2D start, Point2D end, bool clockwise)
        {
            _center = center;
            _radius = System.Math.Sqrt((start.X - center.X) * (start.X - center.X) + (start.Y - center.Y) * (start.Y - center.Y));
            _startAngle = System.Math.Atan2(start.Y - center.Y, start.X - center.X);
            double endAngle = System.Math.Atan2(end.Y - center.Y, end.X - center.X);
            double sweep = endAngle - _startAngle;
            if (clockwise) { while (sweep >= 0) sweep -= 2 * System.Math.PI; }
            else { while (sweep <= 0) sweep += 2 * System.Math.PI; }
            _sweep = sweep;
        }

        private Arc2D(Point2D center, double radius, double startAngle, double sweep)
        {
            _center = center;
            _radius = radius;
            _startAngle = startAngle;
            _sweep = sweep;
        }

        public override Curve2DType Curve2DType => Curve2DType.Curve2DType_Arc;
        public override double GetLength() => System.Math.Abs(_sweep) * _radius;
        public Point2D GetCenter() => _center;
        public double GetRadius() => _radius;
        public bool IsClockwise() => _sweep < 0;
        public bool IsCircular() => System.Math.Abs(System.Math.Abs(_sweep) - 2 * System.Math.PI) < 1e-9;

        private double AngleAt(double parameter) => _startAngle + System.Math.Sign(_sweep) * parameter / _radius;

        public override Point2D GetPointOn(double parameter)
        {
            double a = AngleAt(parameter);
            return P(_center.X + _radius * System.Math.Cos(a), _center.Y + _radius * System.Math.Sin(a));
        }

        public override Curve2D Part(double from, double to) =>
            new Arc2D(_center, _radius, AngleAt(from), System.Math.Sign(_sweep) * (to - from) / _radius);

        /// <summary>
        /// Сдвиг влево от направления: для дуги против часовой - к центру
        /// </summary>
        public override ICurve2D GetOffseted(double distance) =>
            new Arc2D(_center, _radius + (_sweep > 0 ? -distance : distance), _startAngle, _sweep);
    }

    public partial class PolyCurve2D : Curve2D, IPolyCurve2D
    {
        public PolyCurve2D(List<Curve2D> segments) => Segments = segments;

        public List<Curve2D> Segments { get; }
        public override Curve2DType Curve2DType => Curve2DType.Curve2DType_PolyCurve;
        public override double GetLength() => Segments.Sum(s => s.GetLength());
        public int GetSegmentCount() => Segments.Count;
        public ICurve2D GetSegment(int index) => Segments[index];

        public override Point2D GetPointOn(double parameter)
        {
            foreach (var s in Segments)
            {
                if (parameter <= s.GetLength() || s == Segments.Last()) return s.GetPointOn(System.Math.Min(parameter, s.GetLength()));
                parameter -= s.GetLength();
            }
            return default;
        }

        public override Curve2D Part(double from, double to)
        {
            if (from > to) return Reverse(Part(to, from));
            var parts = new List<Curve2D>();
            double start = 0;
            foreach (var s in Segments)
            {
                double end = start + s.GetLength(), a = System.Math.Max(from, start), b = System.Math.Min(to, end);
                if (b - a > 1e-9) parts.Add(s.Part(a - start, b - start));
                start = end;
            }
            return new PolyCurve2D(parts);
        }

        private static Curve2D Reverse(Curve2D c) =>
            c is PolyCurve2D p ? new PolyCurve2D(p.Segments.AsEnumerable().Reverse().Select(s => s.Part(s.GetLength(), 0)).ToList()) : c.Part(c.GetLength(), 0);

        public override ICurve2D GetOffseted(double distance) =>
            new PolyCurve2D(Segments.Select(s => (Curve2D)s.GetOffseted(distance)).ToList());
    }

    public partial class Placement3DObject : IPlacement3D
    {
        public Placement3DObject(Placement3D value) => Value = value;

        public Placement3D Value { get; private set; }
        public IPlacement3D GetCopy() => new Placement3DObject(Value);

        public void Move(Vector3D shift)
        {
            var v = Value;
            v.Origin = new Point3D { X = v.Origin.X + shift.X, Y = v.Origin.Y + shift.Y, Z = v.Origin.Z + shift.Z };
            Value = v;
        }

        public Point3D Origin => Value.Origin;
        public Vector3D AxisX => Value.xAxis;
        public Vector3D AxisZ => Value.zAxis;
        // Y = Z x X
        public Vector3D AxisY => new Vector3D
        {
            X = AxisZ.Y * AxisX.Z - AxisZ.Z * AxisX.Y,
            Y = AxisZ.Z * AxisX.X - AxisZ.X * AxisX.Z,
            Z = AxisZ.X * AxisX.Y - AxisZ.Y * AxisX.X,
        };
    }

    public partial class ModelObject : IBaseline2DObject, IHostObject, IHostedObject, IRoom, IEntityWithPorts, IFloorParams, IBaseline3DObject, IBeamParams
    {
        /// <summary>
        /// Ось балки, мм: две точки [[x, y, z], [x, y, z]]; без нее - ось габарита вдоль длинной
        /// стороны по его верху
        /// </summary>
        public double[][] Axis { get; set; }

        public ICurve2D GetContour() => GetBaseline();

        ICurve3D IBeamParams.GetBaseline() => ((IBaseline3DObject)this).GetBaselineInCS(default);

        /// <summary>
        /// Only the placement's origin is subtracted and its axes are ignored, so a rotated
        /// coordinate system gives the same points as an unrotated one with that origin; Renga
        /// expresses the baseline in the full coordinate system, rotation included.
        /// </summary>
        public ICurve3D GetBaselineInCS(Placement3D placement)
        {
            var axis = Axis;
            if (axis == null && Box != null)
            {
                double x = Placement[0], y = Placement[1], z = Placement[2] + Box[2];
                axis = Box[0] >= Box[1]
                    ? new[] { new[] { x, y + Box[1] / 2, z }, new[] { x + Box[0], y + Box[1] / 2, z } }
                    : new[] { new[] { x + Box[0] / 2, y, z }, new[] { x + Box[0] / 2, y + Box[1], z } };
            }
            if (axis == null) return null;
            var o = placement.Origin;
            return new Curve(axis[0].Zip(new[] { o.X, o.Y, o.Z }, (a, b) => a - b).ToArray(), axis[1].Zip(new[] { o.X, o.Y, o.Z }, (a, b) => a - b).ToArray());
        }

        /// <summary>
        /// Only the placement's origin is added back and its axes are ignored, unlike Renga, which
        /// maps the curve out of the full coordinate system, rotation included.
        /// </summary>
        public void SetBaselineInCS(Placement3D placement, ICurve3D baseline)
        {
            var o = placement.Origin;
            double[] W(Point3D p) => new[] { p.X + o.X, p.Y + o.Y, p.Z + o.Z };
            Axis = new[] { W(baseline.GetBeginPoint()), W(baseline.GetEndPoint()) };
        }

        /// <summary>
        /// Контур (базовая линия) в плане, мм: [[x, y], ...]; замкнутый, если первая точка
        /// повторена в конце
        /// </summary>
        public double[][] Contour { get; set; }
        public int HostId { get; set; }
        /// <summary>
        /// Кривая, записанная SetBaselineInCS (в глобальной системе)
        /// </summary>
        [JsonIgnore]
        public ICurve2D Baseline { get; set; }

        private static readonly string[] Baseline2DTypes = { nameof(ObjectTypes.Floor), nameof(ObjectTypes.Room), nameof(ObjectTypes.Wall), nameof(ObjectTypes.Hatch) };

        /// <summary>
        /// Объект отдает интерфейс, если его тип его имеет
        /// </summary>
        public object GetInterfaceByName(string name) => name switch
        {
            nameof(IBaseline2DObject) => Baseline2DTypes.Contains(Type) ? this : null,
            nameof(IRoom) => Type == nameof(ObjectTypes.Room) ? this : null,
            nameof(IFloorParams) => Type == nameof(ObjectTypes.Floor) ? this : null,
            nameof(IBaseline3DObject) => Type == nameof(ObjectTypes.Beam) || Type == nameof(ObjectTypes.Line3D) ? this : null,
            nameof(IBeamParams) => Type == nameof(ObjectTypes.Beam) ? this : null,
            nameof(IRouteParams) => this as IRouteParams,
            nameof(ILevel) => this as ILevel,
            nameof(IObjectWithMaterial) or nameof(IObjectWithLayeredMaterial) or nameof(ILevelObject) or nameof(IHostObject)
                or nameof(IHostedObject) or nameof(IParameterContainer) or nameof(IPropertyContainer) or nameof(IQuantityContainer)
                or nameof(IObjectWithPorts) or nameof(IEntityWithPorts) => this,
            _ => null,
        };

        /// <summary>
        /// The axes are always global X and Z, so every object reads as unrotated; Renga returns
        /// the object's actual placement, including its rotation.
        /// </summary>
        public IPlacement3D GetPlacement() => new Placement3DObject(new Placement3D
        {
            Origin = new Point3D { X = Placement[0], Y = Placement[1], Z = Placement[2] },
            xAxis = new Vector3D { X = 1 },
            zAxis = new Vector3D { Z = 1 },
        });

        /// <summary>
        /// Only the new origin is kept and the placement's axes are dropped, whereas Renga also
        /// applies the rotation the placement carries.
        /// </summary>
        public void SetPlacement(IPlacement3D placement)
        {
            var o = placement.Origin;
            Placement = new[] { o.X, o.Y, o.Z };
        }

        /// <summary>
        /// Базовая линия: записанная, из контура файла или из габарита (прямоугольник; у стены -
        /// ось вдоль длинной стороны)
        /// </summary>
        public ICurve2D GetBaseline()
        {
            if (Baseline != null) return Baseline;
            var pts = Contour?.Select(p => Curve2D.P(p[0], p[1])).ToList();
            if (pts == null && Box != null)
            {
                double x = Placement[0], y = Placement[1], w = Box[0], h = Box[1];
                pts = Type == nameof(ObjectTypes.Wall)
                    ? (w >= h ? new List<Point2D> { Curve2D.P(x, y + h / 2), Curve2D.P(x + w, y + h / 2) } : new List<Point2D> { Curve2D.P(x + w / 2, y), Curve2D.P(x + w / 2, y + h) })
                    : new List<Point2D> { Curve2D.P(x, y), Curve2D.P(x + w, y), Curve2D.P(x + w, y + h), Curve2D.P(x, y + h), Curve2D.P(x, y) };
            }
            if (pts == null || pts.Count < 2) return null;
            return new PolyCurve2D(pts.Zip(pts.Skip(1), (a, b) => (Curve2D)new LineSegment2D(a, b)).ToList());
        }

        /// <summary>
        /// Базовая линия в системе placement (поддерживается перенос начала)
        /// </summary>
        public ICurve2D GetBaselineInCS(Placement2D placement) => Move(GetBaseline(), -placement.Origin.X, -placement.Origin.Y);

        /// <summary>
        /// As with the 3D overload, only the origin is added and any rotation of the placement is
        /// ignored, unlike Renga, which maps the curve out of the full coordinate system.
        /// </summary>
        public void SetBaselineInCS(Placement2D placement, ICurve2D curve) => Baseline = Move(curve, placement.Origin.X, placement.Origin.Y);

        private static ICurve2D Move(ICurve2D curve, double dx, double dy)
        {
            if (curve == null || (dx == 0 && dy == 0)) return curve;
            Point2D M(Point2D p) => Curve2D.P(p.X + dx, p.Y + dy);
            Curve2D One(ICurve2D c) => c is IArc2D a
                ? new Arc2D(M(a.GetCenter()), M(a.GetBeginPoint()), M(a.GetEndPoint()), a.IsClockwise())
                : new LineSegment2D(M(c.GetBeginPoint()), M(c.GetEndPoint()));
            return curve is IPolyCurve2D p
                ? new PolyCurve2D(Enumerable.Range(0, p.GetSegmentCount()).Select(i => One(p.GetSegment(i))).ToList())
                : One(curve);
        }

        public Array GetDependentObjectIds() => Project.Objects.Where(o => o.HostId == Id).Select(o => o.Id).ToArray();
        public int HostObjectId => HostId;

        // IRoom
        public bool Automatic { get; set; } = true;
        public string RoomName => Name;
        public string RoomNumber => Parameters.FirstOrDefault(p => p.Name == "RoomNumber")?.GetStringValue() ?? "";
        public Point2D ControlPoint { get; set; }
        public IRoomRegionDescription CalculateRegion(Point2D roomPoint) => new RoomRegion(GetBaseline());

        int IEntityWithPorts.Count => Ports.Count;
        IPort IEntityWithPorts.GetByIndex(int index)
        {
            Ports[index].Owner = this;
            return Ports[index];
        }
    }

    public partial class RoomRegion : IRoomRegionDescription, IRegion2D
    {
        private readonly ICurve2D _contour;

        public RoomRegion(ICurve2D contour) => _contour = contour;

        public IRegion2D Region => this;
        public int GetObjectId(int trackingId) => trackingId;
        public int GetContourCount() => _contour == null ? 0 : 1;
        public ICurve2D GetContour(int index) => _contour;
    }

    public partial class NewEntityArgs : INewEntityArgs
    {
        public Guid TypeId { get; set; }
        public int StyleId { get; set; }
        public int HostObjectId { get; set; }
        public Placement3D Placement3D { get; set; }
    }

    public partial class Project
    {
        public IOperation CreateOperationWithUndo(Guid modelId) => CreateOperation();

        public INewEntityArgs CreateNewEntityArgs() => new NewEntityArgs();

        /// <summary>
        /// Создает объект типа TypeId (только внутри операции); id - следующий свободный
        /// </summary>
        public IModelObject CreateObject(INewEntityArgs args)
        {
            if (_activeOperation == null) throw new InvalidOperationException("CreateObject outside an operation");
            string type = typeof(ObjectTypes).GetFields().FirstOrDefault(f => (Guid)f.GetValue(null) == args.TypeId)?.Name
                ?? throw new ArgumentException("Unknown object type " + args.TypeId);
            var origin = args.Placement3D.Origin;
            var host = Objects.FirstOrDefault(o => o.Id == args.HostObjectId);
            // Объект того же типа служит образцом: его набор параметров (значения по умолчанию),
            // габарит и порты; тип, хост, точка вставки и стиль - из аргументов
            var template = Objects.FirstOrDefault(o => o.Type == type && !(o is LevelObject));
            var created = new ModelObject
            {
                Id = Objects.Max(o => o.Id) + 1,
                Type = type,
                Name = template?.Name ?? type,
                Project = this,
                LevelId = host is LevelObject ? host.Id : host?.LevelId ?? Objects.OfType<LevelObject>().FirstOrDefault()?.Id ?? 0,
                HostId = host is LevelObject ? 0 : args.HostObjectId,
                Placement = new[] { origin.X, origin.Y, origin.Z },
                Box = template?.Box?.ToArray(),
                Parameters = template?.Parameters.Select(p => new Parameter { Guid = p.Guid, Name = p.Name, Type = p.Type, Value = p.Value }).ToList() ?? new List<Parameter>(),
                Ports = template?.Ports.Select(p => new Port { Name = p.Name, FlowDirection = p.FlowDirection, Position = p.Position }).ToList() ?? new List<Port>(),
            };
            // Стиль пишет параметр стиля типа
            if (args.StyleId > 0 && typeof(Parameters).GetField(type.Replace("ElectricDistributionBoard", "DistributionBoard") + "StyleId")?.GetValue(null) is Guid styleParameter)
            {
                var style = created.Parameters.FirstOrDefault(p => p.Guid == styleParameter);
                if (style == null) created.Parameters.Add(style = new Parameter { Guid = styleParameter, Name = "StyleId", Type = "Int" });
                style.Value = args.StyleId;
            }
            Objects.Add(created);
            return created;
        }

        /// <summary>
        /// Снимок списка объектов и их геометрии для отката операции
        /// </summary>
        private Action SnapshotObjects()
        {
            var objects = Objects.Select(o => (Object: o, o.Baseline, o.Placement, o.Axis)).ToList();
            return () =>
            {
                Objects.Clear();
                foreach (var (o, baseline, placement, axis) in objects)
                {
                    o.Baseline = baseline;
                    o.Placement = placement;
                    o.Axis = axis;
                    Objects.Add(o);
                }
            };
        }
    }
}

namespace Renga
{
    public partial class Entity
    {
        /// <summary>
        /// Категория системы у стилей систем (имя SystemCategory)
        /// </summary>
        public string Category { get; set; }

        public virtual object GetInterfaceByName(string name) => name switch
        {
            nameof(IParameterContainer) or nameof(IPropertyContainer) => this,
            nameof(IEntityWithPorts) => this as IEntityWithPorts,
            _ => null,
        };
    }

    public partial class SystemStyle : ISystemStyle
    {
        private readonly Entity _entity;

        public SystemStyle(Entity entity) => _entity = entity;

        public int Id => _entity.Id;
        public string Name => _entity.Name;
        public SystemCategory SystemCategory => Enum.TryParse(_entity.Category, out SystemCategory c) ? c : SystemCategory.Undefined;
    }

    public partial class ProjectFile
    {
        public string HostVersion { get; set; }
    }

    public partial class Project
    {
        public string HostVersion => _file.HostVersion;
    }

    public partial class Project : ISystemStyleManager
    {
        public ISystemStyleManager SystemStyleManager => this;
        Array ISystemStyleManager.GetIds() => SystemStyles.GetIds();
        bool ISystemStyleManager.Contains(int id) => SystemStyles.GetById(id) != null;
        public ISystemStyle GetSystemStyle(int id) => SystemStyles.GetById(id) is Entity e ? new SystemStyle(e) : null;

        /// <summary>
        /// Удаляет объект (только внутри операции)
        /// </summary>
        public void DeleteObjectById(int id)
        {
            if (_activeOperation == null) throw new InvalidOperationException("DeleteObjectById outside an operation");
            Objects.RemoveAll(o => o.Id == id);
            // A removed route frees the ports it was connected to
            foreach (var port in Objects.SelectMany(o => o.Ports).Where(p => p.RouteId == id)) port.RouteId = 0;
        }

        public int GetIdFromUniqueIdS(string uniqueId) =>
            Objects.FirstOrDefault(o => Guid.TryParse(uniqueId, out var g) && o.UniqueId == g)?.Id ?? 0;

        public string GetUniqueIdFromIdS(int id) => Objects.FirstOrDefault(o => o.Id == id)?.UniqueId.ToString() ?? "";
    }

    public partial class Items<T>
    {
        IEntity IEntityCollection.GetByIndex(int index) => (IEntity)this[index];
    }

    public partial class Curve
    {
        public Curve3DType Curve3DType => Curve3DType.Curve3DType_LineSegment3D;
        public double MinParameter => 0;
        public double MaxParameter => 1;

        public Point3D GetPointOn(double parameter) => new Point3D
        {
            X = _begin[0] + (_end[0] - _begin[0]) * parameter,
            Y = _begin[1] + (_end[1] - _begin[1]) * parameter,
            Z = _begin[2] + (_end[2] - _begin[2]) * parameter,
        };

        // Отрезок не дуга: интерфейса IArc3D у него нет
        public object GetInterfaceByName(string name) => null;

        public double GetLength() => Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (_end[i] - _begin[i]) * (_end[i] - _begin[i])));

        /// <summary>Параметр ближайшей к точке точки отрезка (0..1)</summary>
        public double PointProjection(ref Point3D point)
        {
            var d = Enumerable.Range(0, 3).Select(i => _end[i] - _begin[i]).ToArray();
            var p = new[] { point.X - _begin[0], point.Y - _begin[1], point.Z - _begin[2] };
            double l2 = d.Sum(v => v * v);
            return l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, Enumerable.Range(0, 3).Sum(i => p[i] * d[i]) / l2));
        }
    }

    public partial class Port
    {
        /// <summary>
        /// Точка порта относительно объекта, мм
        /// </summary>
        public double[] Position { get; set; } = new double[3];
        public int RouteId { get; set; }
        [JsonIgnore]
        internal ModelObject Owner;

        private Placement3D At(double[] p) => new Placement3D
        {
            Origin = new Point3D { X = p[0], Y = p[1], Z = p[2] },
            xAxis = new Vector3D { X = 1 },
            zAxis = new Vector3D { Z = 1 },
        };

        public Placement3D LocalPlacement => At(Position);
        public Placement3D GlobalPlacement => At(Owner == null ? Position : Position.Zip(Owner.Placement, (a, b) => a + b).ToArray());
        public bool HasConnectionWithRoute() => RouteId > 0;
        public int ConnectedRouteId() => RouteId;
    }

    public partial class RouteObject
    {
        /// <summary>
        /// A route in Renga reports the flow segments it is built from; this stub always reports
        /// none, so GetFlowSegmentPlacement below throws for every index.
        /// </summary>
        public int GetFlowSegmentCount() => 0;
        public IFlowSegmentPlacement GetFlowSegmentPlacement(int index) => throw new ArgumentOutOfRangeException(nameof(index));
    }
}
