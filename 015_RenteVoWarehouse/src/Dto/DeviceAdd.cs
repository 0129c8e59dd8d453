/*
 * Plain mutable data holder for one device record, with no behaviour of its own: code, text and
 * image fields, category and vendor ids, an optional Guid, and a property map keyed by integer
 * ids.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace RenteVo.Warehouse.Dto
{
    using System;
    public class DeviceAdd
    {
        public string Code { get; set; }
        public string Bin { get; set; }
        public string VerClipboard { get; set; }
        public Dictionary<int, object> Properties { get; set; }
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
