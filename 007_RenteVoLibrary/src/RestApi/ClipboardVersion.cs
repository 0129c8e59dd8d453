/*
 * Pairs a numeric clipboard version identifier with its version string.
 */
namespace RenteVo.Library.RestApi
{
    public class ClipboardVersion
    {
        public int ClipboardVersionId { get; set; }
        public string VerClipboard { get; set; }

    }
}
