namespace Velveren.Geometry
{
    /// <summary>
    /// Данный примитов определяет линию в графе
    /// </summary>
    [Serializable]
    public struct Route
    {
        /// <summary>
        /// Id объекта
        /// </summary>
        public int MeshId { get; set; }

        /// <summary>
        /// UId объекта
        /// </summary>
        public Guid UId { get; set; }

        /// <summary>
        /// Id датчика из которого идет линия
        /// </summary>
        public int SourceId { get; set; }

        /// <summary>
        /// Id датчика в кот. идет линия
        /// </summary>
        public int TargetId { get; set; }

        /// <summary>
        /// Порт из которого идет линия. 0 - порт по-умолчанию
        /// </summary>
        public int SourcePortIndex { get; set; }

        /// <summary>
        /// Порт в который идет линия. 0 - порт по-умолчанию
        /// </summary>
        public int TargetPortIndex { get; set; }

        /// <summary>
        /// Стиль линии
        /// </summary>
        public int Style { get; set; }

        /// <summary>
        /// Правильное имя линии
        /// </summary>
        public string Name { get; set; }
        
        // Координаты начала
        public Point3D Source3D { get; set; }

        // Координаты конца
        public Point3D Target3D { get; set; }
    }
}
