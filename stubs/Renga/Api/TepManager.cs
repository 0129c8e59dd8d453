// Stand-in declarations of the host's API (namespace Renga) that 013 TepManager calls and no other
// declaration holds, in the member shapes of 013's own copy (src/Renga/Renga.cs): enumeration
// values, property descriptions and assignments, element styles created from a file.
// ../Host/TepManager.cs implements them.
namespace Renga
{
    public partial interface IProperty
    {
        void SetEnumerationValue(string value_);
    }

    public partial interface IPropertyManager
    {
        bool IsPropertyAssignedToTypeS(string propertyId, string entityType);
        IPropertyDescription GetPropertyDescription2(Guid propertyId);
        IPropertyDescription GetPropertyDescription2S(string propertyId);
    }

    public partial interface IPropertyDescription
    {
        Array GetEnumerationItems();
    }

    public partial interface IProject
    {
        IEntityCollection ElementStyles { get; }
    }

    public partial interface IEntityCollection
    {
        INewEntityArgs CreateNewEntityArgs();
        IEntity Create(INewEntityArgs args);
    }

    public partial interface INewEntityArgs
    {
        string FilePath { get; set; }
    }
}
