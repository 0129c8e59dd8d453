// Stand-in declarations of the host's API (namespace Renga) that 015 Warehouse calls and no other
// declaration holds: a style's category given on creation and read back from the style's
// parameter (own id value). ../Host/Warehouse.cs implements them.
namespace Renga
{
    public partial interface INewEntityArgs
    {
        int CategoryId { get; set; }
    }

    /// <summary>Параметры стиля объекта (свои значения id заменителя)</summary>
    public static class StyleParameters
    {
        public static readonly Guid CategoryId = new Guid("5c0e7a8e-2f4d-4b1a-9c3e-7d6f1a2b3c4d");
    }
}
