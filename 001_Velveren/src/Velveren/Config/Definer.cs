/*
 * Holds two string settings, navigation and device, as plain properties.
 */
using Velveren.Common;
using NLog;

namespace Velveren.Config
{
    public class Definer
    {
        public string navigation { get; set; }
        public string device { get; set; }
    }
}
