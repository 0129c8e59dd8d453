/*
 * Writes the whole Model to a file as indented JSON with Newtonsoft.Json: SaveModel gets the text
 * from GetJson and writes it with File.WriteAllText, which replaces any existing file.
 */
using Velveren.Geometry;
using Newtonsoft.Json;
using System.IO;
using System.Xml;

namespace Velveren.Export
{
    internal class JSON : Base, Interface.IExport
    {
        public JSON() { 
            Name = "JSON";
        }

        /// <summary>
        /// Экспорт модели в файл
        /// </summary>
        /// <param name="model">Модель</param>
        /// <param name="dir">Путь к файлу</param>
        protected override void SaveModel(Model model, string dir)
        {
            string json = GetJson(model);
            File.WriteAllText(dir, json);
        }

        public string GetJson(Model model)
        {
            JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented
            };
            // Indentation is the only changed setting; all other serializer options are Newtonsoft
            // defaults.
            return JsonConvert.SerializeObject(model, jsonSerializerSettings);
        }

    }
}
