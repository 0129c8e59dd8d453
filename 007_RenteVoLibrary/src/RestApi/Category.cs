namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Категория изделия
    /// </summary>
    public class Category
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Значение поля
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Passed to the page as Vocabulary.Order.
        /// </summary>
        public int Sort { get; set; }
    }
}
