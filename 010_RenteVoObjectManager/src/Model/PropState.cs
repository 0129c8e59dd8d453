using System.Collections.Generic;

namespace RenteVo.ObjectManager.Model
{
    public class PropertyState
    {
        public string propertyName { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Values in prop are integers, unlike PropertyState, which carries strings.
    /// </summary>
    public class PropertiesState
    {
        // Кого устанавливать: массив objectId (может быть один).
        public List<int> ids { get; set; }
        // Свойства для установки по имени: { propName: value }
        public Dictionary<string, int> prop { get; set; }

        /// <summary>
        /// Если true, после установки скрывает объект(ы) из просмотра.
        /// Фронт использует для режима приёмки быстрого задания свойств.
        /// </summary>
        public bool hideAfterSet { get; set; }
    }
    // Запрос: установить по объекту (id) свойство propertyName в значение propertyValue
    public class PropertyStateById
    {
        public int id { get; set; }
        public string propertyName { get; set; }
        /// <summary>
        /// Declared as object so the request can carry a number, string or other JSON value
        /// unchanged.
        /// </summary>
        public object propertyValue { get; set; }
    }
    public class BamTypeSetRequest
    {
        public string value { get; set; }

        // Кого устанавливать: массив objectId (может быть один).
        public List<int> ids { get; set; }
    }
}
