/*
 * Control types stored as int values; Any is set apart at 999, outside the 0 to 2 range.
 */
using System.Net.NetworkInformation;
using System.Security.Claims;

using Newtonsoft.Json;
using Velveren.Common;

namespace Velveren.Geometry
{
    public enum TypeOfControl : int
    {
        None = 0,
        N = 1,
        D = 2,
        Any = 999
    }
}
