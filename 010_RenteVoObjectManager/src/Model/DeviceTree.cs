/*
 * Plain data holders for a cabinet summary and for a device whose recorded cabinet or line differs
 * from the expected one; neither class has any behavior.
 */
namespace RenteVo.ObjectManager.Model
{
    public class CabinetInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int CabinetNumber { get; set; }
        public int LineCount { get; set; }
        public int DeviceCount { get; set; }
        public string PortSummary { get; set; }
    }

    public class DeviceMismatchInfo
    {
        public int DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        /// <summary>
        /// Nullable, so a device with no recorded value can be told apart from one numbered 0; the
        /// expected values below are plain ints and always hold a number.
        /// </summary>
        public int? DeviceCab { get; set; }
        public int? DeviceLin { get; set; }
        public int ExpectedCab { get; set; }
        public int ExpectedLin { get; set; }
        /// <summary>
        /// The two flags are separate, so a device can mismatch on cabinet, on line, or on both.
        /// </summary>
        public bool HasCabinetMismatch { get; set; }
        public bool HasLineMismatch { get; set; }

        /// <summary>
        /// Короткий диапазон номера устройства из группы-схемы
        /// (например "1", "18-23").
        /// </summary>
        public string NumberRange { get; set; }
    }
}
