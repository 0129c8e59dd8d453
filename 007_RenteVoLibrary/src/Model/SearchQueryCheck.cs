/*
 * One selectable filter item; IsChecked is text that is compared with "true".
 */
namespace RenteVo.Library.Model
{
    public class SearchQueryCheck
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string IsChecked { get; set; }

    }
}
