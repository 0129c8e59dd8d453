/*
 * Holds a Renga data exporter and hands back its exported 3D object collection unchanged.
 */
using Renga;

namespace Velveren.Import.Renga
{
    public class DataExporter
    {
        private readonly IDataExporter _exporter;

        public DataExporter(IDataExporter exporter)
        {
            _exporter= exporter;
        }

        public IExportedObject3DCollection GetObjects3D()
        {
            return _exporter.GetObjects3D();
        }

    }
}
