/*
 * Plain data types for devices grouped by vendor: Devices holds a vendor name and one DeviceType,
 * whose array lists Device entries; Model.Device also receives DeviceSelect payloads.
 */
namespace RenteVo.Library.Model
{
    public class Devices
    {
        public string VendorName { get; set; }
        public DeviceType DeviceType { get; set; }
    }

    public class DeviceType
    {
        public string Type { get; set; }
        public Device[] Devices { get; set; }
    }

    public class Device
    {
        public string DeviceName { get; set; }

        public int DeviceId { get; set; }
    }

    public class GetRole
    {
        public string Role { get; set; }
    }
}
