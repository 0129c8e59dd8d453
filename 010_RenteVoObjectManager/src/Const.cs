/*
 * Constants shared across the tool: a property id, display placeholders and the relative path of
 * the user config file.
 */
namespace RenteVo.ObjectManager
{
    internal static class Const
    {
        /// <summary>GUID PropertyID свойства «Тип объекта» справочника (PIM form / FormManager).</summary>
        public const string BamTypePropertyId = "fe29c7da-30c5-4e0b-bd24-4272a0047c3a";

        public const string BamMixedSelectionDisplay = "(разные)";
        public const string BamEmptyDisplay = "—";

        /// <summary>
        /// Computed once at run time rather than compiled in, so it cannot be used where a constant
        /// is required.
        /// </summary>
        public static readonly string fileConfig = Velveren.Common.ToolPackageConventions.GetUserConfigRelativePath("ObjectManager");
    }
}
