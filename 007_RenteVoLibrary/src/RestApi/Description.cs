using System;

namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Property description: units, limits and title.
    /// </summary>
    public class Description
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int DescriptionId { get; set; }

        /// <summary>
        /// Устарело!
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Ед. измерения
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// Минимальное значение PropertyValue
        /// </summary>
        public Object MinValue { get; set; }

        /// <summary>
        /// Максимальное значение PropertyValue
        /// </summary>
        public Object MaxValue { get; set; }

        /// <summary>
        /// Название поля
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Идентификатор BIM элемента
        /// </summary>
        public Guid RengaGuid { get; set; }        
    }
}
