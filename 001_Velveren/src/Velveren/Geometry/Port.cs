using System.Text.RegularExpressions;

namespace Velveren.Geometry
{
    /// <summary>
    /// Контрольный порт
    /// </summary>
    [Serializable]
    public struct Port
    {
        /// <summary>
        /// Имя
        /// </summary>
        private string name;

        /// <summary>
        /// Имя
        /// </summary>
        public string Name
        {
            get { return name; }
            // Setting Name recomputes IndexByName. Assigning null makes Regex.Match throw.
            set
            {
                name = value;
                UpdateIndexByName();
            }
        }

        /// <summary>
        /// Индекс. По умолчанию = -1
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Индекс свойства по имени.
        /// Если в значении Name есть число - то это индекс свойства
        /// </summary>
        public int IndexByName { get; private set; }

        /// <summary>
        /// Направление
        /// </summary>
        public int Direction { get; set; }

        /// <summary>
        /// Обновляет свойства IndexByName
        /// </summary>
        private void UpdateIndexByName()
        {
            string pattern = @"\d+$"; // Регулярное выражение для поиска числа в конце строки
            Match match = Regex.Match(Name, pattern);
            // The trailing digits become the index, so "Port12" gives 12. No trailing digits, or a
            // number too large for int, gives -1.
            if (match.Success && int.TryParse(match.Value, out int number))
            {
                IndexByName = number;
            }
            else
            {
                IndexByName = -1;
            }
        }
    }
}
