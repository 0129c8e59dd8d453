namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Буфер данных
    /// </summary>
    public class ClipboardData
    {
        /// <summary>
        /// Буфер обмена изделия в виде hex
        /// </summary>
        public string Bin { get; set; }

        /// <summary>
        /// Формат данных буфера
        /// </summary>
        public string Format { get; set; }
    }
}
