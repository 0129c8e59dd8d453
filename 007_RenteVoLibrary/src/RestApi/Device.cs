/*
 * Device record used in list responses, with numeric device, category and vendor ids, an optional
 * GUID, and article, name and image fields as text.
 */
using System;
using System.Runtime.InteropServices;

namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Класс изделия при множественном ответе
    /// </summary>
    public class Device
    {
        public Guid? RengaGuid { get; set; }

        public int DeviceId { get; set; }

        public string Img { get; set; }

        public int CategoryId { get; set; }

        public int VendorId { get; set; }

        public string Article { get; set; }

        public string DeviceName { get; set; }

        public string UrlImages { get; set; }
    }
}
