/*
 * Entries are indexed by bounding box into square 5000 mm cells, and one entry is stored in every
 * cell its box covers. Build must run before Query, and each Build replaces the earlier contents.
 * Query reads only the cells its rectangle covers, then tests each candidate's box exactly and
 * applies the optional type and level filters. The other classes are plain data holders for
 * contours and room regions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Generator.Models
{
    /// <summary>
    /// Pre-processed contour for spatial indexing.
    /// Converts raw polygon into contour with segments ready for matching.
    /// </summary>
    public class PreprocessedContour
    {
        public (double minX, double minY, double maxX, double maxY) Bounds { get; set; }
        public List<ContourSegment> Segments { get; set; } = new();
        public string Id { get; set; }
        public double TotalLength { get; set; }
    }

    public class ContourSegment
    {
        public string Type { get; set; }  // "line" or "arc"
        public (double x, double y) Start { get; set; }
        public (double x, double y) End { get; set; }
        public (double x, double y)? Center { get; set; }
        public double? Radius { get; set; }
        public double? AngleRadians { get; set; }
        public bool? IsClockwise { get; set; }
        public double Length { get; set; }
    }

    /// <summary>
    /// Fixed-size grid for fast element matching.
    /// Grid cell = 5000mm, balance between cell count and precision.
    /// </summary>
    public class SpatialIndex
    {
        /// <summary>
        /// Example: an entry spanning X 4000 to 6000 maps to cells floor(0.8)=0 through
        /// floor(1.2)=1, so it is stored in two cell columns.
        /// </summary>
        private const double GridCellSize = 5000.0; // mm per grid cell

        /// <summary>
        /// Key is the integer cell coordinate. The list holds every entry whose bounding box
        /// reaches into that cell.
        /// </summary>
        private readonly Dictionary<(int X, int Y), List<SpatialIndexEntry>> _grid = new();
        private readonly List<SpatialIndexEntry> _allEntries = new();

        /// <summary>
        /// Add entries to the index. Call once before Query calls.
        /// </summary>
        public void Build(List<SpatialIndexEntry> entries)
        {
            // Both collections are cleared first, so calling Build again replaces the index
            // instead of adding duplicates.
            _grid.Clear();
            _allEntries.Clear();
            _allEntries.AddRange(entries);

            // With no entries the grid stays empty and Count is 0, so every Query returns an empty
            // list.
            if (entries.Count == 0) return;

            foreach (var entry in entries)
            {
                // Math.Floor, not an int cast, keeps negative coordinates in negative cells. MinX
                // -100 gives -0.02, which floors to -1, while a cast would give 0 and merge it
                // with the positive cell.
                var minCellX = (int)Math.Floor(entry.MinX / GridCellSize);
                var maxCellX = (int)Math.Floor(entry.MaxX / GridCellSize);
                var minCellY = (int)Math.Floor(entry.MinY / GridCellSize);
                var maxCellY = (int)Math.Floor(entry.MaxY / GridCellSize);

                for (var cx = minCellX; cx <= maxCellX; cx++)
                {
                    for (var cy = minCellY; cy <= maxCellY; cy++)
                    {
                        var key = (cx, cy);
                        if (!_grid.TryGetValue(key, out var list))
                        {
                            list = new List<SpatialIndexEntry>();
                            _grid[key] = list;
                        }
                        list.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Query elements near a rectangular area.
        /// Returns matching entries with their bounding boxes.
        /// Optional filters: typeGuid, levelId.
        /// </summary>
        public List<SpatialIndexEntry> Query(double minX, double minY, double maxX, double maxY,
            Guid? filterType = null, int? filterLevelId = null)
        {
            // A set is used because an entry found in several covered cells would otherwise be
            // returned once per cell.
            var result = new HashSet<SpatialIndexEntry>();

            var minCellX = (int)Math.Floor(minX / GridCellSize);
            var maxCellX = (int)Math.Floor(maxX / GridCellSize);
            var minCellY = (int)Math.Floor(minY / GridCellSize);
            var maxCellY = (int)Math.Floor(maxY / GridCellSize);

            for (var cx = minCellX; cx <= maxCellX; cx++)
            {
                for (var cy = minCellY; cy <= maxCellY; cy++)
                {
                    var key = (cx, cy);
                    if (!_grid.TryGetValue(key, out var list)) continue;

                    // Cell membership only yields candidates. The comparisons below are inclusive,
                    // so boxes that merely touch along an edge still count as overlapping.
                    foreach (var entry in list)
                    {
                        // Bounding box intersection test
                        if (entry.MaxX < minX || entry.MinX > maxX ||
                            entry.MaxY < minY || entry.MinY > maxY)
                            continue;

                        // Optional filters
                        if (filterType != null && entry.ObjectType != filterType.Value) continue;
                        // A null filter disables that check. A given value must match exactly.
                        if (filterLevelId != null && entry.LevelId != filterLevelId.Value) continue;

                        result.Add(entry);
                    }
                }
            }

            // The result comes from a HashSet, so callers should not rely on its order.
            return result.ToList();
        }

        /// <summary>
        /// Number of indexed entries.
        /// </summary>
        public int Count => _allEntries.Count;
    }

    /// <summary>
    /// OuterContour is the room boundary. InnerContours starts empty rather than null, so a room
    /// without holes can be iterated directly.
    /// </summary>
    public class RoomRegionData
    {
        public int RoomId { get; set; }
        public string? RoomName { get; set; }
        public string? RoomNumber { get; set; }
        public PerimeterCurveData OuterContour { get; set; }
        public List<PerimeterCurveData> InnerContours { get; set; } = new();
        public DateTime ExtractionTimestamp { get; set; }
        public bool IsAutomatic { get; set; }
    }
}
