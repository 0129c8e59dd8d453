using System.Reflection;
using Velveren.Common;
using NLog;
using Newtonsoft.Json;
using static System.Net.Mime.MediaTypeNames;
using Renga;

namespace Velveren.Config
{
    [Serializable] public partial class Sinonim
    {
        /// <summary>
        /// The leading backslash means the name is joined to a Windows directory path.
        /// </summary>
        const  string FILENAME = @"\sinonim.json";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public Similary similary { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        public Sinonim(string fileName = "")
        {
            Configuration<Similary> conf = Configuration<Similary>.Instance;
            // Synonyms always come from this fixed file; the fileName argument is not used.
            conf.LoadConfig(FILENAME, true); // загружаем данные из конфига
            string json = conf.GetElementJson("similary");

            // similary is null if the "similary" element is missing or JSON null, and the lookups
            // below then throw.
            similary = JsonConvert.DeserializeObject<Similary>(json);
        }

        /// <summary>
        /// Проверка на одинаковые значения
        /// </summary>
        /// <param name="similarity"></param>
        /// <returns></returns>
        public bool CheckAllUniqueValues(Similary similarity)
        {
            // Only these seven lists are checked; grp, label, roomName and roomNumber may overlap
            // with them.
            IEnumerable<string> uniqueValues = similarity.typ
                .Concat(similarity.cab)
                .Concat(similarity.lin)
                .Concat(similarity.dev)
                .Concat(similarity.cat)
                .Concat(similarity.knd)
                .Concat(similarity.flat);

            // Создаем множество уникальных значений и сравниваем его размер с общим количеством значений
            return uniqueValues.Distinct().Count() == uniqueValues.Count();
        }

        /// <summary>
        /// Возвращает название параметра с требуемым void
        /// </summary>
        /// <param name="searchValue"></param>
        /// <returns></returns>
        public string SinonimToString(string? searchValue)
        {
            // Properties are searched in reflection order, so a value listed in more than one
            // array resolves to whichever array comes first.
            Type similaryType = typeof(Similary);
            PropertyInfo[] properties = similaryType.GetProperties();

            foreach (PropertyInfo propertyInfo in properties)
            {
                if (propertyInfo.PropertyType == typeof(string[]) && propertyInfo.GetIndexParameters().Length == 0)
                {
                    string[] values = (string[])propertyInfo.GetValue(similary)!;
                    if (values.Contains(searchValue))
                    {
                        return propertyInfo.Name;
                    }
                }
            }

            // Если значение не найдено
            return "";
        }

        /// <summary>
        /// Возвращает синонимы по имени свойства
        /// </summary>
        /// <param name="searchValue"></param>
        /// <returns></returns>
        public string[]? SinonimToArray(string searchValue)
        {
            // Получаем тип класса Similary
            Type similaryType = typeof(Similary);

            // Получаем все свойства класса Similary

            PropertyInfo[] similaryProperties = similaryType.GetProperties();

            // Проходим по каждому свойству
            foreach (PropertyInfo property in similaryProperties)
            {
                // Проверяем, является ли свойство массивом строк
                if (property.PropertyType == typeof(string[]) && property.GetIndexParameters().Length == 0)
                {
                    // Получаем значение свойства (массив строк)
                    string[] values = (string[])property.GetValue(similary)!;

                    // Проверяем, содержит ли массив строк заданное значение searchValue
                    if (values.Contains(searchValue))
                    {
                        // Возвращаем массив строк
                        return values;
                    }
                }
            }

            // Если значение не найдено, возвращаем null
            return null;
        }
    }

    /// <summary>
    /// Each array lists the parameter names treated as the same attribute; the property name is the
    /// key that SinonimToString returns.
    /// </summary>
    [Serializable] public partial class Similary
    {
        public string[] typ { get; set; }
        public string[] cab { get; set; }
        public string[] lin { get; set; }
        public string[] dev { get; set; }
        public string[] cat { get; set; }
        public string[] knd { get; set; }
        public string[] flat { get; set; }
        public string[] grp { get; set; }
        public string[] label { get; set; }
        public string[] roomName { get; set; }
        public string[] roomNumber { get; set; }

        /// <summary>
        /// Список по его имени: similary["cat"] - cat; нет такого списка - KeyNotFoundException
        /// </summary>
        public string[] this[string name] =>
            (string[])(typeof(Similary).GetProperty(name)?.GetValue(this) ?? throw new KeyNotFoundException(name));
    }
}
