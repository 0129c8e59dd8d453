/*
 * Builds sensor-control floor slabs for a room: the room outline, inset by the wall gap, is split
 * by the tessellation engine around the positions of the wiring accessories found inside it, and
 * each cell, after column avoidance, becomes floor import data and a floor in the model. Accessory
 * detection can be cached per room between BeginPreviewScope and EndPreviewScope; outside a scope
 * each call queries the spatial index again. All floors of one call are created inside a single
 * undoable operation that is applied only when at least one floor was made.
 */
using NLog;
using Renga;
using RenteVo.Generator.BIM;
using RenteVo.Generator.Extraction;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Infrastructure;
using RenteVo.Generator.Materials;
using RenteVo.Generator.Models;
using RenteVo.Generator.Services;
using RenteVo.Generator.Tessellation;

namespace RenteVo.Generator.Features
{
    /// <summary>
    /// Sensor control floors: the room is cut into cells around its wiring accessories (the
    /// tessellation engine), each cell avoids the columns and becomes a floor slab.
    /// </summary>
    public class SensorControlBuilder
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IApplication _app;
        private readonly RoomGeometryExtractor _geometry;
        private readonly FloorObjectFactory _floors;
        private readonly ColumnAvoidanceEngine _columns;
        private readonly SpatialIndexService _index;
        private readonly PolygonContourProcessor _contours;
        private readonly TessellationEngine _tessellator;
        private readonly string[] _labelSynonyms;

        public SensorControlBuilder(IApplication app, RoomGeometryExtractor geometry, MaterialResolver materials, FloorObjectFactory floors,
            ColumnAvoidanceEngine columns, SpatialIndexService index, PolygonContourProcessor contours, TessellationEngine tessellator,
            LightingAreaService lightingAreas, string[] contypeSynonyms, string[] labelSynonyms, string[] groupSynonyms, string[] addrSynonyms,
            string[] cabSynonyms, string[] linSynonyms, string[] devSynonyms)
        {
            _app = app;
            _geometry = geometry;
            _floors = floors;
            _columns = columns;
            _index = index;
            _contours = contours;
            _tessellator = tessellator;
            // A null synonym list becomes empty, so label lookup then has no names to try.
            _labelSynonyms = labelSynonyms ?? new string[0];
        }

        // Within a preview scope each room's accessories are read from the model once.
        private Dictionary<int, List<DetectedControlPoint>> _previewDetections;

        /// <summary>
        /// Starting a scope drops any detections cached by an earlier scope.
        /// </summary>
        public void BeginPreviewScope() => _previewDetections = new Dictionary<int, List<DetectedControlPoint>>();

        public void EndPreviewScope() => _previewDetections = null;

        /// <summary>Wiring accessories inside the room with their label property (synonym names).</summary>
        public List<DetectedControlPoint> DetectWiringAccessoriesWithMetadata(RoomPerimeterData room)
        {
            // The cached list is returned as is, so callers share it for the rest of the scope.
            if (_previewDetections != null && room != null && _previewDetections.TryGetValue(room.ObjectId, out var cached))
                return cached;
            var detected = _index.CollectModelObjectsInsideRoom(room, EntityTypes.WiringAccessory)
                .Select(d =>
                {
                    var label = RengaPropertyHelper.TryGetPropertyValueBySynonymNames(d.obj.GetProperties(), _labelSynonyms);
                    // The normalised label is trimmed and upper-cased, so " a1 " and "A1" compare
                    // equal; a missing label stays null.
                    return new DetectedControlPoint
                    {
                        X = d.x,
                        Y = d.y,
                        Label = label,
                        Id = d.obj.Id,
                        SourceType = "WiringAccessory",
                        TypeName = d.obj.Name,
                        NormalizedAddressLabel = label?.Trim().ToUpperInvariant(),
                    };
                })
                .ToList();
            // Detections for a null room are never cached.
            if (_previewDetections != null && room != null) _previewDetections[room.ObjectId] = detected;
            return detected;
        }

        /// <summary>Cells around the room's accessories, as floors; returns how many were made.</summary>
        public int CreateSensorControls(RoomPerimeterData room, FloorGridParameters grid)
        {
            // A missing or negative WallGap gives no inset. A null grid still reaches this call
            // with gap 0 and is rejected only on the next line.
            var polygon = _geometry.GetRoomInsetPolygon(room, Math.Max(0, grid?.WallGap ?? 0), _app.Math);
            if (polygon == null || grid == null) return 0;
            // Only coordinates reach the tessellator; labels and ids are not used for the cells.
            var points = DetectWiringAccessoriesWithMetadata(room).Select(p => (p.X, p.Y)).ToList();
            var cells = _tessellator.BuildTessellation(polygon, points, grid);
            // Columns are found with the raw WallGap, not the clamped value used for the outline.
            return CreateSensorControlsFromCells(room, cells, grid, _columns.DetectColumnsInsideRoom(room, grid.WallGap));
        }

        /// <summary>
        /// One floor per cell (cells shrunk by half the gap unless given by the user), with the
        /// columns cut out, all in one operation. The ids go to the factory's batch list.
        /// </summary>
        public int CreateSensorControlsFromCells(RoomPerimeterData room, List<List<(double X, double Y)>> cells, FloorGridParameters grid,
            List<ColumnFootprint> columns, bool isExplicitUserCells = false)
        {
            if (cells == null || cells.Count == 0 || grid == null) return 0;
            var model = _app.Project.Model;
            // The level is left null when the room is missing or its LevelId is 0 or less.
            var levelId = room?.LevelId > 0 ? room.LevelId : (int?)null;
            var op = _app.Project.CreateOperationWithUndo(model.Id);
            int created = 0;
            try
            {
                op.Start();
                foreach (var cell in cells)
                {
                    // Each cell shrinks by half the gap, so with Gap 200 every cell loses 100 on
                    // each side and two neighbouring cells end up 200 apart. Cells given
                    // explicitly by the user are kept exactly as drawn.
                    var outline = isExplicitUserCells || grid.Gap <= 0 ? cell : PolygonOperations.OffsetPolygonInward(cell, grid.Gap / 2);
                    if (outline == null) continue;
                    // One cell can yield several tiles once the columns are cut out.
                    foreach (var tile in _columns.ApplyColumnAvoidanceToPolygon(outline, columns, 0, grid.Thickness, grid.VerticalOffset, grid.RoundingRadius))
                    {
                        var data = _contours.PolygonToFloor(tile.Outline.Select(p => (p.x, p.y)).ToList(), grid, 0);
                        // A tile that gives no floor data or no positive id is skipped without
                        // stopping the remaining tiles.
                        int id = data == null ? 0 : _floors.CreateFloorObjectInternal(model, data, levelId, out _, skipInternalCommit: true);
                        if (id <= 0) continue;
                        // Ids are appended to the factory's shared batch list; this method never
                        // clears it.
                        _floors.BatchCreatedFloorIds.Add(id);
                        created++;
                    }
                }
                // When nothing was created the operation is rolled back so no empty undo step is
                // left behind.
                if (created > 0) op.Apply(); else op.Rollback();
            }
            catch (Exception ex)
            {
                // Any exception rolls back every floor of this call and reports 0, even for floors
                // already counted.
                Logger.Warn(ex, "CreateSensorControlsFromCells failed");
                op.Rollback();
                created = 0;
            }
            return created;
        }
    }
}
