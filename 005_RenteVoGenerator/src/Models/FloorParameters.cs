using System.Collections.Generic;
using System.Text.Json;

namespace RenteVo.Generator.Models
{
    /// <summary>
    /// Floor grid generation parameters
    /// </summary>
    public class FloorGridParameters
    {
        /// <summary>
        /// Number of rows in the floor grid
        /// </summary>
        public int Rows { get; set; }

        /// <summary>
        /// Number of columns in the floor grid
        /// </summary>
        public int Columns { get; set; }

        /// <summary>
        /// Gap between floor cells (mm)
        /// </summary>
        public double Gap { get; set; }

        /// <summary>
        /// Wall gap from contour boundary (mm).
        /// Distance between wall axis (document coordinates) and internal floor boundary.
        /// </summary>
        public double WallGap { get; set; }

        /// <summary>
        /// Gap between floor cells for non-perimeter divisions (mm). Optional.
        /// </summary>
        public double? InternalGap { get; set; }

        public double VerticalOffset { get; set; }

        public int MaterialId { get; set; }

        public double Thickness { get; set; }

        /// <summary>
        /// Rounding radius for cell corners (mm)
        /// </summary>
        public double RoundingRadius { get; set; }

        /// <summary>
        /// Rotation angle in DEGREES (not radians) for grid orientation
        /// </summary>
        public double RotationDegrees { get; set; }

        /// <summary>
        /// Use light flood fill mode
        /// </summary>
        public bool LightFloodMode { get; set; }

        /// <summary>
        /// Mask empty cells
        /// </summary>
        public bool MaskEmptyCells { get; set; }

        /// <summary>
        /// Alignment tolerance for cell alignment (mm)
        /// </summary>
        public double AlignTolerance { get; set; }

        /// <summary>
        /// Scale all cells to same size (uniform grid)
        /// </summary>
        public bool EqualizeCells { get; set; }

        /// <summary>
        /// Only these point lists carry holes through System.Text.Json. HolesCurves is marked
        /// JsonIgnore, so a serialized copy loses the line and arc hole shapes.
        /// </summary>
        public List<List<(double X, double Y)>> Holes { get; set; }

        public List<(double X, double Y)> HoleCentroids { get; set; }

        /// <summary>
        /// Holes stored as curve data (lines/arcs), preserving circular and oval shapes.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Collections.Generic.List<PerimeterCurveData> HolesCurves { get; set; }

        /// <summary>
        /// Tolerance for protrusion/step removal (mm)
        /// </summary>
        public double ReflexWidthTolerance { get; set; }

        /// <summary>
        /// Tolerance for indent removal (mm)
        /// </summary>
        public double ReflexDepthTolerance { get; set; }

        /// <summary>
        /// Snap threshold for axis alignment
        /// </summary>
        public double ReflexAxisTolerance { get; set; }

        /// <summary>
        /// Merge threshold for edges (mm)
        /// </summary>
        public double ReflexMergeTolerance { get; set; }
        /// <summary>
        /// These have no initializers, so they are false and null when not set. On the nullable
        /// ones, null means no explicit value, which is distinct from 0.
        /// </summary>
        public bool CreateLaByMs { get; set; }
        public int? LaExplicitMaterialId { get; set; }
        public double? LaVerticalOffsetMm { get; set; }

        /// <summary>Automatic transfer of addressing. Default: true.</summary>
        public bool AutoTransferAddressing { get; set; } = true;

        /// <summary>
        /// Alignment tolerance for lights (mm). Default: 10mm.
        /// </summary>
        public double LightAlignTolerance { get; set; } = 10;

        /// <summary>
        /// Control element type for tessellation ("lights" or "sensors").
        /// Default: "lights"
        /// </summary>
        public string ControlType { get; set; } = "lights";

        /// <summary>
        /// Simplification tolerance of the main contour polygon (mm). Default: 1 mm.
        /// </summary>
        public double ContourSimplifyTolerance { get; set; } = 1.0;

        /// <summary>
        /// Sensor circle radius (mm). Default 1200 mm.
        /// </summary>
        public double SensorCircleRadius { get; set; } = 1200.0;

        /// <summary>Light snap: max distance to nearest light (mm).</summary>
        public double SnapToLightTolerance { get; set; } = 200.0;

        /// <summary>Main contour vertex align max distance (mm).</summary>
        public double AlignToContourTolerance { get; set; } = 200.0;

