/*
 * Data shapes for the device and control numbering analysis: one result object holding a pair
 * count and lists of mismatched pairs, duplicate links, duplicate numbers, devices or controls
 * without a partner, and grouped warnings. A separate cabinet, line and device number triple
 * serves the actions. The types hold data only; apart from HasMismatch, none of them computes
 * anything.
 */
namespace RenteVo.ObjectManager
{
    // Итог анализа нумерации устройств и контролов (Handling.DeviceControlNumbering), уходит на страницу как JSON
    public class DeviceControlAnalysisResult
    {
        public int TotalPairs { get; set; }
        /// <summary>
        /// Lists start empty, so a result with nothing found serialises with empty arrays instead
        /// of nulls.
        /// </summary>
        public List<DeviceControlPair> Mismatches { get; set; } = new();
        public List<DuplicateLinkEntry> DuplicateLinks { get; set; } = new();
        public List<DuplicateNumberingEntry> DuplicateNumbering { get; set; } = new();
        public List<OrphanMeshEntry> OrphanDevices { get; set; } = new();
        public List<OrphanMeshEntry> OrphanControls { get; set; } = new();
        public List<GeomNumericWarningGroup> OrphanDeviceGeomNumericWarningGroups { get; set; } = new();
        public List<GeomNumericWarningGroup> OrphanControlGeomNumericWarningGroups { get; set; } = new();
    }

    public class DeviceControlPair
    {
        public int DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceAddr { get; set; }
        public int ControlId { get; set; }
        public string ControlName { get; set; }
        public string ControlAddr { get; set; }
        public string DeviceContype { get; set; }
        /// <summary>
        /// These numbers are nullable, so a pair can carry a missing number as well as zero.
        /// </summary>
        public int? DeviceCab { get; set; }
        public int? DeviceLin { get; set; }
        public int? DeviceDev { get; set; }
        public int? ControlCab { get; set; }
        public int? ControlLin { get; set; }
        /// <summary>
        /// HasMismatch compares these with the device side one by one; two nulls count as equal,
        /// while null against 3 counts as a mismatch.
        /// </summary>
        public int? ControlDev { get; set; }
        /// <summary>Номера устройства и контрола расходятся</summary>
        public bool HasMismatch => DeviceCab != ControlCab || DeviceLin != ControlLin || DeviceDev != ControlDev;
    }

    public class DuplicateLinkEntry
    {
        public string ControlName { get; set; }
        public string ControlAddr { get; set; }
        public List<string> Devices { get; set; }
    }

    public class DuplicateNumberingEntry
    {
        public string Contype { get; set; }
        public int Cab { get; set; }
        public int Lin { get; set; }
        public int Dev { get; set; }
        public List<int> DeviceIds { get; set; }
        public List<string> DeviceNames { get; set; }
        public List<string> DeviceAddrs { get; set; }
    }

    public class OrphanMeshEntry
    {
        public int MeshId { get; set; }
        public string Name { get; set; }
        public string Addr { get; set; }
    }

    public class GeomNumericWarningGroup
    {
        public string SideLabel { get; set; }
        public string Contype { get; set; }
        public int Cab { get; set; }
        public int Lin { get; set; }
        public int Dev { get; set; }
        public List<int> MeshIds { get; set; }
        public List<string> MeshAddrs { get; set; }
        public List<string> MeshNames { get; set; }
        public List<int> PairedMeshIds { get; set; }
        public List<string> PairedAddrs { get; set; }
        public List<string> PairedNames { get; set; }
    }

    // Нумерация объекта (шкаф/линия/устройство), которую задают действия и нумератор
    public class PropertyState
    {
        /// <summary>
        /// The constructor sets all three numbers at once; the setters still allow later changes.
        /// </summary>
        public PropertyState(int cab, int lin, int dev) { Cab = cab; Lin = lin; Dev = dev; }
        public int Cab { get; set; }
        public int Lin { get; set; }
        public int Dev { get; set; }
    }
}
