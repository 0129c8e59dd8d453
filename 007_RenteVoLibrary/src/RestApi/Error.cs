/*
 * Error reply holding a numeric code and a status text.
 */
namespace RenteVo.Library.RestApi
{
    public class Error
    {
        public int Code { get; set; }
        public string Status { get; set; }
    }
}
