/*
 * The typed-point overload strips the type from each point and delegates to the plain XY overload.
 * PointToRegionIndex maps a point to a BSP region. It first looks for a polygon containing the
 * point, and otherwise picks the region whose centroid is nearest.
 */
using RenteVo.Generator.Geometry;

namespace RenteVo.Generator.Tessellation
{
    public partial class TessellationEngine
    {
        private static void GetMinMaxXY(IReadOnlyList<(double X, double Y, int Type)> pts, out double minX, out double maxX, out double minY, out double maxY)
            => GetMinMaxXY(pts.Select(p => (p.X, p.Y)).ToList(), out minX, out maxX, out minY, out maxY);
    }

    internal static class BspRegionExtensions
    {
        /// <summary>Index of the first BSP region holding the point, else of the region with the nearest centroid; -1 if none.</summary>
        public static int PointToRegionIndex(this List<(List<(double X, double Y)> Poly, int Type)> regions, double x, double y)
        {
            if (regions == null || regions.Count == 0) return -1;
            // Regions are tested in list order, so when regions overlap, the lowest index wins.
            // Regions with a null polygon are skipped.
            for (int i = 0; i < regions.Count; i++)
                if (regions[i].Poly != null && PolygonOperations.PointInPolygon(x, y, regions[i].Poly)) return i;
            // Only polygons with at least three points are considered. For example, centroids at
            // distances 5 and 3 give the region at 3, and ties keep the lower index. The result is
            // -1 when no region qualifies.
            return Enumerable.Range(0, regions.Count).Where(i => regions[i].Poly?.Count >= 3)
                .OrderBy(i => PolygonOperations.DistanceBetweenPoints(PolygonOperations.PolygonCentroid(regions[i].Poly), (x, y)))
                .DefaultIfEmpty(-1).First();
        }
    }
}
