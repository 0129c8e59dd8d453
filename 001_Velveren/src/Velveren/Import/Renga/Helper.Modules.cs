using System.Reflection;
using System.Text.RegularExpressions;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Типы объектов хоста по именам членов ObjectTypes (008, 013)
    /// </summary>
    public partial class Helper
    {
        /// <summary>
        /// Имя типа объекта; хост называет типы только по-английски, lang - язык вызывающего
        /// </summary>
        public static string GetTypeOfModelObject(global::Renga.IModelObject mo, string lang) => GetTypeOfModelObject(mo);

        /// <summary>
        /// Пары (Guid типа, имя члена ObjectTypes)
        /// </summary>
        public static IEnumerable<(Guid, string)> EnumerateEntityTypeMembers() =>
            typeof(global::Renga.ObjectTypes).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(Guid))
                .Select(f => ((Guid)f.GetValue(null), f.Name));

        /// <summary>
        /// Имя члена для показа: "LightingFixture" - "Lighting fixture"
        /// </summary>
        public static string GetDisplayName(string memberName)
        {
            var words = Regex.Replace(memberName ?? "", "(?<=[a-z0-9])(?=[A-Z])", " ");
            return words.Length == 0 ? words : words.Substring(0, 1) + words.Substring(1).ToLowerInvariant();
        }
    }
}
