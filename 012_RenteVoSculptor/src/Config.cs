/*
 * Holds a single untyped Forms value; nothing else is defined here.
 */
namespace RenteVo.Sculptor
{
    public class Config
    {
        public object Forms { get; set; }

        public Config() { }
    }
}
