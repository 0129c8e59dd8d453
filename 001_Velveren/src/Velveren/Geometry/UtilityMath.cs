using System.Numerics;

namespace Velveren.Geometry
{
    /// <summary>
    /// Вращение точки
    /// </summary>
    public struct Rotate
    {
        public Point3D Rad { get; set; }
        public Point3D Angle { get; set; }
    }

    /// <summary>
    /// X,Y,Z 3-х мерной точки
    /// </summary>
    [Serializable]
    [Newtonsoft.Json.JsonObject]
    public partial struct Point3D : IEnumerable<float>
    {
        [Newtonsoft.Json.JsonProperty]
        public float X { readonly get; set; }

        [Newtonsoft.Json.JsonProperty]
        public float Y { readonly get; set; }

        [Newtonsoft.Json.JsonProperty]
        public float Z { readonly get; set; }

        /// <summary>
        /// Инициализирует новый экземпляр структуры <see cref="Point3D"/>.
        /// </summary>
        public Point3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }


        /// <summary>
        /// Инициализирует новый экземпляр структуры <see cref="Point3D"/>.
        /// </summary>
        public Point3D()
        {
            X = 0;
            Y = 0;
            Z = 0;
        }

        /// <summary>
        /// Получает интератор координат XYZ
        /// </summary>
        /// <returns></returns>
        public IEnumerator<float> GetEnumerator()
        {
            yield return X;
            yield return Y;
            yield return Z;
        }

        /// <summary>
        /// Возвращает интератор координат XYZ
        /// </summary>
        /// <returns></returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Возвращает строку, вида: x = {0} y = {1} z = {2}
        /// </summary>
        /// <returns>Строка</returns>
        public override readonly string ToString() => $"x={X} y={Y} z={Z}";
        

