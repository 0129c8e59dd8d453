// Stand-in declarations of the host's API (namespace Renga) that 008 Modules calls: property and
// parameter containers by id, property writes by unit and reset, expressions and assignments of
// the property manager, placement moves and 3D baselines. Written from the callers;
// ../Host/Modules.cs implements them.
namespace Renga
{
    public partial interface IPropertyContainer
    {
        bool Contains(Guid propertyId);
        IProperty Get(Guid propertyId);
    }

    public partial interface IParameterContainer
    {
        bool Contains(Guid parameterId);
    }

    public partial interface IParameter
    {
        bool IsReadOnly { get; }
    }

    public partial interface IProperty
    {
        Guid Id { get; }
        void ResetValue();
        void SetBooleanValue(bool value);
        void SetLengthValue(double value, LengthUnit unit);
        void SetAreaValue(double value, AreaUnit unit);
        void SetVolumeValue(double value, VolumeUnit unit);
        void SetMassValue(double value, MassUnit unit);
        void SetAngleValue(double value, AngleUnit unit);
    }

    public partial interface IPropertyManager
    {
        Guid GetPropertyId(int index);
        string GetPropertyName(Guid propertyId);
        bool IsPropertyAssignedToType(Guid propertyId, Guid objectType);
        string GetExpression(Guid propertyId, Guid objectType);
        string GetExpressionS(string propertyId, string objectType);
    }

    public partial interface IModelObject
    {
        string ObjectTypeS { get; }
    }

    public partial interface IPlacement3D
    {
        IPlacement3D GetCopy();
        void Move(Vector3D shift);
    }

    public partial interface IBaseline3DObject
    {
        void SetBaselineInCS(Placement3D placement, ICurve3D baseline);
    }
}
