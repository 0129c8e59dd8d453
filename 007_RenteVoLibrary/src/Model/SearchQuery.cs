/*
 * Search request from the page: lists of checkable vendors, categories and places, plus free text.
 */
using System.Collections.Generic;

namespace RenteVo.Library.Model
{
    public class SearchQuery
    {
        public List<SearchQueryCheck> Vendors { get; set; }
        public List<SearchQueryCheck> Categories { get; set; }        
        public List<SearchQueryCheck> Place { get; set; }

        public string Text { get; set; }
    }

    
}
