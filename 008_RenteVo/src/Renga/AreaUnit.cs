using System.Runtime.InteropServices;

namespace Renga
{
    /// <summary>
    /// Единица измерения площади
    /// </summary>
    [TypeIdentifier("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.AreaUnit")]
    public enum AreaUnit
    {
        /// <summary>
        /// Единица не определена
        /// </summary>
        AreaUnit_Unknown = 0,

        /// <summary>
        /// Квадратные миллиметры
        /// </summary>
        AreaUnit_Millimeters2 = 1,

        /// <summary>
        /// Квадратные сантиметры
        /// </summary>
        AreaUnit_Centimeters2 = 2,

        /// <summary>
        /// Квадратные метры
        /// </summary>
        AreaUnit_Meters2 = 3,
    }
}
