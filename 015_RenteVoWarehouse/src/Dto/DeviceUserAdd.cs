/*
 * Two plain data holders with no behaviour: DeviceUserAdd carries device text fields, a vendor id
 * and name, a category string, a public flag and a list of DeviceUserAddProperty entries, each
 * holding an id, value and source as strings.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace RenteVo.Warehouse.Dto
{
    public class DeviceUserAdd
    {
        public string Bin { get; set; }
        public string VerClipboard { get; set; }
        public string DeviceName { get; set; }
        public int VendorId { get; set; }
        public string VendorName { get; set; }
        public string Category { get; set; }
        public List<DeviceUserAddProperty> Properties { get; set; }
        public bool IsPublic { get; set; }
    }

    public class DeviceUserAddProperty
    {
        public string Id { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
    }
}
