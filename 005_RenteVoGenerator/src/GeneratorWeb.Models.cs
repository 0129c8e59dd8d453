/*
 * Nested data holders for the GeneratorWeb form: transfer-selection tallies, grid-preview results
 * for the UI, the generator's parameter set, route-style and floor-navigation snapshots, and extra
 * grid lines. Geometry throughout is a list of (x, y) points, and a list of such lists is a set of
 * polygons.
 */
using Velveren.Common;
using Velveren.Geometry;
using RenteVo.Generator.Models;
using RenteVo.Generator.Services;
using Clipper2Lib;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using NLog.Targets;
using Renga;
using Formatting = Newtonsoft.Json.Formatting;

namespace RenteVo.Generator
{
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Callers set the five counters directly, while Parts and DonorParts are get-only and
        /// start empty, so they are filled in place rather than replaced.
        /// </summary>
        internal sealed class TransferSelection
        {
            public int Offered { get; set; }
            public int Unconnected { get; set; }
            public int Self { get; set; }
            public int WithLight { get; set; }
            public int Enclosing { get; set; }
            public List<List<(double x, double y)>> Parts { get; } = [];
            /// <summary>
            /// Maps an int key to that key's own polygon list, kept apart from the combined Parts.
            /// </summary>
            public Dictionary<int, List<List<(double x, double y)>>> DonorParts { get; } = [];
        }

        /// <summary>
        /// Every collection starts empty, so readers can iterate a result that found nothing
        /// without null checks. Only the last three properties start null and stay so unless set.
        /// </summary>
        private class PreviewCellsResult
        {
            public List<CellPreview> Cells { get; } = [];
            public List<List<(double x, double y)>> PreUnionCells { get; } = [];
            public List<List<(double x, double y)>> Columns { get; } = [];
            public List<List<(double x, double y)>> OriginalColumns { get; } = [];
            public List<ReflexCutLine> CutLines { get; } = [];
            public List<ReflexCutLine> LightCutLines { get; } = [];
            public SensorControlPreview SensorControls { get; set; } = null;
            public string SensorBasisPath { get; set; } = null;
            /// <summary>
            /// Typed as object so any debug shape can be attached.
            /// </summary>
            public object GeometryDebug { get; set; } = null;
        }

        /// <summary>
        /// Ячейка для отправки в UI (предпросмотр сетки).
        /// </summary>
        private class CellPreview
        {
            /// <summary>
            /// Init-only with no default, so Outline is null unless set in the object initializer,
            /// unlike Holes and SourceIds, which default to empty.
            /// </summary>
            public List<(double x, double y)> Outline { get; init; }
            /// <summary>
            /// Unlike the init-only geometry, Address can be assigned after the cell is built.
            /// </summary>
            public string Address { get; set; }
            public List<List<(double x, double y)>> Holes { get; init; } = [];
            public List<int> SourceIds { get; init; } = [];
        }

        /// <summary>
        /// Public fields with no defaults except navRoomContourTolerance, so an unset number is 0,
        /// an unset bool is false and an unset string or array is null.
        /// </summary>
        private class ParamsDto
        {
            public int rows;
            public int cols;
            public double wallGap;
            public double gap;
            public double alignTol;
            public double lightAlignTol;
            public double alignToContourTolerance;
            public double vOff;
            public double round;
            public double rot;
            public int materialId;
            public bool lightFlood;
            public bool maskHoles;
            public bool autoTransferAddressing;
            public string controlType;
            public double sensorRadius;
            public double snapToLightTolerance;
            public string surfacesType;
            public string navigationType;
            public string engineeringSubType;
            public double floorOffset;
            public double floorSmoothTolerance;
            /// <summary>
            /// Starts at 1.0 where every other numeric field starts at 0.
            /// </summary>
            public double navRoomContourTolerance = 1.0;
            public double floorAxisTolerance;
            public double floorNotchTolerance;
            public double floorGapTolerance;
            public double floorSegmentExtendTolerance;
            public double floorUseEndpointMaxTolerance;
            public string tessellationMode;
            public string internalOffsetMode;
            public string remnantMergeDirection;
            public double reflexWidthTolerance;
            public double reflexDepthTolerance;
            public double reflexAxisTolerance;
            public double reflexMergeTolerance;
            public string laSourceMode;
            public bool createLaByMs;
            /// <summary>
            /// Nullable, so an absent offset stays distinct from an explicit 0.
            /// </summary>
            public double? laVerticalOffsetMm;
            public int laTemplateMaterialId;
            public string laTemplateControlType;
            public bool equalizeCells;
            public ExtraGridLineDto[] extraGridLines;
            public bool geomDebug;
        }
        /// <summary>
        /// The style lists are untyped object lists.
        /// </summary>
        private sealed class RouteStyleSnapshot
        {
            public string Key;
            public System.Collections.Generic.List<object> LineStyles;
            public System.Collections.Generic.List<object> SpliceStyles;
            public System.Collections.Generic.List<object> SystemStyles;
            public int LineStyleId;
            public int SpliceStyleId;
            public bool SpliceStyleAutoMatched;
            public int SystemCategory;
        }

        private sealed class FloorNavigationTarget
        {
            public string Source { get; set; }
            public int? LevelId { get; set; }
            public string LevelName { get; set; } = "";
            public List<int> WallIds { get; set; } = [];
            /// <summary>
            /// True only when WallIds is non-null and has at least one id. For example, null or an
            /// empty list gives false regardless of HasExplicitSelection.
            /// </summary>
            public bool UsesSelectedWalls => WallIds != null && WallIds.Count > 0;
            public bool HasExplicitSelection { get; set; }
        }

        /// <summary>
        /// One extra grid line: an axis name and its coordinate.
        /// </summary>
        private class ExtraGridLineDto
        {
            public string axis;
            public double coord;
        }
    }
}
