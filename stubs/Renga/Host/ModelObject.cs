// Stand-in for the host application: the project's entities as read from the project file - model
// objects (levels, routes and the rest), styles, materials and layered materials - with their
// parameters, properties, quantities, ports and layers, and the one list class behind every host
// collection.
using System.Globalization;
using System.Reflection;

namespace Renga
{
    /// <summary>
    /// Сущность проекта: id, имя, параметры и свойства (объект модели, стиль, материал)
    /// </summary>
    public partial class Entity : IEntity, IParameterContainer, IPropertyContainer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        public List<Parameter> Properties { get; set; } = new List<Parameter>();

        private static Parameter Find(List<Parameter> list, Guid id) => list.FirstOrDefault(p => p.Guid == id);

        /// <summary>
        /// Параметры, которые видит код (у объекта на уровне ещё "LevelId")
        /// </summary>
        protected virtual List<Parameter> HostParameters => Parameters;

        IGuidCollection IParameterContainer.GetIds() => new Items<Guid>(HostParameters.Select(p => p.Guid));
        IParameter IParameterContainer.GetS(string id) => Find(HostParameters, Guid.Parse(id));
        IParameter IParameterContainer.Get(Guid id) => Find(HostParameters, id);

        IGuidCollection IPropertyContainer.GetIds() => new Items<Guid>(Properties.Select(p => p.Guid));
        IProperty IPropertyContainer.GetS(string propertyId) => Find(Properties, Guid.Parse(propertyId));
        void IPropertyContainer._VtblGap1_2() { }
        void IPropertyContainer._VtblGap2_1() { }
    }

    /// <summary>
    /// Значение параметра или свойства. Type - имя ParameterValueType / PropertyType без префикса.
    /// Длины хранятся в мм, площади в м², объемы в м³, массы в кг, углы в градусах.
    /// </summary>
    public partial class Parameter : IParameter, IParameterDefinition, IProperty
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public object Value { get; set; }

        Guid IParameter.Id => Guid;
        IParameterDefinition IParameter.Definition => this;
        string IParameterDefinition.Text => Name;
        ParameterValueType IParameter.ValueType => Units.Parse<ParameterValueType>(Type);
        PropertyType IProperty.Type => Units.Parse<PropertyType>(Type);

        public bool HasValue() => Value != null;
        public double GetDoubleValue() => Convert.ToDouble(Value, CultureInfo.InvariantCulture);
        public int GetIntValue() => Convert.ToInt32(Value, CultureInfo.InvariantCulture);
        public bool GetBoolValue() => Convert.ToBoolean(Value, CultureInfo.InvariantCulture);
        public string GetStringValue() => Convert.ToString(Value, CultureInfo.InvariantCulture);
        public void SetDoubleValue(double value) => Value = value;
        public void SetIntValue(int value) => Value = value;
        public void SetBoolValue(bool value) => Value = value;
        public void SetStringValue(string value) => Value = value;

        public void SetIntegerValue(int value) => Value = value;
        public int GetIntegerValue() => GetIntValue();
        public bool GetBooleanValue() => GetBoolValue();
        public string GetEnumerationValue() => GetStringValue();
        public Logical GetLogicalValue() => Value == null ? Logical.Logical_Indeterminate : GetBoolValue() ? Logical.Logical_True : Logical.Logical_False;
        /// <summary>
        /// The unit argument is ignored in this stub, so the stored degrees come back whatever
        /// angle unit is asked for, while Renga converts the value to the requested angle unit.
        /// </summary>
        public double GetAngleValue(AngleUnit unit) => GetDoubleValue();
        public double GetLengthValue(LengthUnit unit) => GetDoubleValue() * Units.Length(unit);
        public double GetAreaValue(AreaUnit unit) => GetDoubleValue() * Units.Area(unit);
        public double GetVolumeValue(VolumeUnit unit) => GetDoubleValue() * Units.Volume(unit);
        public double GetMassValue(MassUnit unit) => GetDoubleValue() * Units.Mass(unit);
        void IProperty._VtblGap1_4() { }
        void IProperty._VtblGap2_4() { }
        void IProperty._VtblGap3_4() { }
    }

    /// <summary>
    /// Множители перевода из единиц хранения (мм, м², м³, кг) в запрошенные
    /// </summary>
    internal static class Units
    {
        public static double Length(LengthUnit unit) => unit switch
        {
            LengthUnit.LengthUnit_Centimeters => 0.1,
            LengthUnit.LengthUnit_Inches => 1 / 25.4,
            LengthUnit.LengthUnit_Meters => 0.001,
            _ => 1,
        };

        public static double Area(AreaUnit unit) => unit switch
        {
            AreaUnit.AreaUnit_Millimeters2 => 1e6,
            AreaUnit.AreaUnit_Centimeters2 => 1e4,
            _ => 1,
        };

        public static double Volume(VolumeUnit unit) => unit switch
        {
            VolumeUnit.VolumeUnit_Millimeters3 => 1e9,
            VolumeUnit.VolumeUnit_Centimeters3 => 1e6,
            _ => 1,
        };

        public static double Mass(MassUnit unit) => unit switch
        {
            MassUnit.MassUnit_Grams => 1000,
            MassUnit.MassUnit_Tons => 0.001,
            _ => 1,
        };

        /// <summary>
        /// Значение перечисления хоста по имени без префикса: "Int" - ParameterValueType_Int
        /// </summary>
        public static T Parse<T>(string name) => (T)Enum.Parse(typeof(T), typeof(T).Name + "_" + (name ?? "Undefined"));
    }

    public partial class ModelObject : Entity, IModelObject, ILevelObject, IObjectWithMaterial, IObjectWithLayeredMaterial, IObjectWithPorts, IQuantityContainer
    {
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Имя типа из ObjectTypes
        /// </summary>
        public string Type { get; set; }
        public int LevelId { get; set; }
        public double[] Placement { get; set; } = new double[3];
        /// <summary>
        /// Размеры габарита по X, Y, Z от точки Placement; null - объект без геометрии
        /// </summary>
        public double[] Box { get; set; }
        public int MaterialId { get; set; }
        public int LayeredMaterialId { get; set; }
        public Dictionary<string, double> Quantities { get; set; } = new Dictionary<string, double>();
        public List<Port> Ports { get; set; } = new List<Port>();

        internal Project Project;

        public Guid ObjectType => (Guid)typeof(ObjectTypes).GetField(Type).GetValue(null);
        // Объект, размещённый на уровне, несёт параметр хоста "LevelId" с id своего уровня
        protected override List<Parameter> HostParameters => LevelId == 0 || this is LevelObject ? Parameters
            : Parameters.Append(new Parameter { Guid = ParameterIds.LevelId, Name = "LevelId", Type = "Int", Value = LevelId }).ToList();
        public IPropertyContainer GetProperties() => this;
        public IParameterContainer GetParameters() => this;
        public IQuantityContainer GetQuantities() => this;

        public bool HasMaterial() => MaterialId != 0;
        public bool HasLayeredMaterial() => LayeredMaterialId != 0;
        public ILayerCollection GetLayers() =>
            new Items<MaterialLayer>(((LayeredMaterial)Project.GetLayeredMaterial(LayeredMaterialId))?.Layers ?? new List<MaterialLayer>());

        int IObjectWithPorts.Count => Ports.Count;
        IPort IObjectWithPorts.GetByIndex(int index) => Ports[index];

        private static string QuantityName(Guid id) =>
            typeof(QuantityIds).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => (Guid)f.GetValue(null) == id)?.Name ?? "";

        bool IQuantityContainer.Contains(Guid id) => Quantities.ContainsKey(QuantityName(id));
        IQuantity IQuantityContainer.Get(Guid id) =>
            Quantities.TryGetValue(QuantityName(id), out var value) ? new Quantity(QuantityName(id), value) : null;
    }

    public partial class LevelObject : ModelObject, ILevel
    {
        public LevelObject() => Type = nameof(ObjectTypes.Level);

        public double Elevation { get; set; }
        public string LevelName => Name;
    }

    public partial class RouteObject : ModelObject, IRouteParams
    {
        public RouteData Route { get; set; } = new RouteData();

        public ICurve3D GetContour() => Route.Points?.Length >= 2 ? new Curve(Route.Points.First(), Route.Points.Last()) : null;
        public int SourceModelObjectId => Route.SourceId;
        public int TargetModelObjectId => Route.TargetId;
        public int SystemStyleId => Route.StyleId;
        public int SourcePortIndex => Route.SourcePortIndex;
        public int TargetPortIndex => Route.TargetPortIndex;
        public int GetJointCount() => Route.Joints.Count;
        public RouteJointParams GetJointParams(int index) => Route.Joints[index];
        public int GetObjectOnRouteCount() => Route.ObjectsOnRoute.Count;
        public IObjectOnRoutePlacement GetObjectOnRoutePlacement(int index) => Route.ObjectsOnRoute[index];
        void IRouteParams._VtblGap1_2() { }
    }

    public partial class RouteData
    {
        public int SourceId { get; set; }
        public int TargetId { get; set; }
        public int SourcePortIndex { get; set; }
        public int TargetPortIndex { get; set; }
        public int StyleId { get; set; }
        public double[][] Points { get; set; }
        public List<RouteJointParams> Joints { get; set; } = new List<RouteJointParams>();
        public List<ObjectOnRoute> ObjectsOnRoute { get; set; } = new List<ObjectOnRoute>();
    }

    public partial class ObjectOnRoute : IObjectOnRoutePlacement
    {
        public int Id { get; set; }
        public double parameter { get; set; }
    }

    public partial class Curve : ICurve3D
    {
        private readonly double[] _begin, _end;

        public Curve(double[] begin, double[] end)
        {
            _begin = begin;
            _end = end;
        }

        private static Point3D Point(double[] p) => new Point3D { X = p[0], Y = p[1], Z = p[2] };
        public Point3D GetBeginPoint() => Point(_begin);
        public Point3D GetEndPoint() => Point(_end);
    }

    public partial class Port : IPort
    {
        public string Name { get; set; }
        /// <summary>
        /// Имя FlowDirectionType без префикса: Inlet, Outlet, InletAndOutlet
        /// </summary>
        public string FlowDirection { get; set; }

        FlowDirectionType IPort.FlowDirection => Units.Parse<FlowDirectionType>(FlowDirection);
        public Array AvailableSystemCategories => new int[0];
        public object PortConnectionParams => null;
    }

    /// <summary>
    /// Количество объекта; тип - по имени из QuantityIds
    /// </summary>
    public partial class Quantity : IQuantity
    {
        private readonly string _name;
        private readonly double _value;

        public Quantity(string name, double value)
        {
            _name = name;
            _value = value;
        }

        /// <summary>
        /// This stub reports a value for every quantity it creates, while Renga can report that a
        /// quantity has no value.
        /// </summary>
        public bool HasValue() => true;

        public QuantityType Type =>
            _name.StartsWith("NumberOf") ? QuantityType.QuantityType_Count
            : _name.Contains("Area") ? QuantityType.QuantityType_Area
            : _name.Contains("Volume") ? QuantityType.QuantityType_Volume
            : _name.Contains("Mass") ? QuantityType.QuantityType_Mass
            : QuantityType.QuantityType_Length;

        public int AsCount() => (int)_value;
        public double AsLength(LengthUnit unit) => _value * Units.Length(unit);
        public double AsArea(AreaUnit unit) => _value * Units.Area(unit);
        public double AsVolume(VolumeUnit unit) => _value * Units.Volume(unit);
        public double AsMass(MassUnit unit) => _value * Units.Mass(unit);
    }

    public partial class Material : Entity, IMaterial
    {
        /// <summary>
        /// RGBA, 0..255
        /// </summary>
        public ushort[] Color { get; set; } = { 200, 200, 200, 255 };

        Color IMaterial.Color => new Color { Red = Color[0], Green = Color[1], Blue = Color[2], Alpha = Color[3] };
    }

    public partial class LayeredMaterial : Entity, ILayeredMaterial
    {
        /// <summary>
        /// Имя LayeredMaterialGroup без префикса: Wall, Floor, Roof, Insulation
        /// </summary>
        public string Group { get; set; }
        public int BaseLayerIndex { get; set; }
        public List<MaterialLayer> Layers { get; set; } = new List<MaterialLayer>();

        public LayeredMaterialIdGroupPair GetIdGroupPair() => new LayeredMaterialIdGroupPair { Id = Id, Group = Units.Parse<LayeredMaterialGroup>(Group) };
        IMaterialLayerCollection ILayeredMaterial.Layers => new Items<MaterialLayer>(Layers);
    }

    /// <summary>
    /// Слой многослойного материала; Id - номер слоя
    /// </summary>
    public partial class MaterialLayer : IMaterialLayer, ILayer
    {
        public int Id { get; set; }
        public int MaterialId { get; set; }
        public double Thickness { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public IMaterial Material { get; set; }
    }

    /// <summary>
    /// Один список служит всеми коллекциями хоста: каждый метод интерфейса отдает элемент по индексу
    /// или по id
    /// </summary>
    public partial class Items<T> : List<T>, IModelObjectCollection, IEntityCollection, IGuidCollection, ILayerCollection,
        IMaterialLayerCollection, IExportedObject3DCollection, IGridWithMaterialCollection
    {
        public Items(IEnumerable<T> items) : base(items) { }

        private IEntity ById(int id) => this.OfType<IEntity>().FirstOrDefault(e => e.Id == id);

        public Array GetIds() => this.OfType<IEntity>().Select(e => e.Id).ToArray();
        public T GetByIndex(int index) => this[index];
        IModelObject IModelObjectCollection.GetByIndex(int index) => (IModelObject)this[index];
        public IModelObject GetById(int id) => (IModelObject)ById(id);
        IEntity IEntityCollection.GetById(int Id) => ById(Id);
        Guid IGuidCollection.Get(int index) => (Guid)(object)this[index];
        ILayer ILayerCollection.Get(int index) => (ILayer)this[index];
        IMaterialLayer IMaterialLayerCollection.Get(int index) => (IMaterialLayer)this[index];
        IExportedObject3D IExportedObject3DCollection.Get(int index) => (IExportedObject3D)this[index];
        IGridWithMaterial IGridWithMaterialCollection.Get(int index) => (IGridWithMaterial)this[index];
    }
}
