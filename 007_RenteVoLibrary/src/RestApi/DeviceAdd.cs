using System.Collections.Generic;

namespace RenteVo.Library.RestApi
{   
    /// <summary>
    /// Изделие передаваемое в БД
    /// </summary>
    public class DeviceAdd : Device
    {        
        /// <summary>
        /// Код производителя
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Содержимое буфера в хсн код
        /// </summary>
        public string Bin { get; set; }

        /// <summary>
        /// Версия привязки данных буфера
        /// </summary>
        public string VerClipboard { get; set; }

        /// <summary>
        /// Коллекция свойств изделия
        /// </summary>
       public Dictionary<int, object> Properties { get; set; }        
    }
}
