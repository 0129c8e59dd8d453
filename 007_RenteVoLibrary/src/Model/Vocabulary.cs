namespace RenteVo.Library.Model
{
    /// <summary>
    /// Элемент справочника для формы webview
    /// </summary>
    public class Vocabulary
    {
        /// <summary>
        /// Taken from CategoryId or VendorId.
        /// </summary>
        public int Id { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Taken from the Sort field.
        /// </summary>
        public int Order { get; set; }
    }
}
