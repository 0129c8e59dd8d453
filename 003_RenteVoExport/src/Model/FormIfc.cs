/*
 * Holds IFC export settings (output path, room hiding on by default, export mode) and serializes
 * them to JSON.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace RenteVo.Export.Model
{
    public enum ExportIfcMode
    {
        /// <summary>
        /// GetModelJson writes this enum as its number, so Selected appears as 2.
        /// </summary>
        All = 1,
        Selected = 2,
        Visible = 3
    }

    /// <summary>
    /// Модель настроек для экспорта в IFC
    /// </summary>
    [ComVisible(true)]
    public class FormIfc
    {
        public string Path { get; set; }
        public bool HideRooms { get; set; } = true;
        public ExportIfcMode ExportMode { get; set; }

        public string GetModelJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
