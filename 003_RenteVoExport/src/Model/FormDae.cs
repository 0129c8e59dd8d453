using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace RenteVo.Export.Model
{
    /// <summary>
    /// Модель настроек для экспорта в DAE (Collada)
    /// </summary>
    [ComVisible(true)]
    public class FormDae
    {
        /// <summary>
        /// Путь сохранения
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Выбранный формат
        /// </summary>
        public string FormatSelected { get; set; }
        /// <summary>
        /// Путь в каталоге проекта
        /// </summary>
        public bool InProjectPath { get; set; }
        /// <summary>
        /// Шаблоны выходных файлов
        /// </summary>
        public List<Template> Templates { get; set; }

        /// <summary>
        /// Serializes every public property, including the template list, to JSON for the export
        /// screen.
        /// </summary>
        public string GetModelJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// Шаблоны файлов
    /// </summary>
    [ComVisible(true)]
    public class Template
    {
        /// <summary>
        /// Внутренняя имя шаблона 
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Наименование файлов для выбора
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Выбран ли параметр для выгрузки
        /// </summary>
        public bool Checked { get; set; }
    }
}
