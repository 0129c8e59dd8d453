using System.Runtime.InteropServices;

namespace Renga
{
    /// <summary>
    /// Единица измерения угла
    /// </summary>
    [TypeIdentifier("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.AngleUnit")]
    public enum AngleUnit
    {
        /// <summary>
        /// Единица не определена
        /// </summary>
        AngleUnit_Unknown = 0,

        /// <summary>
        /// Градусы
        /// </summary>
        AngleUnit_Degrees = 1,

        /// <summary>
        /// Радианы
        /// </summary>
        AngleUnit_Radians = 2,
    }
}
