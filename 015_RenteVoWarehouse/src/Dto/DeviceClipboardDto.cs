namespace RenteVo.Warehouse.Dto
{
    /// <summary>Запрос Renga-буфера одного элемента склада.</summary>
    public class DeviceClipboardDto
    {
        /// <summary>ID устройства.</summary>
        public int DeviceId { get; set; }

        /// <summary>Экспортный .bin.</summary>
        public string Bin { get; set; }

        /// <summary>Версия целевой Ренги.</summary>
        public string VerRenga { get; set; }

        /// <summary>Запрошенный формат буфера.</summary>
        public string Format { get; set; }
    }
}
