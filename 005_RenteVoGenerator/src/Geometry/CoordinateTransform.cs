namespace RenteVo.Generator.Geometry
{
    /// <summary>
    /// Rotate 2D coordinates (xy plane). Angle in radians.
    /// </summary>
    public static class CoordinateTransform
    {
        /// <summary>
        /// Transform point from global XZ to local uv using rotation by angle (rad).
        /// u = x*cos(α) + z*sin(α) (longitudinal), v = -x*sin(α) + z*cos(α) (across).
        /// </summary>
        public static (double X, double Y) RotatePoint(
            (double X, double Y) p,
            double angleRad)
        {
            // Angles under 1e-6 rad return the point unchanged, to avoid rotation round-off on
            // aligned data.
            if (Math.Abs(angleRad) < 1e-6) return p;
            double c = Math.Cos(angleRad), s = Math.Sin(angleRad);
            // Example: at α = π/2, (1,0) maps to (0,-1).
            return (p.X * c + p.Y * s, -p.X * s + p.Y * c);
        }

        /// <summary>
        /// Inverse: local uv to global XZ (rotate by -angle).
        /// </summary>
        public static (double X, double Y) RotatePointBack(
            (double U, double V) p,
            double angleRad)
        {
            if (Math.Abs(angleRad) < 1e-6) return p;
            double c = Math.Cos(angleRad), s = Math.Sin(angleRad);
            // Transpose of the forward rotation, so RotatePointBack(RotatePoint(p, a), a) returns
            // p up to rounding.
            return (p.U * c - p.V * s, p.U * s + p.V * c);
        }

        /// <summary>
        /// Apply rotation to (x,z). toLocal: global xz -> local uv.
        /// </summary>
        public static List<(double U, double V)> ApplyRotation(
            IEnumerable<(double X, double Y)> points,
            double angleRad,
            bool toLocal)
        {
            // A null input returns null despite the non-nullable return type.
            if (points == null) return null!;
            if (!toLocal)
                return points.Select(p => RotatePointBack(p, angleRad)).ToList();
            return points.Select(p => RotatePoint(p, angleRad)).ToList();
        }
    }
}
