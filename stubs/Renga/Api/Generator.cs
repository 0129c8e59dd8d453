// Stand-in declarations of the host's API (namespace Renga) that 005 Generator and 012 Sculptor
// call: 2D curves and the math factory, placements, baselines, rooms, floors, object creation,
// ports and systems. Written from their callers; ../Host/Generator.cs implements them.
namespace Renga
{
    public struct Point2D { public double X; public double Y; }
    public struct Vector2D { public double X; public double Y; }
    public struct Vector3D { public double X; public double Y; public double Z; }
    public struct Placement2D { public Point2D Origin; public Vector2D xAxis; }
    public struct Placement3D { public Point3D Origin; public Vector3D xAxis; public Vector3D zAxis; }

    public enum Curve2DType
    {
        Curve2DType_Undefined = 0,
        Curve2DType_LineSegment = 1,
        Curve2DType_Arc = 2,
        Curve2DType_PolyCurve = 3,
        Curve2DType_Line = 4,
        // Older names of the same values (CurveIntersector and ReflexGridGeometry use them)
        C2DT_Line = Curve2DType_LineSegment,
        C2DT_Arc = Curve2DType_Arc,
    }

    public partial interface ICurve2D
    {
        Curve2DType Curve2DType { get; }
        double MinParameter { get; }
        double MaxParameter { get; }
        Point2D GetBeginPoint();
        Point2D GetEndPoint();
        Point2D GetPointOn(double parameter);
        double GetLength();
        ICurve2D GetTrimmed(double from, double to, int direction);
        ICurve2D GetOffseted(double distance);
        double PointProjection(Point2D point);
        int TrackingId { get; }
    }

    public partial interface IArc2D : ICurve2D
    {
        Point2D GetCenter();
        double GetRadius();
        bool IsClockwise();
        bool IsCircular();
    }

    public partial interface IPolyCurve2D : ICurve2D
    {
        int GetSegmentCount();
        ICurve2D GetSegment(int index);
    }

    public partial interface IMath
    {
        ICurve2D CreateLineSegment2D(Point2D start, Point2D end);
        ICurve2D CreateArc2DByCenterStartEndPoints(Point2D center, Point2D start, Point2D end, bool clockwise);
        ICurve2D CreateCompositeCurve2D(ICurve2D[] curves);
    }

    public partial interface IApplication
    {
        IMath Math { get; }
        string LastError { get; set; }
    }

    public partial interface IModelObject
    {
        object GetInterfaceByName(string name);
    }

    public partial interface IPlacement3D
    {
        Point3D Origin { get; }
        Vector3D AxisX { get; }
        Vector3D AxisY { get; }
        Vector3D AxisZ { get; }
    }

    public partial interface ILevelObject
    {
        IPlacement3D GetPlacement();
        void SetPlacement(IPlacement3D placement);
    }

    public partial interface IBaseline2DObject
    {
        ICurve2D GetBaselineInCS(Placement2D placement);
        void SetBaselineInCS(Placement2D placement, ICurve2D curve);
    }

    public partial interface IBaseline3DObject
    {
        ICurve3D GetBaselineInCS(Placement3D placement);
    }

    public partial interface IHostObject
    {
        Array GetDependentObjectIds();
    }

    public partial interface IHostedObject
    {
        int HostObjectId { get; }
    }

    public partial interface IRegion2D
    {
        int GetContourCount();
        ICurve2D GetContour(int index);
    }

    public partial interface IRoom
    {
        string RoomName { get; }
        string RoomNumber { get; }
        bool Automatic { get; }
        Point2D ControlPoint { get; set; }
        IRoomRegionDescription CalculateRegion(Point2D roomPoint);
    }

    public partial interface IRoomRegionDescription
    {
        IRegion2D Region { get; }
        int GetObjectId(int trackingId);
    }

    public partial interface INewEntityArgs
    {
        Guid TypeId { get; set; }
        int StyleId { get; set; }
        int HostObjectId { get; set; }
        Placement3D Placement3D { get; set; }
    }

    public partial interface IModel
    {
        INewEntityArgs CreateNewEntityArgs();
        IModelObject CreateObject(INewEntityArgs args);
        void DeleteObjectById(int id);
        int GetIdFromUniqueIdS(string uniqueId);
        string GetUniqueIdFromIdS(int id);
    }

    public partial interface IProject
    {
        IOperation CreateOperationWithUndo(Guid modelId);
        IEntityCollection LayeredMaterials { get; }
        IEntityCollection LightingFixtureStyles { get; }
        IEntityCollection WiringAccessoryStyles { get; }
        IEntityCollection ElectricalCircuitLineStyles { get; }
        IEntityCollection SystemStyles { get; }
        ISystemStyleManager SystemStyleManager { get; }
    }

    public partial interface IEntityWithPorts
    {
        int Count { get; }
        IPort GetByIndex(int index);
    }

    public partial interface IEntity
    {
        object GetInterfaceByName(string name);
    }

    public partial interface IEntityCollection
    {
        int Count { get; }
        IEntity GetByIndex(int index);
    }

    public enum Curve3DType
    {
        Curve3DType_Undefined = 0,
        Curve3DType_LineSegment3D = 1,
        Curve3DType_Arc3D = 2,
    }

    public partial interface ICurve3D
    {
        Curve3DType Curve3DType { get; }
        double MinParameter { get; }
        double MaxParameter { get; }
        Point3D GetPointOn(double parameter);
        object GetInterfaceByName(string name);
        double GetLength();
        double PointProjection(ref Point3D point);
    }

    public partial interface IArc3D
    {
        Point3D GetCenter();
        double GetRadius();
    }

    public partial interface IPort
    {
        Placement3D LocalPlacement { get; }
        Placement3D GlobalPlacement { get; }
        bool HasConnectionWithRoute();
        int ConnectedRouteId();
    }

