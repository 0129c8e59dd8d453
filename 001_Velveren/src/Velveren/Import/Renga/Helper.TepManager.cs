using System.Globalization;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Значения свойств как текст и как число (013)
    /// </summary>
    public partial class Helper
    {
        /// <summary>
        /// Текст значения свойства: числа в инвариантной культуре, null - пустая строка
        /// </summary>
        public static string PropertyValueToString(object value) => value switch
        {
            null => string.Empty,
            double d => d.ToString(CultureInfo.InvariantCulture),
            float f => f.ToString(CultureInfo.InvariantCulture),
            _ => System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
        };

        /// <summary>
        /// Число из значения свойства: числа как есть, строки - с точкой или запятой
        /// </summary>
        public static bool TryPropertyDouble(object value, out double result)
        {
            switch (value)
            {
                case double d: result = d; return true;
                case float f: result = f; return true;
                case int i: result = i; return true;
                case string s:
                    return double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
                default: result = 0; return false;
            }
        }
    }
}