        /// <summary>Tessellation mode.</summary>
        public TessellationMode TessellationMode { get; set; } = TessellationMode.ReflexProjection;

        /// <summary>
        /// Remnant merge direction for tessellation.
        /// Default: HorizontalLeft.
        /// </summary>
        public string RemnantMergeDirection { get; set; } = "HorizontalLeft";

        /// <summary>
        /// There is no initializer, so this stays null unless set, unlike the get-only lists in the
        /// tile and sensor classes below.
        /// </summary>
        public List<ExtraGridLine> ExtraGridLines { get; set; }

        /// <summary>Lighting-area template control type.</summary>
        public string LaTemplateControlType { get; set; } = "lights";
    }

    /// <summary>
    /// Axis is a free-form string; nothing here restricts its value.
    /// </summary>
    public class ExtraGridLine
    {
        public string Axis { get; set; }
        public double Coord { get; set; }
    }


    /// <summary>Floor data from JSON import with explicit BaselineCurve</summary>
    public class FloorImportData
    {
        public BaselineCurve BaselineCurve { get; set; }
        /// <summary>
        /// FloorParameters is a different type from FloorGridParameters above; the two are not
        /// interchangeable.
        /// </summary>
        public FloorParameters FloorParameters { get; set; }
    }

    /// <summary>
    /// A single 2D point in millimetres.
    /// </summary>
    public struct BaselinePoint2D
    {
        /// <summary>
        /// BaselinePoint2D is a struct, so every assignment or property read copies it. To change a
        /// point held in a property, assign a whole new value; setting X through the property does
        /// not compile.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// One directed segment of a baseline curve.
    /// </summary>
    public class BaselineSegment
    {
        /// <summary>
        /// Segment type name.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Segment-specific geometry, whose JSON shape depends on Type.
        /// </summary>
        public JsonElement Geometry { get; set; }

        /// <summary>
        /// Segment length in mm.
        /// </summary>
        public double Length { get; set; }

        /// <summary>
        /// Segment order inside the parent curve.
        /// </summary>
        public int Index { get; set; }
    }

    /// <summary>
    /// Primitive 2D circle. Same numeric style as BaselinePoint2D.
    /// </summary>
    public class Circle2D
    {
        /// <summary>
        /// Circle2D is a class, unlike BaselinePoint2D, so its instances are shared by reference.
        /// </summary>
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Radius { get; set; }
    }

    public class ColumnFootprint
    {
        // Polygon used for floor-tile clipping.
        public List<(double x, double y)> Polygon { get; init; }

        // Source geometry of the column.
        public List<(double x, double y)> OriginalPolygon { get; init; }

        /// <summary>
        /// Bounds and Centroid are stored, not computed from Polygon. Init-only stops the lists
        /// from being reassigned but not from being edited, and these values would not follow such
        /// edits.
        /// </summary>
        public (double minX, double minY, double maxX, double maxY) Bounds { get; init; }
        public (double x, double y) Centroid { get; init; }

        // Original circle data, if any.
        public (double x, double y)? CircleCenter { get; init; }
        public double? CircleRadius { get; init; }

        public int Id { get; init; }
    }

    public class TilePolygon
    {
        /// <summary>
        /// Outline has no initializer and is null until set. Holes and OpeningSpecs are created
        /// with the object and can only be added to, never replaced.
        /// </summary>
        public List<(double x, double y)> Outline { get; set; }

        // Light-circle cutout.
        public (double x, double y)? CircleCutoutCenter { get; set; }
        public double? CircleCutoutRadius { get; set; }
        public List<(double x, double y)> OutlineBeforeCircleCutout { get; set; }

        // Generic clipping outputs.
        public List<List<(double x, double y)>> Holes { get; } = new();
        public List<OpeningSpec> OpeningSpecs { get; } = new();
    }

    public class OpeningSpec
    {
        // Cut polygon.
        public List<(double x, double y)> Outline { get; init; }

        // Preview polygon, may be null.
        public List<(double x, double y)> PreviewOutline { get; init; }

        // Original source polygon.
        public List<(double x, double y)> ClipPolygon { get; init; }

        // Direct plate parameters.
        public double VerticalOffset { get; init; }
        public double Thickness { get; init; }
        public double RoundingRadius { get; init; }

        public List<BaselineSegment> Segments { get; init; }