        // Оператор унарного отрицания
        public static Point3D operator -(Point3D a) => new Point3D { X = -a.X, Y = -a.Y, Z = -a.Z };
        /// <summary>
        /// Component-wise difference, used as the vector from point2 to point1.
        /// </summary>
        public static Point3D operator -(Point3D point1, Point3D point2)
        {
            return new Point3D(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);
        }
        public static Point3D operator +(Point3D point1, Point3D point2)
        {
            return new Point3D(point1.X + point2.X, point1.Y + point2.Y, point1.Z + point2.Z);
        }
        // Длина вектора
        public float Magnitude()
        {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }
        public Point3D Normalize()
        {
            var _mag = Magnitude();
            // A zero vector is returned as zero, which avoids NaN from dividing by zero.
            if (Math.Abs(_mag) < double.Epsilon)
            {
                return new Point3D(0, 0, 0); // Возвращаем нулевой вектор, если длина вектора равна нулю
            }
            return new Point3D(X / _mag, Y / _mag, Z / _mag);
        }
        /// <summary>
        /// Calculate point hash
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()=> (int)(X * 3 + Y*131 + Z*1471);

    }

    /// <summary>
    /// Вектор, с конусом обзора камеры
    /// </summary>
    public struct Vector
    {
        public Point3D Cam { get; set; }
        public Point3D Target { get; set; }
    }

    /// <summary>
    /// Линия
    /// </summary>
    public struct Line
    {
        public Point3D Start { get; set; }
        public Point3D End { get; set; }

        public Line(Point3D start, Point3D end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Segment test in the XY plane only, ignoring Z. Collinear overlapping segments count as
        /// not intersecting.
        /// </summary>
        public bool Intersects(Line other)
        {
            var x1 = Start.X;
            var y1 = Start.Y;
            var x2 = End.X;
            var y2 = End.Y;
            var x3 = other.Start.X;
            var y3 = other.Start.Y;
            var x4 = other.End.X;
            var y4 = other.End.Y;

            var denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);

            // An exact float comparison, so nearly parallel lines still divide by a tiny
            // denominator.
            if (denominator == 0)
            {
                return false; // Линии параллельны
            }

            var intersectX = ((x3 - x4) * (x1 * y2 - y1 * x2) - (x1 - x2) * (x3 * y4 - y3 * x4)) / denominator;
            var intersectY = ((y3 - y4) * (x1 * y2 - y1 * x2) - (y1 - y2) * (x3 * y4 - y3 * x4)) / denominator;

            // The intersection point must lie inside the bounding box of both segments. Endpoints
            // count as inside.
            if (intersectX < Math.Min(x1, x2) || intersectX > Math.Max(x1, x2) ||
                intersectX < Math.Min(x3, x4) || intersectX > Math.Max(x3, x4))
            {
                return false; // Точка пересечения не на отрезке первой линии
            }

            if (intersectY < Math.Min(y1, y2) || intersectY > Math.Max(y1, y2) ||
                intersectY < Math.Min(y3, y4) || intersectY > Math.Max(y3, y4))
            {
                return false; // Точка пересечения не на отрезке второй линии
            }

            return true; // Линии пересекаются
        }
    }

    /// <summary>
    /// Треугольник
    /// </summary>
    [Serializable]
    [Newtonsoft.Json.JsonObject]
    public partial struct Triangle : IEnumerable<Point3D>
    {
        [Newtonsoft.Json.JsonProperty]
        public Point3D P1 { readonly get; set; }

        [Newtonsoft.Json.JsonProperty]
        public Point3D P2 { readonly get; set; }

        [Newtonsoft.Json.JsonProperty]
        public Point3D P3 { readonly get; set; }

        public Triangle(Point3D p1, Point3D p2, Point3D p3)
        {
            P1 = p1;
            P2 = p2;
            P3 = p3;
        }

        public Triangle()
        {
            P1 = new Point3D();
            P2 = new Point3D();
            P3 = new Point3D();
        }

        public IEnumerator<Point3D> GetEnumerator()
        {
            yield return P1;
            yield return P2;
            yield return P3;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Возвращает строку, вида: p1={0}; p2={1}; p3={2};
        /// </summary>
        /// <returns>Строка</returns>
        public override readonly string ToString() => $"p1={P1}; p2={P2}; p3={P3}";


        /// <summary>
        /// Возвращает нормаль к плоскости заданной этими точками
        /// </summary>
        public Point3D Normal(bool normalize = true)
        {
            Point3D edge1 = new Point3D(P2.X - P1.X, P2.Y - P1.Y, P2.Z - P1.Z);
            Point3D edge2 = new Point3D(P3.X - P1.X, P3.Y - P1.Y, P3.Z - P1.Z);

            // Вычисление нормали через векторное произведение
            Point3D normal = new Point3D(
                edge1.Y * edge2.Z - edge1.Z * edge2.Y,
                edge1.Z * edge2.X - edge1.X * edge2.Z,
                edge1.X * edge2.Y - edge1.Y * edge2.X
            );

            // Нормализация нормали (приведение к единичной длине)
            float length = (float)Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
            if (length != 0 && normalize)
            {
                normal.X /= length;
                normal.Y /= length;
                normal.Z /= length;
            }

            return normal;
        }

        /// <summary>
        /// Расчет площади треугольника, заданного координатами трех вершин.
        /// </summary>
        /// <returns></returns>
        public float Square()
        {
            float _distance(Point3D p1, Point3D p2)
            {
                return (float)(Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2) + Math.Pow(p2.Z - p1.Z, 2)));
            }

            // Расстояние между вершинами
            float a = _distance(P1, P2);
            float b = _distance(P2, P3);
            float c = _distance(P3, P1);

            // Полупериметр
            float s = (a + b + c) / 2;

            // Площадь треугольника с использованием формулы Герона
            return (float)(Math.Sqrt(Math.Max(0f, s * (s - a) * (s - b) * (s - c))));
        }

        /// <summary>
        /// Расчет хэша треугольника
        /// </summary>
        /// <returns></returns>
        public string CalculateHash()
        {
            // Concatenates the three vertex hashes in order, so the same triangle with its
            // vertices rotated gets a different hash.
            return "7A" + P1.GetHashCode() +
                "B"     + P2.GetHashCode() +
                "C"     + P3.GetHashCode();
        }
    }
}
