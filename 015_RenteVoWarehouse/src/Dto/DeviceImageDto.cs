namespace RenteVo.Warehouse.Dto
{
    /// <summary>Запрос на любую операцию, адресуемую по ID изображения.</summary>
    public class DeviceImageDto
    {
        /// <summary>ID изображения.</summary>
        public int DeviceImageId { get; set; }
    }
}
