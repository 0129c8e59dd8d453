using Velveren.Config;

namespace Velveren.Geometry
{
    /// <summary>
    /// Модель: меши объектов, материалы и уровни одного проекта
    /// </summary>
    [Serializable]
    public class Model
    {
        //Имя модели
        public string name { get; set; } = "";

        //Путь к файлу-источнику
        public string source { get; set; } = "";

        public List<Mesh> meshes { get; set; } = new List<Mesh>();

        public Materials materials { get; set; } = new Materials();

        public List<Level> levels { get; set; } = new List<Level>();

        /// <summary>
        /// Множитель единиц (Resizer), по умолчанию 1
        /// </summary>
        public float muiltiplier { get; set; } = 1;

        /// <summary>
        /// Номер модели в наборе
        /// </summary>
        public int IndexId { get; set; }

        private Sinonim _sinonims;

        /// <summary>
        /// Синонимы имен свойств, которые читают модификаторы (sinonim.json, читается при первом обращении)
        /// </summary>
        public Sinonim sinonims
        {
            get => _sinonims ??= new Sinonim();
            set => _sinonims = value;
        }

        /// <summary>
        /// Промежуточные данные импорта (например, гриды материалов)
        /// </summary>
        public object temp { get; set; }

        /// <summary>
        /// Глубокая копия модели без мешей: MeshSelector добавляет в нее только отобранные меши
        /// </summary>
        public object Clone()
        {
            var copy = Common.CopyHelper.CreateDeepCopy(this);
            copy.meshes = new List<Mesh>();
            return copy;
        }

        /// <summary>
        /// Управляющие элементы: меши, у которых есть свойство категории (синонимы cat)
        /// </summary>
        public List<Mesh> GetControls() =>
            meshes.Where(m => m.properties != null && m.properties.Any(p => sinonims.similary.cat.Contains(p.Name))).ToList();

        public Material CreateMaterial(int id, string name, byte alpha, byte red, byte green, byte blue) =>
            new Material { Id = id, Name = name, Diffuse = new Color(red, green, blue, alpha) };
    }
}