    public partial interface IProperty
    {
        bool HasValue();
    }

    public partial interface IFlowSegmentPlacement
    {
        int Id { get; }
    }

    public partial interface IRouteParams
    {
        int GetFlowSegmentCount();
        IFlowSegmentPlacement GetFlowSegmentPlacement(int index);
    }

    public partial interface IPolyCurve3D : ICurve3D
    {
        int GetSegmentCount();
        ICurve3D GetSegment(int index);
    }

    public partial interface IFloorParams
    {
        ICurve2D GetContour();
    }

    public partial interface IBeamParams
    {
        ICurve3D GetBaseline();
    }

    /// <summary>
    /// Parameter ids under the name the Generator code uses (ParameterIds where it has them)
    /// </summary>
    public static class Parameters
    {
        public static readonly Guid LightingFixtureStyleId = ParameterIds.LightingFixtureStyleId;
        public static readonly Guid WiringAccessoryStyleId = ParameterIds.WiringAccessoryStyleId;
        public static readonly Guid PlumbingFixtureStyleId = ParameterIds.PlumbingFixtureStyleId;
        public static readonly Guid DistributionBoardStyleId = ParameterIds.DistributionBoardStyleId;
        public static readonly Guid EquipmentStyleId = new Guid("99044387-7DB2-5D55-8782-7E756A14C283");
        public static readonly Guid MechanicalEquipmentStyleId = new Guid("8E2B1065-DDF0-566E-AB68-14BB5170D49B");
        public static readonly Guid ElectricalCircuitLineStyleId = new Guid("25306BBE-F6B8-510D-851A-2C1126D8FB64");
        public static readonly Guid PipeStyleId = new Guid("7447F8DD-7725-5650-8259-761EEB5FCD2E");
        public static readonly Guid DuctStyleId = new Guid("AFB60252-CCAC-5E70-B9AE-8095D12339B6");
        public static readonly Guid WallHeight = new Guid("66DD02AD-6187-5947-B818-F76B6807AD10");
    }

    public partial interface ISystemStyleManager
    {
        Array GetIds();
        bool Contains(int id);
        ISystemStyle GetSystemStyle(int id);
    }

    public partial interface ISystemStyle
    {
        int Id { get; }
        string Name { get; }
        SystemCategory SystemCategory { get; }
    }

    public enum SystemCategory
    {
        Undefined = 0,
        AirExhaust = 1,
        AirOtherDuct = 2,
        AirSmokeRemoval = 3,
        AirSupply = 4,
        AirVaccum = 5,
        AirVentilation = 6,
        ColdWater = 7,
        ColdWaterNonPotable = 8,
        ColdWaterPotable = 9,
        ElectricLight = 10,
        ElectricOther = 11,
        ElectricPower = 12,
        ElectricalOutlets = 13,
        Exhaust = 14,
        Fire = 15,
        FireFightingGas = 16,
        FireFightingSprinkler = 17,
        Gas = 18,
        GasFirePiping = 19,
        GasSupply = 20,
        Heating = 21,
        HeatingHotWater = 22,
        HotWater = 23,
        HotWaterNonPotable = 24,
        HotWaterPotable = 25,
        HydroColdDomestic = 26,
        HydroColdIndustrial = 27,
        HydroGasDomestic = 28,
        HydroHeating = 29,
        HydroHotDomestic = 30,
        HydroHotIndustrial = 31,
        HydroOtherPipelineSystem = 32,
        HydroSewerageDomestic = 33,
        HydroSewerageIndustrial = 34,
        HydroStormSewerage = 35,
        IndustrialWastewater = 36,
        LightingCircuit = 37,
        OtherElectical = 38,
        OtherElectricalSystem = 39,
        OtherPiping = 40,
        OtherSystems = 41,
        OtherVentilation = 42,
        PowerCircuit = 43,
        SanitarySewage = 44,
        Sewerage = 45,
        Smoke = 46,
        Storm = 47,
        StormSewer = 48,
        Supply = 49,
        Vacuum = 50,
        Ventilation = 51,
        WetFirePipingSprinkler = 52,
        // 010 (RouteReconnect)
        Pipeline = 53,
        VentilationExhaust = 54,
        VentilationSupply = 55,
        WaterCooling = 56,
    }
}

namespace Renga
{
    /// <summary>
    /// Object type ids under the name the Generator code uses (the same values as ObjectTypes)
    /// </summary>
    public static class EntityTypes
    {
        public static readonly Guid Beam = ObjectTypes.Beam;
        public static readonly Guid Column = ObjectTypes.Column;
        public static readonly Guid Duct = ObjectTypes.Duct;
        public static readonly Guid ElectricDistributionBoard = ObjectTypes.ElectricDistributionBoard;
        public static readonly Guid ElectricalCircuitLine = ObjectTypes.LineElectricalCircuit;
        public static readonly Guid Equipment = ObjectTypes.Equipment;
        public static readonly Guid Floor = ObjectTypes.Floor;
        public static readonly Guid Hatch = ObjectTypes.Hatch;
        public static readonly Guid Level = ObjectTypes.Level;
        public static readonly Guid LightingFixture = ObjectTypes.LightingFixture;
        public static readonly Guid MechanicalEquipment = ObjectTypes.MechanicalEquipment;
        public static readonly Guid Opening = ObjectTypes.Opening;
        public static readonly Guid Pipe = ObjectTypes.Pipe;
        public static readonly Guid PlumbingFixture = ObjectTypes.PlumbingFixture;
        public static readonly Guid Room = ObjectTypes.Room;
        public static readonly Guid Wall = ObjectTypes.Wall;
        public static readonly Guid WiringAccessory = ObjectTypes.WiringAccessory;
    }
}
