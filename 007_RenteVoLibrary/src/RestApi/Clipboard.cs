namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Stored clipboard record for one device.
    /// </summary>
    public class Clipboard
    {
        /// <summary>
        /// Идентификатр записи в БД
        /// </summary>
        public int Id { get; set; }

        public int DeviceId { get; set; }

        /// <summary>
        /// Clipboard version the Bin was stored for.
        /// </summary>
        public string Ver { get; set; }

        /// <summary>
        /// Буфер обмена текущей реализации
        /// </summary>
        public string Bin { get; set; }
    }
}