        // Optional circular source geometry.
        public (double x, double y)? CircleCenter { get; init; }
        public double? CircleRadius { get; init; }
    }

    public class DetectedControlPoint
    {
        public double X { get; init; }
        public double Y { get; init; }
        public string? Label { get; init; }
        public string? Designation { get; init; }
        public int Id { get; init; }
        public string? SourceType { get; init; }
        public string? ClassSubject { get; init; }
        public string? ClassSubjectRaw { get; init; }
        public string? TypeName { get; init; }
        public string? NormalizedAddressLabel { get; init; }
    }

    public class SensorTileControl
    {
        /// <summary>
        /// Identity fields are init-only while the cutout fields are settable, so the cutout can be
        /// filled in after the tile exists.
        /// </summary>
        public string SensorType { get; init; }
        public DetectedControlPoint Sensor { get; init; }

        // Clipped sensor-shaped tile.
        public List<(double x, double y)> Outline { get; init; }

        // Light-circle cutout on the sensor tile.
        public (double x, double y)? CircleCutoutCenter { get; set; }
        public double? CircleCutoutRadius { get; set; }
        public List<(double x, double y)> OutlineBeforeCircleCutout { get; set; }

        // Generic clipping outputs.
        public List<List<(double x, double y)>> Openings { get; } = new();
        public List<OpeningSpec> OpeningSpecs { get; } = new();
    }

    public class SensorCircleControl
    {
        public string SensorType { get; init; }
        public DetectedControlPoint Sensor { get; init; }
        public double Radius { get; set; }
        public List<(double x, double y)> Outline { get; set; }
        public bool UseTrueCircle { get; set; }
        public List<(double x, double y)> ClipPolygon { get; set; }
        public BaselineCurve PlateCurve { get; set; }
    }

    public class SensorControlGeometry
    {
        public List<SensorTileControl> Tiles { get; } = new();
        public List<SensorCircleControl> Circles { get; } = new();
    }

    public class AutoMaterialContext
    {
        public bool Enabled { get; set; }
        public int LightMaterialId { get; set; }
        public int SensorLsMaterialId { get; set; }
        public int SensorMsMaterialId { get; set; }
        public int LightingAreaMaterialId { get; set; }
        public int InterierMaterialId { get; set; }
        public int FloorNavigationMaterialId { get; set; }
        public double LightThickness { get; set; }
        public double SensorLsThickness { get; set; }
        public double SensorMsThickness { get; set; }
        public double LightingAreaThickness { get; set; }
        public double InterierThickness { get; set; }
        public double FloorNavigationThickness { get; set; }
        public double LightVerticalOffset { get; set; }
        public double SensorVerticalOffset { get; set; }

        /// <summary>
        /// Returns every property to its type default, the same state as a new instance, which also
        /// disables the context. A property added to this class must also be cleared here, or it
        /// survives a Reset.
        /// </summary>
        public void Reset()
        {
            Enabled = false;
            LightMaterialId = 0;
            SensorLsMaterialId = 0;
            SensorMsMaterialId = 0;
            LightingAreaMaterialId = 0;
            InterierMaterialId = 0;
            FloorNavigationMaterialId = 0;
            LightThickness = 0;
            SensorLsThickness = 0;
            SensorMsThickness = 0;
            LightingAreaThickness = 0;
            InterierThickness = 0;
            FloorNavigationThickness = 0;
            LightVerticalOffset = 0;
            SensorVerticalOffset = 0;
        }
    }

    public class SensorControlPreview
    {
        /// <summary>
        /// Both lists are created with the object and cannot be replaced; callers add to them.
        /// </summary>
        public List<SensorTilePreview> Tiles { get; } = new();
        public List<SensorCirclePreview> Circles { get; } = new();
    }

    public class SensorTilePreview
    {
        public string Type { get; init; }

        // Rendered label.
        public string DisplayLabel { get; init; }

        public List<(double x, double y)> Outline { get; init; }

        public double CenterX { get; init; }
        public double CenterY { get; init; }

        /// <summary>
        /// Starts as an empty list, but because it is init-able, an object initializer can replace
        /// it, including with null.
        /// </summary>
        public List<List<(double x, double y)>> Openings { get; init; } = new();

        public string ZoneId { get; init; }
        public string Address { get; init; }
        public List<(double X, double Y)> Bbox { get; init; }
        public double X => CenterX;
        public double Y => CenterY;
    }
}
