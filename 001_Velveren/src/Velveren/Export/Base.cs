using Velveren.Geometry;

namespace Velveren.Export
{
    /// <summary>
    /// Общая часть форматов экспорта: Save пишет каждую модель через SaveModel
    /// </summary>
    public abstract class Base
    {
        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        //Имя
        public string Name { get; set; }

        //Описание
        public string Description { get; set; }

        public List<Model> Model { get; set; }

        protected abstract void SaveModel(Model model, string filePath);

        /// <summary>
        /// Одна модель пишется в defaultPath; при нескольких к имени файла добавляется имя модели.
        /// Путь папки (кончается на '\' или '/') или "" (папка файла проекта модели) - в ней
        /// файл на модель: &lt;имя модели&gt;.&lt;формат&gt;
        /// </summary>
        public bool Save(string defaultPath)
        {
            try
            {
                if (Model == null || Model.Count == 0) return false;
                foreach (var model in Model)
                {
                    string path = defaultPath == "" || defaultPath.EndsWith("\\") || defaultPath.EndsWith("/")
                        ? Path.Combine(defaultPath == "" ? Path.GetDirectoryName(model.source) : defaultPath.TrimEnd('\\', '/'), model.name + "." + Name.ToLowerInvariant())
                        : Model.Count == 1 ? defaultPath
                        : Path.Combine(Path.GetDirectoryName(defaultPath) ?? "", Path.GetFileNameWithoutExtension(defaultPath) + "_" + model.name + Path.GetExtension(defaultPath));
                    SaveModel(model, path);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка экспорта " + Name);
                return false;
            }
        }
    }
}
