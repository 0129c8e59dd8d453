/*
 * Keeps a list of materials that share an integer Id space. Add and AddRange log a warning and
 * drop any material whose Id is already present. SafeAdd instead matches on colour and assigns a
 * new Id itself.
 */
using NLog;

namespace Velveren.Geometry
{
    [Serializable]
    public class Material
    {
        /// <summary>
        /// Внутренний уникальный Id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Цвет
        /// </summary>
        public Color Diffuse { get; set; }
    }

    [Serializable]
    public class Materials
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public List<Material> materials { get; set; } = new List<Material>();

        /// <summary>
        /// A duplicate Id is only logged; the caller is not told that the material was not added.
        /// </summary>
        public void Add(Material material)
        {
            if (materials.Any(m=>m.Id == material.Id))
                logger.Warn("Материал с таким Id уже существует");
            else
                materials.Add(material);
        }

        /// <summary>
        /// Materials are added one at a time, so duplicates within mats are also caught; only the
        /// first of them is kept.
        /// </summary>
        public void AddRange(List<Material> mats)
        {
            foreach (Material m in mats)
                if (materials.Any(a => a.Id == m.Id))
                    logger.Warn("Материал с таким Id уже существует");
                else
                    materials.Add(m);
        }

        /// <summary>
        /// Returns the Id of an existing material with the same four Diffuse channels, whatever its
        /// name. Otherwise it mutates the passed material and stores it.
        /// </summary>
        public int SafeAdd(Material material)
        {
            // Проверка на существование материала в списке materials
            var existsMaterial = materials.FirstOrDefault(p =>
                {
                    return p.Diffuse.Red == material.Diffuse.Red &&
                           p.Diffuse.Green == material.Diffuse.Green &&
                           p.Diffuse.Blue == material.Diffuse.Blue &&
                           p.Diffuse.Alpha == material.Diffuse.Alpha;
                });

            if (existsMaterial == null)
            {
                // Находим наибольшее значение Id в materials
                int maxId = materials.Count > 0 ? materials.Max(m => m.Id) + 1 : 1;
                material.Id = maxId;
                material.Name = material.Name + "_" + material.Id.ToString();

                materials.Add(material);

                return material.Id;
            }

            return existsMaterial.Id;
        }
    }
}
