/*
 * Wraps Renga interfaces in plain classes for export. Some wrappers copy values into settable
 * properties when constructed (Port, ObjectOnRoutePlacement, RouteJointParam and the numbers in
 * RouteParams). Others read through to the live interface on each access (Project, Curve3D, the
 * Quantity getters, View3DParams). PropertyCollection and QuantityCollection walk an object's
 * properties or quantities into lists, log through NLog and return null if any Renga call throws.
 * Quantities are found only through a fixed table of QuantityIds, and RouteParams expands its
 * placement and joint lists from counts stored when it was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using Velveren.Geometry;
using Velveren.Import;
using Velveren.Import.Renga;
using Velveren.Shared;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;

namespace Velveren.Import.Renga
{
    public class Port
    {
        IPort _p;
        public Port(IPort p)
        {
            _p = p;
            // Name, direction, categories and connection parameters are read once here, so later
            // changes to the Renga port do not show in this object.
            this.Name = p.Name;
            this.FlowDirection = p.FlowDirection;
            this.AvailableSystemCategories = p.AvailableSystemCategories;
            this.PortConnectionParams = p.PortConnectionParams;
        }
        public string Name { get; set; }
        public FlowDirectionType FlowDirection { get; set; }
        public Array AvailableSystemCategories { get; set; }
        public object PortConnectionParams { get; set; }
        /// <summary>
        /// -1 marks that no index has been assigned; the constructor never sets it.
        /// </summary>
        public int Index { get; set; } = -1;
    }

    public class FlowDirection
    {
        FlowDirectionType _p;
        public FlowDirection(FlowDirectionType f)
        {
            _p = f;
        }
    }

    /// <summary>
    /// Класс для экспорта проекта.
    /// </summary>
    public class Project
    {
        private readonly IProject _pr;
        public Project(object pr)
        {
            // pr must implement IProject: the as cast yields null otherwise, and every member
            // below reads through _pr.
            _pr = pr as IProject;
        }

        /// <summary>
        /// Путь к проекту, в котором был сгенерирован экземпляр интерфейса.
        /// </summary>
        public string FilePath => _pr.FilePath;
        /// <summary>
        /// Builds a new RengaModel wrapper on every access, so two reads give two different
        /// instances.
        /// </summary>
        public  RengaModel Model => new RengaModel(_pr.Model);

        public  IDataExporter DataExporter => _pr.DataExporter;
    }

    /// <summary>
    /// Класс для экспорта свойств.
    /// </summary>
    [Serializable]
    public class Property
    {
        /// <summary>
        /// NonSerialized keeps the live Renga interface out of binary serialization; only the Name,
        /// Guid and Value backing fields are stored.
        /// </summary>
        [NonSerialized]
        public IProperty prop;
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// Leaves prop null, so SetValue on such an instance ends in the catch block and returns
        /// false.
        /// </summary>
        public Property() { }

        public Property(IProperty prop)
        {
            this.prop = prop;
        }

        /// <summary>
        /// Picks the Renga setter from the runtime type: a boxed int goes to SetIntegerValue, a
        /// boxed double to SetDoubleValue, and anything else, for example a long or a float 2.5f,
        /// is written as its ToString() text in the current culture. Any exception, including the
        /// one raised by a null value at GetType, gives false instead of propagating.
        /// </summary>
        public bool SetValue(object value)
        {
            try
            {
                switch (Type.GetTypeCode(value.GetType()))
                {
                    case TypeCode.Int32:
                        prop.SetIntegerValue((int)value);
                        break;

                    case TypeCode.Double:
                        prop.SetDoubleValue((double)value);
                        break;

                    default:
                        prop.SetStringValue(value.ToString());
                        break;
                }
                // The Value property is not touched here, so it keeps whatever it held before the
                // write.
                return true;
            }
            catch
            {

                return false;
            }
        }
    }

    [Serializable]
    class PropertyCollection
    {

        #region NLog

        [NonSerialized]
        private readonly static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion
        [NonSerialized]
        private readonly IPropertyContainer propertyContainer;
        public List<Property> Properties { get; set; }
        /// <summary>
        /// All properties are read during construction, so Properties is filled, or left null if
        /// reading failed, before the caller gets the object.
        /// </summary>
        public PropertyCollection(IPropertyContainer ipc)
        {
            propertyContainer = ipc;
            GetProperties();
        }

        /// <summary>
        /// Linear search over Properties that returns null when no property has this Guid; it
        /// relies on GetProperties having succeeded.
        /// </summary>
        public Property GetProperty(Guid guid)
        {
            return Properties.Find(p => p.Guid == guid);
        }
        /// <summary>
        /// Reads each Guid from the container, fetches the property through GetS using the Guid's
        /// string form and converts its value with Helper.GetValueByPropertyType. The new list
        /// replaces Properties only after every item has been read. On any exception the error is
        /// logged, null is returned and Properties keeps its previous value.
        /// </summary>
        public List<Property> GetProperties()
        {
            

            logger.Debug($"Попытка чтения свойств обьекта");
            try
            {
                IGuidCollection ids = propertyContainer.GetIds();
                var result = new List<Property>(ids.Count);
                for (int i = 0; i < ids.Count; i++)
                {

                    Guid g = ids.Get(i);
                    logger.Debug($"Чтения свойства обьекта: {g}");
                    IProperty iprop = propertyContainer.GetS(g.ToString());
                    object value = Helper.GetValueByPropertyType(iprop);
                    result.Add(new Property(iprop) { Name = iprop.Name, Guid = g, Value = value });
                }
                Properties = result;
                return result;

            }
            catch(Exception ex)
            {
                logger.Error(ex, $"Ошибка чтения свойств обьекта");
                return null;
            }
        }
    }


    /// <summary>
    /// Представляет экземпляр Quantity объекта модели. Quantity — это набор чисел различного типа, связанных с объектом модели. Например объем, масса, площадь и т.д.
    /// </summary>
    public class Quantity
    {
        #region Constructors
        /// <summary> Конструктор класса</summary>
        /// <param name="quantity">Ссылка на интерфейс Renga IQuantity</param>
        public Quantity(IQuantity quantity)
        {
            _quantity = quantity;
            _quantity.AsLength(LengthUnit.LengthUnit_Millimeters);
        }
        #endregion

        #region Fields
        [NonSerialized]
        readonly IQuantity _quantity;
        #endregion

        #region Properties
        /// <summary>
        /// Id and Name are not filled by the constructor; QuantityCollection.GetQuantities sets
        /// both after building each Quantity.
        /// </summary>
        public Guid Id { get; set; }
        public string Name { get; set; }

        #endregion


        public bool HasValue()
        {
            return _quantity.HasValue();
        }
        /// <summary>
        /// Each As* method returns -1 when the quantity has no value. Otherwise it converts to one
        /// fixed unit: meters, square meters, cubic meters or kilograms, so a 2500 mm length comes
        /// back as 2.5. AsCount returns the raw count.
        /// </summary>
        public int AsCount()
        {
            if (!HasValue())
            {
                return -1;
            }
            return _quantity.AsCount();
        }
        public double AsLength()
        {
            if (!HasValue())
            {
                return -1;
            }
            return _quantity.AsLength(LengthUnit.LengthUnit_Meters);
        }
        public double AsArea()
        {
            if (!HasValue())
            {
                return -1;
            }
            return _quantity.AsArea(AreaUnit.AreaUnit_Meters2);
        }
        public double AsVolume()
        {
            if (!HasValue())
            {
                return -1;
            }
            return _quantity.AsVolume(VolumeUnit.VolumeUnit_Meters3);
        }
        public double AsMass()
        {
            if (!HasValue())
            {
                return -1;
            }
            return _quantity.AsMass(MassUnit.MassUnit_Kilograms);
        }


        /// <summary>
        /// Свойство. Возвращает значение <see cref="Quantity"/> в зависимости от типа свойства
        /// </summary>
        public double Value
        {
            // Dispatches on the quantity's own type and uses the same units as the As* methods,
            // but it does not call HasValue first. Unknown maps to -1 and any QuantityType not
            // listed maps to NaN.
            get
            {
                var qt = _quantity.Type;
                var l = LengthUnit.LengthUnit_Meters;
                var a = AreaUnit.AreaUnit_Meters2;
                var v = VolumeUnit.VolumeUnit_Meters3;
                var f = MassUnit.MassUnit_Kilograms;

                switch (qt)
                {
                    case QuantityType.QuantityType_Unknown:
                        return -1;
                    case QuantityType.QuantityType_Count:
                        return _quantity.AsCount();

                    case QuantityType.QuantityType_Length:
                        return _quantity.AsLength(l);

                    case QuantityType.QuantityType_Area:
                        return _quantity.AsArea(a);

                    case QuantityType.QuantityType_Volume:
                        return _quantity.AsVolume(v);

                    case QuantityType.QuantityType_Mass:
                        return _quantity.AsMass(f);

                    default:
                        return double.NaN;
                }

            }
        }
    }


    public class QuantityCollection
    {
        #region NLog

        readonly static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion


        #region Constructors
        /// <summary> Конструктор класса </summary>
        /// <param name="quantityContainer">Ссылка на интерфейс Renga IQuantityContainer</param>
        public QuantityCollection(IQuantityContainer quantityContainer)
        {
            _quantityContainer = quantityContainer;
        }
        #endregion

        #region Fields
        /// <summary>
        /// Protected, so derived classes can query the same Renga container directly.
        /// </summary>
        protected readonly IQuantityContainer _quantityContainer;
        #endregion

        #region Properties
        /// <summary>
        /// GetQuantities returns its list without assigning it to this property.
        /// </summary>
        public List<Quantity> Quantities { get; set; }
        #endregion

        /// <summary>
        /// Asks the Renga container directly and does not consult the QuantityIdentifiers_Objects
        /// table.
        /// </summary>
        public bool isContain(Guid prop_id)
        {
            return _quantityContainer.Contains(prop_id);
        }

        /// <summary>
        /// Метод получения списка объектов класса  <see cref="Quantity"/>
        /// </summary>
        /// <returns>список объектов класса  <see cref="Quantity"/></returns>
        public List<Quantity> GetQuantities()
        {
          
            logger.Debug($"Попытка чтения Quantities обьекта");
            try
            {
                // Walks the fixed identifier table and keeps only the Guids the container reports.
                // Each hit becomes a Quantity named by a reverse lookup of its Guid, so quantities
                // outside the table never appear. One exception anywhere is logged and turns the
                // whole result into null.
                List<Quantity> list = new List<Quantity>();
                foreach (var item in QuantityIdentifiers_Objects())
                {
                    if (_quantityContainer.Contains(item.Value))
                    {
                        Quantity q = new Quantity(_quantityContainer.Get(item.Value));
                        q.Name = GetQuantityNameByGuid(item.Value);
                        q.Id = item.Value;
                        list.Add(q);
                    }
                }
                return list;

            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка чтения Quantities обьекта");
                return null;
            }
        }

        /// <summary>
        /// Метод получения словаря со всеми <see cref="global::Renga.QuantityIds"/> 
        /// </summary>
        /// <returns>Cловарь  Key — Имя <see cref="global::Renga.QuantityIds"/>, Value - Guid <see cref="global::Renga.QuantityIds"/></returns>
        public static Dictionary<string, Guid> QuantityIdentifiers_Objects()
        {
            // A new dictionary is built on every call; each key is the member name taken through
            // nameof, so "Volume" maps to QuantityIds.Volume.
            return new Dictionary<string, Guid>
            {
                { nameof(global::Renga.QuantityIds.NominalThickness), global::Renga.QuantityIds.NominalThickness},
                { nameof(global::Renga.QuantityIds.NominalLength), global::Renga.QuantityIds.NominalLength},
                { nameof(global::Renga.QuantityIds.NominalWidth), global::Renga.QuantityIds.NominalWidth},
                { nameof(global::Renga.QuantityIds.NominalHeight), global::Renga.QuantityIds.NominalHeight},
                { nameof(global::Renga.QuantityIds.Perimeter), global::Renga.QuantityIds.Perimeter},
                { nameof(global::Renga.QuantityIds.OverallWidth), global::Renga.QuantityIds.OverallWidth},
                { nameof(global::Renga.QuantityIds.OverallHeight), global::Renga.QuantityIds.OverallHeight},
                { nameof(global::Renga.QuantityIds.OverallDepth), global::Renga.QuantityIds.OverallDepth},
                { nameof(global::Renga.QuantityIds.OverallLength), global::Renga.QuantityIds.OverallLength},
                { nameof(global::Renga.QuantityIds.Volume), global::Renga.QuantityIds.Volume},
                { nameof(global::Renga.QuantityIds.NetVolume), global::Renga.QuantityIds.NetVolume},
                { nameof(global::Renga.QuantityIds.NetMass), global::Renga.QuantityIds.NetMass},
                { nameof(global::Renga.QuantityIds.OuterSurfaceArea), global::Renga.QuantityIds.OuterSurfaceArea},
                { nameof(global::Renga.QuantityIds.CrossSectionOverallWidth), global::Renga.QuantityIds.CrossSectionOverallWidth},
                { nameof(global::Renga.QuantityIds.CrossSectionOverallHeight), global::Renga.QuantityIds.CrossSectionOverallHeight},
                { nameof(global::Renga.QuantityIds.NetCrossSectionArea), global::Renga.QuantityIds.NetCrossSectionArea},
                { nameof(global::Renga.QuantityIds.GrossCrossSectionArea), global::Renga.QuantityIds.GrossCrossSectionArea},
                { nameof(global::Renga.QuantityIds.GrossWallArea), global::Renga.QuantityIds.GrossWallArea},
                { nameof(global::Renga.QuantityIds.GrossCeilingArea), global::Renga.QuantityIds.GrossCeilingArea},
                { nameof(global::Renga.QuantityIds.Area), global::Renga.QuantityIds.Area},
                { nameof(global::Renga.QuantityIds.NominalArea), global::Renga.QuantityIds.NominalArea},
                { nameof(global::Renga.QuantityIds.NetArea), global::Renga.QuantityIds.NetArea},
                { nameof(global::Renga.QuantityIds.NetFootprintArea), global::Renga.QuantityIds.NetFootprintArea},
                { nameof(global::Renga.QuantityIds.NetFloorArea), global::Renga.QuantityIds.NetFloorArea},
                { nameof(global::Renga.QuantityIds.NetSideArea), global::Renga.QuantityIds.NetSideArea},
                { nameof(global::Renga.QuantityIds.NetPerimeter), global::Renga.QuantityIds.NetPerimeter},
                { nameof(global::Renga.QuantityIds.NetWallArea), global::Renga.QuantityIds.NetWallArea},
                { nameof(global::Renga.QuantityIds.NetCeilingArea), global::Renga.QuantityIds.NetCeilingArea},
                { nameof(global::Renga.QuantityIds.InnerSurfaceArea), global::Renga.QuantityIds.InnerSurfaceArea},
                { nameof(global::Renga.QuantityIds.InnerSurfaceInternalArea), global::Renga.QuantityIds.InnerSurfaceInternalArea},
                { nameof(global::Renga.QuantityIds.InnerSurfaceExternalArea), global::Renga.QuantityIds.InnerSurfaceExternalArea},
                { nameof(global::Renga.QuantityIds.GlazingArea), global::Renga.QuantityIds.GlazingArea},
                { nameof(global::Renga.QuantityIds.TotalSurfaceArea), global::Renga.QuantityIds.TotalSurfaceArea},
                { nameof(global::Renga.QuantityIds.GrossArea), global::Renga.QuantityIds.GrossArea},
                { nameof(global::Renga.QuantityIds.GrossPerimeter), global::Renga.QuantityIds.GrossPerimeter},
                { nameof(global::Renga.QuantityIds.GrossFloorArea), global::Renga.QuantityIds.GrossFloorArea},
                { nameof(global::Renga.QuantityIds.GrossVolume), global::Renga.QuantityIds.GrossVolume},
                { nameof(global::Renga.QuantityIds.NumberOfRiser), global::Renga.QuantityIds.NumberOfRiser},
                { nameof(global::Renga.QuantityIds.NumberOfTreads), global::Renga.QuantityIds.NumberOfTreads},
                { nameof(global::Renga.QuantityIds.RiserHeight), global::Renga.QuantityIds.RiserHeight},
                { nameof(global::Renga.QuantityIds.TreadLength), global::Renga.QuantityIds.TreadLength},
                { nameof(global::Renga.QuantityIds.TotalRebarLength), global::Renga.QuantityIds.TotalRebarLength},
                { nameof(global::Renga.QuantityIds.TotalRebarMass), global::Renga.QuantityIds.TotalRebarMass},
                { nameof(global::Renga.QuantityIds.RelativeObjectBottomElevation), global::Renga.QuantityIds.RelativeObjectBottomElevation},
                { nameof(global::Renga.QuantityIds.RelativeObjectTopElevation), global::Renga.QuantityIds.RelativeObjectTopElevation},
                { nameof(global::Renga.QuantityIds.RelativeObjectBaselineBottomElevation), global::Renga.QuantityIds.RelativeObjectBaselineBottomElevation},
                { nameof(global::Renga.QuantityIds.RelativeObjectBaselineTopElevation), global::Renga.QuantityIds.RelativeObjectBaselineTopElevation},
                { nameof(global::Renga.QuantityIds.SlopeAngle), global::Renga.QuantityIds.SlopeAngle}
            };
        }

        /// <summary>
        /// The table is built twice, once for the Any test and once for First, and the first
        /// matching key is returned. With no match the result is null, and an argument that is not
        /// a boxed Guid makes the cast throw.
        /// </summary>
        public static string GetQuantityNameByGuid(object quantity_guid)
        {
            if (QuantityIdentifiers_Objects().Where(a => a.Value == (Guid)quantity_guid).Any())
            {
                return QuantityIdentifiers_Objects().Where(a => a.Value == (Guid)quantity_guid).First().Key;
            }
            else
            {
                return null;
            }
        }

    }


    /// <summary>
    /// Stores a Renga route's object ids, port indices, system style and counts. ObjectsOnRoute and
    /// RouteJointParams later index into the live interface using those stored counts.
    /// </summary>
    public class RouteParams
    {
        /// <summary>
        /// Конструктор для новой версии
        /// </summary>
        /// <param name="irp"></param>
        public RouteParams(IRouteParams irp)
        {

            _irp = irp;
            // With a null irp every number stays 0, so ObjectsOnRoute and RouteJointParams return
            // empty lists without touching _irp.
            if (irp != null)
            {
                this.SourceModelObjectId = irp.SourceModelObjectId;
                this.TargetModelObjectId = irp.TargetModelObjectId;
                this.SystemStyleId = irp.SystemStyleId;
                this.SourcePortIndex = irp.SourcePortIndex;
                this.TargetPortIndex = irp.TargetPortIndex;
                this.JointCount = irp.GetJointCount();
                this.ObjectOnRouteCount= irp.GetObjectOnRouteCount();
            }

        }

        /// <summary>
        /// Конструктор для старой версии
        /// </summary>
        /// <param name="imo"></param>
        public RouteParams(IModelObject imo)
        {
            // Only model objects that also implement IRouteParams are read; for any other object,
            // or null, _irp stays null and every number stays 0. This path sets MeshId from the
            // object's Id but leaves SourcePortIndex and TargetPortIndex at 0.
            if (imo != null)
            {
                if (imo is IRouteParams irp)
                {
                    _irp = irp;
                    if (irp != null)
                    {
                        this.MeshId = imo.Id;
                        this.SourceModelObjectId = irp.SourceModelObjectId;
                        this.TargetModelObjectId = irp.TargetModelObjectId;
                        this.SystemStyleId = irp.SystemStyleId;
                        this.JointCount = irp.GetJointCount();
                        this.ObjectOnRouteCount = irp.GetObjectOnRouteCount();
                    }
                }
            }
        }

        /// <summary>
        /// Null when construction found no route; curve3D reads through it on every access, while
        /// the list methods stop at their stored counts.
        /// </summary>
        [NonSerialized]
        private readonly IRouteParams _irp;
        public int MeshId { get; set; }
        public int SourceModelObjectId { get; set; }
        public int TargetModelObjectId { get; set; }
        public int SourcePortIndex { get; set; }
        public int TargetPortIndex { get; set; }
        public int SystemStyleId { get; set; }

        public int JointCount { get; set; }
        public int ObjectOnRouteCount { get; set; }

        /// <summary>
        /// Кривая, которая проходит через оси сетей или трубопроводов.
        /// </summary>
        public Curve3D curve3D => new Curve3D(_irp.GetContour());

        /// <summary>
        /// Образмеривание труб или элементов сетей.
        /// </summary>
        public List<ObjectOnRoutePlacement> ObjectsOnRoute()
        {
            List<ObjectOnRoutePlacement> objects = new List<ObjectOnRoutePlacement>();
            // Uses the count stored at construction, so placements added to the route later are
            // not listed.
            for (int i = 0; i < ObjectOnRouteCount; i++)
            {
                IObjectOnRoutePlacement ir = _irp.GetObjectOnRoutePlacement(i);
                objects.Add(new ObjectOnRoutePlacement(ir));
            }
            return objects;
        }

        /// <summary>
        /// Характеристики полки между элементами.
        /// </summary>
        public List<RouteJointParam> RouteJointParams()
        {
            List<RouteJointParam> Params = new List<RouteJointParam>();
            // Indices run from 0 to JointCount - 1, so three joints give 0, 1 and 2; each Renga
            // joint value is copied into a RouteJointParam.
            for (int i = 0; i < JointCount; i++)
            {
                global::Renga.RouteJointParams jp = _irp.GetJointParams(i);
                Params.Add(new RouteJointParam(jp));
            }
            return Params;
        }
    }

    /// <summary>
    /// Reads the end points from Renga on every access instead of caching them.
    /// </summary>
    public class Curve3D
    {
        [NonSerialized]
        private readonly ICurve3D _ic3d;


        /// <summary>
        /// Кривая, которая проходит через оси сетей или трубопроводов.
        /// </summary>
        public Curve3D(ICurve3D ic3d)
        {
            _ic3d = ic3d;
        }

        /// <summary>
        /// Координаты начала оси сети или трубопровода.
        /// </summary>
        public Velveren.Geometry.Point3D Source
        {
            get
            {
                global::Renga.Point3D point = _ic3d.GetBeginPoint();
                // Renga's coordinates are narrowed to float, which keeps about seven significant
                // digits, so 123456.789 comes out as roughly 123456.79.
                return new Velveren.Geometry.Point3D((float)point.X, (float)point.Y, (float)point.Z);
            }
        }

        /// <summary>
        /// Координаты конца оси сети или трубопровода.
        /// </summary>
        public Velveren.Geometry.Point3D Target
        {
            get
            {
                global::Renga.Point3D point = _ic3d.GetEndPoint();
                return new Velveren.Geometry.Point3D((float)point.X, (float)point.Y, (float)point.Z);
            }
        }
    }

    public class ObjectOnRoutePlacement
    {
        [NonSerialized]
        private IObjectOnRoutePlacement _orp;
        public int Id { get; set; }
        public double Parameter { get; set; }

        /// <summary>
        /// Copies parameter and Id once at construction, so orp must not be null.
        /// </summary>
        public ObjectOnRoutePlacement(IObjectOnRoutePlacement orp)
        {
            _orp = orp;
            Parameter = orp.parameter;
            Id = orp.Id;
        }
    }

    public class RouteJointParam
    {
        /// <summary>
        /// The field target puts the attribute on the auto-property's compiler-generated backing
        /// field, because NonSerialized cannot be applied to a property.
        /// </summary>
        [field: NonSerialized]
        public int RouteId { get; set; }
        public double Parameter { get; set; }

        /// <summary>
        /// Copies routeId and parameter out of the Renga value at construction.
        /// </summary>
        public RouteJointParam(global::Renga.RouteJointParams rjp)
        {
            RouteId = rjp.routeId;
            Parameter = rjp.parameter;
        }
    }

    public class View3DParams
    {
        /// <summary>
        /// Public so callers can reach the raw interface; it is null when the argument does not
        /// implement IView3DParams.
        /// </summary>
        public readonly IView3DParams _v3dp;
        public View3DParams(object v3dp)
        {
            _v3dp = v3dp as IView3DParams;
        }

        /// <summary>
        /// Creates a new Camera wrapper from the live camera on each access.
        /// </summary>
        public Camera Camera => new Camera(_v3dp.Camera);

    }
}
