/*
 * Masks user names in paths and email addresses in error text and flattens it to one line.
 */
using System.Text.RegularExpressions;

namespace Velveren.Interface
{
    /// <summary>
    /// Текст ошибки для статистики: без имени пользователя в путях и адресов почты, одной строкой
    /// </summary>
    public static class LogErrorSanitize
    {
        private static readonly Regex UserPath = new Regex(@"([\\/](?:Users|home)[\\/])[^\\/\s]+", RegexOptions.IgnoreCase);
        private static readonly Regex Email = new Regex(@"[\w.+-]+@[\w-]+\.[\w.-]+");
        private static readonly Regex Spaces = new Regex(@"\s+");

        public static string Text(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // "C:\Users\someone\a.log" becomes "C:\Users\<user>\a.log"; /home/ paths are handled
            // the same way.
            text = UserPath.Replace(text, "$1<user>");
            text = Email.Replace(text, "<email>");
            return Spaces.Replace(text, " ").Trim();
        }

        /// <summary>
        /// Null gives empty; longer text keeps its first maxLength characters, and a negative
        /// maxLength throws for non-null text.
        /// </summary>
        public static string Truncate(string text, int maxLength) =>
            text == null || text.Length <= maxLength ? text ?? string.Empty : text.Substring(0, maxLength);
    }
}
