/*
 * Property value of a device, keyed by its own id and the id of the owning device.
 */
namespace RenteVo.Library.RestApi
{   public class Property
    {
        /// <summary>
        /// Идентификатор свойства изделия
        /// </summary>
        public int DevicePropertyId { get; set; }

        public int DeviceId { get; set; }

        public string Val { get; set; }        
    }
}
