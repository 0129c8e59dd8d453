/*
 * Single-device detail sent to the page for DeviceDetail messages: category and vendor names,
 * image ids, property values with titles and units, a version string and a favourite flag.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Класс изделия при единственном ответе
    /// </summary>
    public class DeviceDetail
    {
        public int DeviceId { get; set; }

        public string DeviceName { get; set; }

        public string Category { get; set; }

        public string Article { get; set; }

        public string Vendor { get; set; }

        public List<int> ImageIds { get; set; }

        public List<DeviceDetailProperty> Propertiesfks { get; set; }        

        public string Version { get; set; }

        public bool Favorite { get; set; }

    }
}
