/*
 * Data handed to WebView2 page script as a COM-visible host object; the constructor creates empty
 * vendor and category lists, and GetModelJson serializes the whole object, Domain included, with
 * Json.NET.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenteVo.Library.Model
{
    /// <summary>
    /// Класс передает контент форме webview
    /// </summary>
    [ComVisible(true)]
    public class Form
    {
        #region Методы публичные

        public List<Vocabulary> Vendors { get; set; }

        public List<Vocabulary> Categories { get; set; }

        public string Domain { get; set; }

        public Form()
        {
            Categories = new List<Vocabulary>();
            Vendors = new List<Vocabulary>();
        }

        public string GetModelJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        #endregion
    }

    
}
