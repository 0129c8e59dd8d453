using System.Collections.Generic;

namespace RenteVo.Generator.Models
{
    /// <summary>Room outline: the exterior curve and the inner contours (columns, holes), in mm.</summary>
    public class RoomPerimeterData
    {
        public int ObjectId { get; set; }
        public int LevelId { get; set; }
        public string ObjectName { get; set; }
        public PerimeterCurveData PerimeterCurve { get; set; }
        public List<PerimeterCurveData> InnerContourCurves { get; set; } = new List<PerimeterCurveData>();
    }

    /// <summary>A closed or open chain of perimeter segments.</summary>
    public class PerimeterCurveData
    {
        public string CurveType { get; set; }
        public bool IsPolycurve { get; set; }
        public bool IsClosed { get; set; }
        public double Length { get; set; }
        public List<PerimeterSegmentData> Segments { get; set; } = new List<PerimeterSegmentData>();
    }

    /// <summary>One perimeter segment: "line" or "arc" (then Center, Radius, angle and direction).</summary>
    public class PerimeterSegmentData
    {
        public int Index { get; set; }
        public string Type { get; set; }
        public double Length { get; set; }
        public PerimeterLineGeometry2D Geometry { get; set; }
        public BaselinePoint2D Center { get; set; }
        public double Radius { get; set; }
        public double ArcAngleRadians { get; set; }
        public string Direction { get; set; }
        public int? SourceObjectId { get; set; }
        /// <summary>Points along a curved segment (chords), when sampled</summary>
        public List<(double X, double Y)> SampledPoints { get; set; }
    }

    /// <summary>Line geometry of a BaselineSegment (Type "line").</summary>
    public class LineSegment
    {
        public string Type { get; set; } = "line";
        public BaselinePoint2D Start { get; set; }
        public BaselinePoint2D End { get; set; }
        public double Length { get; set; }
    }

    /// <summary>Arc geometry of a BaselineSegment (Type "arc").</summary>
    public class ArcSegment
    {
        public string Type { get; set; } = "arc";
        public BaselinePoint2D Center { get; set; }
        public BaselinePoint2D Start { get; set; }
        public BaselinePoint2D End { get; set; }
        public double Radius { get; set; }
        public double ArcAngleRadians { get; set; }
        /// <summary>"clockwise" or "counterclockwise"</summary>
        public string Direction { get; set; }
    }

    /// <summary>A baseline curve as a list of typed segments (see BaselineSegment).</summary>
    public class BaselineCurve
    {
        public string CurveType { get; set; }
        public bool IsPolycurve { get; set; }
        public bool IsClosed { get; set; }
        public int SegmentCount { get; set; }
        public double Length { get; set; }
        public string ReconstructionNotes { get; set; }
        public List<BaselineSegment> Segments { get; set; } = new List<BaselineSegment>();
    }

    /// <summary>An object's box in plan, for the spatial index (mm).</summary>
    public class SpatialIndexEntry
    {
        public int ObjectId { get; set; }
        public int LevelId { get; set; }
        public Guid ObjectType { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    /// <summary>A cut line of the reflex / grid tessellation, for the preview.</summary>
    public class ReflexCutLine
    {
        public string Type { get; set; }
        public double StartX { get; set; }
        public double StartY { get; set; }
        public double EndX { get; set; }
        public double EndY { get; set; }

        /// <summary>Where the cut starts (the reflex corner or light it comes from).</summary>
        public (double X, double Y) SourcePoint => (StartX, StartY);

        public double Length => System.Math.Sqrt((EndX - StartX) * (EndX - StartX) + (EndY - StartY) * (EndY - StartY));

        /// <summary>A cut that runs along a wall, not through the room.</summary>
        public bool IsWall => string.Equals(Type, "wall", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>The outward direction of a wall cut (set by the tessellation where it knows it).</summary>
        public (double OutX, double OutY)? ExteriorDirection { get; set; }

        /// <summary>The cut as a projection from its source along its direction to its far end.</summary>
        public ReflexCutProjection Projection
        {
            get
            {
                double len = Length;
                var normal = len > 1e-9 ? ((EndX - StartX) / len, (EndY - StartY) / len) : (0d, 0d);
                return new ReflexCutProjection { Normal = normal, SourcePoint = SourcePoint, Foot = (EndX, EndY) };
            }
        }
    }

    public class ReflexCutProjection
    {
        public (double X, double Y) Normal { get; set; }
        public (double X, double Y) SourcePoint { get; set; }
        public (double X, double Y) Foot { get; set; }
    }

    /// <summary>Floor slab settings (mm; MaterialId 0 = style default).</summary>
    public class FloorParameters
    {
        public double Thickness { get; set; }
        public double VerticalOffset { get; set; }
        public double RoundingRadius { get; set; }
        public int MaterialId { get; set; }
    }

    /// <summary>A sensor circle of the preview.</summary>
    public class SensorCirclePreview
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Radius { get; set; }
        public string ZoneId { get; set; }
        public string Address { get; set; }
        public (double X, double Y) Center => (CenterX, CenterY);
        /// <summary>The circle's overlaps with the tiles, and its outline rings.</summary>
        public List<List<(double X, double Y)>> Intersections { get; set; }
        public List<List<(double X, double Y)>> Rings { get; set; }
    }
}

namespace RenteVo.Generator.Models
{
    /// <summary>Bounds of a room outline in plan (mm).</summary>
    public class PerimeterBounds
    {
        public double MinX { get; set; }
        public double MaxX { get; set; }
        public double MinY { get; set; }
        public double MaxY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
