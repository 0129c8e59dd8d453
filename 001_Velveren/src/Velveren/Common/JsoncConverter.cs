using System.Text;

namespace Velveren.Common
{
    /// <summary>
    /// JSONC (JSON с комментариями // и /* */ и висячими запятыми) в обычный JSON
    /// </summary>
    public static class JsoncConverter
    {
        public static string ConvertJsoncToJson(string jsonc)
        {
            if (string.IsNullOrEmpty(jsonc)) return jsonc;
            var sb = new StringBuilder(jsonc.Length);
            bool inString = false;
            for (int i = 0; i < jsonc.Length; i++)
            {
                char c = jsonc[i];
                if (inString)
                {
                    sb.Append(c);
                    // An escaped character is copied with its backslash, so \" does not end the
                    // string.
                    if (c == '\\' && i + 1 < jsonc.Length) sb.Append(jsonc[++i]);
                    else if (c == '"') inString = false;
                }
                else if (c == '"') { inString = true; sb.Append(c); }
                else if (c == '/' && i + 1 < jsonc.Length && jsonc[i + 1] == '/')
                {
                    while (i < jsonc.Length && jsonc[i] != '\n') i++;
                    // The newline that ends the comment is kept, and the loop step then moves past
                    // it.
                    sb.Append('\n');
                }
                else if (c == '/' && i + 1 < jsonc.Length && jsonc[i + 1] == '*')
                {
                    int end = jsonc.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    // An unterminated block comment drops the rest of the input.
                    i = end < 0 ? jsonc.Length : end + 1;
                }
                else if (c == ']' || c == '}')
                {
                    // висячая запятая перед закрывающей скобкой
                    int j = sb.Length - 1;
                    while (j >= 0 && char.IsWhiteSpace(sb[j])) j--;
                    // Comments are already gone here, so "[1, // x\n]" becomes "[1 \n]";
                    // whitespace after the removed comma stays.
                    if (j >= 0 && sb[j] == ',') sb.Remove(j, 1);
                    sb.Append(c);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
