/*
 * Holds one untyped Forms value that can be read and set as an object.
 */
using System.Xml.Serialization;

namespace RenteVo.Flight
{
    public class Config
    {
        public object Forms { get; set; }
    }

}
