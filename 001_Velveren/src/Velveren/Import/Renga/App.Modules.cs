using System.Reflection;
using Renga;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Члены App для инструментов «Модули» (008), «Навигатор» (009) и др.: окно хоста, сообщения,
    /// объекты модели, стили по имени коллекции, выделение списком id
    /// </summary>
    public partial class App
    {
        public int GetWindowHandle() => renga?.GetMainWindowHandle() ?? 0;

        public void ShowMessage(string title, string text) =>
            renga.UI.ShowMessageBox(MessageIcon.MessageIcon_Info, title, text);

        /// <summary>
        /// Id всех объектов модели (пустой список без проекта)
        /// </summary>
        public List<int> GetObjectIdsInModel()
        {
            var ids = GetProject()?.Model?.GetObjects()?.GetIds();
            return ids == null ? new List<int>() : ids.Cast<object>().Select(Convert.ToInt32).ToList();
        }

        /// <summary>
        /// Сущность коллекции проекта по имени коллекции ("WallStyles", "SystemStyles"...) и id;
        /// null, если коллекции или сущности нет
        /// </summary>
        public IEntity GetStyleEntity(string collectionName, int id)
        {
            var project = GetProject();
            if (project == null || string.IsNullOrEmpty(collectionName)) return null;
            var property = project.GetType().GetProperty(collectionName, BindingFlags.Public | BindingFlags.Instance);
            return (property?.GetValue(project) as IEntityCollection)?.GetById(id);
        }

        /// <summary>
        /// Выделяет ровно объекты ids (выделение хоста заменяется). addToSelection здесь ничего не
        /// меняет: вызывающие передают true, а id, добавляемые к выделению, сами включают в ids
        /// </summary>
        public bool SelectObject(List<int> ids, bool addToSelection) => SelectObject(ids);
    }
}
