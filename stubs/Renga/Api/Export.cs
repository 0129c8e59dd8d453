// Stand-in declarations of the host's API used by the export tool (003): IFC export of chosen
// objects. Written from their callers; Host/Export.cs implements them.

namespace Renga
{
    public partial interface IProject
    {
        /// <summary>
        /// IFC-файл с объектами objectIds (null - со всеми); 0 - успех
        /// </summary>
        int ExportObjectsToIfc(string fileName, bool overwrite, IIfcExportSettings settings, Array objectIds);
    }
}
