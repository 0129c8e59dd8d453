/*
 * Payload and reply types for page messages: Identificator carries an integer id,
 * IdentificatorAsString a text id, SetFavorite a device and desired state, and ReportTitle builds
 * report lists.
 */
namespace RenteVo.Library.Model
{
    public class Identificator
    {
        public int Id { get; set; }
    }

    public class IdentificatorAsString
    {
        public string Id { get; set; }
    }

    public class ReportTitle
    {
        public string Name { get; set; }
        public string Dt { get; set; }
    }

    public class SetFavorite
    {
        public int DeviceId { get; set; }
        public bool State { get; set; }
    }

    public class Clipboard
    {
        public string Bin { get; set; }
        public string Format { get; set; }
    }
}
