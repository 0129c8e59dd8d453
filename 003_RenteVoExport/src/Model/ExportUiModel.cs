using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace RenteVo.Export.Model
{
    /// <summary>
    /// Параметры для показа информации в форме 
    /// </summary>
    [ComVisible(true)]
    public class ExportUiModel
    { 
        /// <summary>
        /// Serializes the screen flags to JSON. IfcEnabled is true unless it is turned off.
        /// </summary>
        public string GetModelJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public bool IfcEnabled { get; set; } = true;
    }
}
