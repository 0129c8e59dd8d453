namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Класс используется для передачи производителя
    /// </summary>
    public class Vendor
    {        
        /// <summary>
        /// Идентификатор в БД
        /// </summary>
       public int VendorId { get; set; }

        /// <summary>
        /// Название Производителя
        /// </summary>
        public string VendorName { get; set; }

        /// <summary>
        /// Сортировка
        /// </summary>
        public int Sort { get; set; }
    }
}
