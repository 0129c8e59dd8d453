using System;

namespace RenteVo.TepManager
{
    /// <summary>
    /// string.Replace с видом сравнения, которого нет в .NET Framework (и в пакете Polyfill)
    /// </summary>
    internal static class StringReplacePolyfill
    {
        public static string Replace(this string s, string oldValue, string newValue, StringComparison comparison)
        {
            int index;
            int from = 0;
            while ((index = s.IndexOf(oldValue, from, comparison)) >= 0)
            {
                s = s.Substring(0, index) + newValue + s.Substring(index + oldValue.Length);
                from = index + newValue.Length;
            }
            return s;
        }
    }
}
