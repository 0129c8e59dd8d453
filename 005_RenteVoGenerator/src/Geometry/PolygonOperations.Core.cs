namespace RenteVo.Generator.Geometry;

/// <summary>
/// Core part of PolygonOperations: the result types of RecoverSharpContour and the basic polygon
/// operations the other parts and the services call (mm, polygons as (X, Y) lists).
/// </summary>
public static partial class PolygonOperations
{
    public enum SharpCornerKind { Sharp, ChamferCorner, RadiusCorner, KeptArc }

    /// <summary>Result of RecoverSharpContour; Polygon is set (closed) only on success.</summary>
    public class SharpContourResult
    {
        public List<(double X, double Y)> Polygon { get; set; }
        public string FailureReason { get; set; }
        public bool UsedSegmentKinds { get; set; }
        public bool Success => Polygon != null && FailureReason == null;
        public List<SharpCornerInfo> Corners { get; } = new();
        public List<((double X, double Y) From, (double X, double Y) To)> Sides { get; } = new();
        public List<(int From, int To)> SideVertexRanges { get; } = new();
    }

    public class SharpCornerInfo
    {
        public int Index { get; set; }
        public SharpCornerKind Kind { get; set; }
        public (double X, double Y) Point { get; set; }
        public double TurnDeg { get; set; }
        public double RadiusMm { get; set; }
        public List<(double X, double Y)> Transition { get; set; }
        public string KeepReason { get; set; }
    }

    /// <summary>A side's guide line: a point on it and its unit direction.</summary>
    public readonly struct CollinearSide
    {
        public CollinearSide((double X, double Y) point, (double X, double Y) direction)
        {
            Point = point;
            Direction = direction;
        }

        public (double X, double Y) Point { get; }
        public (double X, double Y) Direction { get; }
    }
}
