/*
 * Data holder for a single image value kept as a string.
 */
namespace RenteVo.Library.Model
{   
        public class Image
        {
            public string Img { get; set; }
        }    
}
