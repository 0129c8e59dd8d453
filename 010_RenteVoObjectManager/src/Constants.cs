/*
 * Shared constant values for the plugin: names and identifiers for the column-template store,
 * numeric codes for hotkey actions, and the Windows hotkey message number.
 */
namespace RenteVo.ObjectManager
{
    static class ColumnTemplateConstants
    {
        public const string Filename = "column-templates.json";
        /// <summary>
        /// The relative path ends in the same file name as Filename, so changing one without the
        /// other makes them disagree.
        /// </summary>
        public const string RelativePath = "tools/ObjectManager/column-templates.json";
        public const string PluginId = "object-manager";
        public const string ProfileKind = "table-columns";
        public const string DefaultTemplateId = "om-columns-default";
        public const string SourceLocal = "local";
        public const string SourcePersonal = "personal";
        public const string SourceOrg = "org";
        public const string ExportFormat = "obtador.object-manager.column-template";
        public const string ExportFormatVersion = "1.0";
    }

    public enum HotKeysActions
    {
        /// <summary>
        /// Nothing is 0, which is also the enum's default value, so an unset field reads as no
        /// action.
        /// </summary>
        Nothing = 0,
        SetCab = 1,
        SetLin = 2,
        SetDev = 3,
        SetMemory = 4,
    }

    public static class MessageConstants
    {
        /// <summary>
        /// 0x0312 is the Win32 WM_HOTKEY message id, which incoming window messages can be compared
        /// against.
        /// </summary>
        public const int WM_HOTKEY = 0x0312;
    }
}
