namespace RenteVo.Generator.Models
{
    /// <summary>
    /// Perimeter line described by its start and end points in document coordinates (mm).
    /// </summary>
    public class PerimeterLineGeometry2D
    {
        /// <summary>
        /// Start point of the perimeter line in document coordinates (mm).
        /// </summary>
        public BaselinePoint2D Start { get; set; }

        /// <summary>
        /// End point of the perimeter line in document coordinates (mm).
        /// </summary>
        public BaselinePoint2D End { get; set; }
    }
}
