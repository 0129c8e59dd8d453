/*
 * Holds a camera point or direction as three mutable double coordinates in world space, set
 * together through the constructor.
 */
namespace Velveren.Interface
{
    /// <summary>
    /// Вектор/точка камеры в мировых координатах
    /// </summary>
    public class CameraVector3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public CameraVector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
