using Velveren.Interface;

namespace Velveren.Common
{
    /// <summary>
    /// Векторная математика ориентации камеры
    /// </summary>
    public static class CameraOrientationMath
    {
        /// <summary>
        /// Единичный вектор того же направления; false для нулевого или нечислового вектора
        /// </summary>
        public static bool TryNormalize(CameraVector3 v, out CameraVector3 normalized)
        {
            normalized = null;
            if (v == null) return false;
            var length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
            if (double.IsNaN(length) || double.IsInfinity(length) || length < 1e-9) return false;
            normalized = new CameraVector3(v.X / length, v.Y / length, v.Z / length);
            return true;
        }
    }
}
