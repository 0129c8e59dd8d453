using NLog;
using System;

namespace Velveren.Geometry
{
    /// <summary>
    /// Коллекция системы трубопроводов
    /// </summary>
    public class MeshCollection
    {
        private List<Mesh> _meshes = new List<Mesh>();

        /// <summary>
        /// Список меш
        /// </summary>
        public List<Mesh> Meshes
        {
            // Returns a copy of the list, so changes to it do not reach the collection.
            get { return new List<Mesh>(_meshes); }
        }

        /// <summary>
        /// Добавить меш
        /// </summary>
        /// <param name="mesh">Меш</param>
        public void Add(Mesh mesh)
        {
            _meshes.Add(mesh);
        }

        /// <summary>
        /// Добавить меши
        /// </summary>
        /// <param name="meshes">Набор мешей</param>
        public void Add(List<Mesh> meshes)
        {
            _meshes.AddRange(meshes);
        }

        /// <summary>
        /// Удаляет меши по id
        /// </summary>
        /// <param name="meshIds">id</param>
        public void RemoveByIds(List<int> meshIds)
        {
            if (meshIds != null && meshIds.Count > 0)
            {
                _meshes.RemoveAll(a => meshIds.Contains(a.id));
            }
        }

        /// <summary>
        /// A null or empty list removes nothing.
        /// </summary>
        public void RemoveByUIds(List<Guid> meshUIds)
        {
            if (meshUIds != null && meshUIds.Count > 0)
            {
                _meshes.RemoveAll(a => meshUIds.Contains(a.uid));
            }
        }
    }
}
