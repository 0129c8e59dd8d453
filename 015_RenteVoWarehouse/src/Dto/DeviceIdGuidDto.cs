namespace RenteVo.Warehouse.Dto
{
    /// <summary>
    /// Запрос обновления Renga GUID типа оборудования.
    /// </summary>
    public class DeviceIdGuidDto
    {
        /// <summary>
        /// Both GUIDs are carried as strings, so their format is not checked by the type.
        /// </summary>
        public int DeviceId { get; set; }
        public string RengaGuid { get; set; }
        public string PropertyGuid { get; set; }
    }
}
