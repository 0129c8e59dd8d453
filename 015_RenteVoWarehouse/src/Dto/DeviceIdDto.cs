namespace RenteVo.Warehouse.Dto
{
    /// <summary>
    /// Запрос на операцию, адресуемую по ID устройства.
    /// </summary>
    public class DeviceIdDto
    {
        /// <summary>ID устройства.</summary>
        public int DeviceId { get; set; }
    }
}
