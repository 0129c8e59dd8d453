/*
 * Holds plain data for conditions, rules and resizer settings. Every property is a public get/set
 * auto-property with no default, so the lists and the array stay null until something assigns
 * them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Velveren.Config
{
    public class Condition
    {
        public List<string> categories { get; set; }
        public List<string> rules { get; set; }
        /// <summary>
        /// The material value is a float array, and nothing here checks its length.
        /// </summary>
        public float[] material { get; set; }
    }

    public class Rule
    {
        public string id { get; set; }
        public string desc { get; set; }
        public string name { get; set; }
        public string operand { get; set; }
        public List<string> value { get; set; }
    }

    public class Resizer
    {
        public float multiplier { get; set; }
        public float delimeter { get; set; }
        public bool isAsync { get; set; }
    }
}
