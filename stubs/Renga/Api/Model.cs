// Stand-in declarations of the host's API (namespace Renga) that the first commit uses but does
// not declare. Written from their callers; the in-memory host in ../Host implements them.
using System.Runtime.InteropServices;

namespace Renga
{
    public partial interface IProject
    {
        string FilePath { get; }
        IModel Model { get; }
        IMaterialManager MaterialManager { get; }
        ILayeredMaterialManager LayeredMaterialManager { get; }
        IPropertyManager PropertyManager { get; }
        IEntityCollection Materials { get; }
        IDataExporter DataExporter { get; }
        IOperation CreateOperation();
        bool HasActiveOperation();
        int ExportToIfc2(string fileName, bool overwrite, IIfcExportSettings settings);
    }

    public partial interface IOperation
    {
        void Start();
        void Apply();
        void Rollback();
    }

    public partial interface IModel
    {
        IModelObjectCollection GetObjects();
        Guid Id { get; }
    }

    public partial interface IModelObjectCollection
    {
        int Count { get; }
        IModelObject GetByIndex(int index);
        IModelObject GetById(int id);
        Array GetIds();
    }

    public partial interface IModelObject
    {
        Guid ObjectType { get; }
        int Id { get; }
        string Name { get; }
        Guid UniqueId { get; }
        IPropertyContainer GetProperties();
        IParameterContainer GetParameters();
        IQuantityContainer GetQuantities();
    }

    public partial interface ILevelObject
    {
        int LevelId { get; }
    }

    public partial interface IObjectWithMaterial
    {
        int MaterialId { get; }
        bool HasMaterial();
    }

    public partial interface IObjectWithLayeredMaterial
    {
        int LayeredMaterialId { get; }
        bool HasLayeredMaterial();
        ILayerCollection GetLayers();
    }

    public partial interface IObjectWithPorts
    {
        int Count { get; }
        IPort GetByIndex(int index);
    }

    public partial interface IPort
    {
        string Name { get; }
        FlowDirectionType FlowDirection { get; }
        Array AvailableSystemCategories { get; }
        object PortConnectionParams { get; }
    }

    public partial interface IObjectOnRoutePlacement
    {
        int Id { get; }
        double parameter { get; }
    }

    public partial interface IMesh
    {
        Guid MeshType { get; }
        int GridCount { get; }
        IGrid GetGrid(int index);
    }

    public partial interface IMaterialManager
    {
        IMaterial GetMaterial(int id);
    }

    public partial interface IMaterial
    {
        int Id { get; }
        string Name { get; }
        Color Color { get; }
    }

    public partial interface IMaterialLayerCollection
    {
        int Count { get; }
        IMaterialLayer Get(int index);
    }

    public partial interface IMaterialLayer
    {
        int Id { get; }
        IMaterial Material { get; }
        double Thickness { get; }
    }

    public partial interface IParameterContainer
    {
        IGuidCollection GetIds();
        IParameter GetS(string id);
        IParameter Get(Guid id);
    }

    public partial interface IParameter
    {
        Guid Id { get; }
        IParameterDefinition Definition { get; }
        ParameterValueType ValueType { get; }
        bool HasValue();
        double GetDoubleValue();
        int GetIntValue();
        bool GetBoolValue();
        string GetStringValue();
        void SetDoubleValue(double value);
        void SetIntValue(int value);
        void SetBoolValue(bool value);
        void SetStringValue(string value);
    }

    public partial interface IParameterDefinition
    {
        string Name { get; }
        string Text { get; }
    }

    public partial interface IPropertyManager
    {
        int PropertyCount { get; }
        string GetPropertyIdS(int index);
        string GetPropertyNameS(string id);
        IPropertyDescription CreatePropertyDescription(string name, PropertyType type);
        void RegisterProperty2(Guid id, IPropertyDescription description);
        void RegisterPropertyS2(string id, IPropertyDescription description);
        void RegisterPropertyS(string id, string name, PropertyType type);
        void AssignPropertyToTypeS(string propertyId, string objectType);
        void SetExpressionS(string propertyId, string objectType, string expression);
    }

    public partial interface IModelView : IView
    {
        void SetObjectsVisibility(Array objectIds, bool visible);
        bool IsObjectVisible(int objectId);
        void SetObjectsVisualStyle(Array objectIds, VisualStyle style);
    }
}

namespace Renga
{
    public partial interface IView
    {
        int Id { get; }
    }
}

namespace Renga
{
    public partial interface IProject
    {
        /// <summary>
        /// Journal of the project's changes, one line per change (see Host/Project.cs)
        /// </summary>
        string JournalPath { get; }
        IProjectInfo ProjectInfo { get; }
    }

    public partial interface IProjectInfo
    {
        string UniqueIdS { get; }
    }

    public partial interface IPropertyManager
    {
        PropertyType GetPropertyTypeS(string id);
    }
}
