namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Класс свойства изделия при единственном ответе 
    /// </summary>
    public class DeviceDetailProperty
    {
        /// <summary>
        /// Текст значения
        /// </summary>
        public string Val { get; set; }


        /// <summary>
        /// Название поля
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Ед. измерения
        /// </summary>
        public string Units { get; set; } 
       
    }
}
