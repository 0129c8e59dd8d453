/*
 * Computes the midpoint of the axis-aligned bounding box of an object's vertices, reached through
 * late-bound calls that walk meshes, then grids, then vertices. X and Y ranges use vertices with
 * finite X and Y, while the Z range uses only those that also have finite Z, so the method can
 * succeed with cz left as NaN.
 */
namespace RenteVo.Generator
{
    using System;
    using System.Windows.Forms;
    using System.Linq;
    using Renga;
    using Microsoft.Web.WebView2.Core;
    using Newtonsoft.Json;


    public partial class GeneratorWeb : Velveren.Common.WebForm
    {
        /// <summary>
        /// Геометрический центр по вершинам сеток объекта (MeshCount / GridCount / VertexCount).
        /// X и Y берутся по вершинам с конечными X и Y; Z — только по вершинам, у которых Z тоже конечна, иначе <c>cz</c> = NaN.
        /// </summary>
        private static bool TryComputeExportedGeometryCenterFromObject3D(object? object3D, out double cx, out double cy, out double cz)
        {
            // Every false return leaves all three outputs as NaN.
            cx = cy = cz = double.NaN;
            if (object3D == null)
                return false;

            // Sentinel extremes that the first accepted vertex replaces.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double zMin = double.MaxValue;
            double zMax = double.MinValue;
            int meshSampleCount = 0;
            int gridVertexCount = 0;

            try
            {
                // Members are resolved at runtime, so a missing member or a failing call throws
                // and is turned into a false return by the catch below.
                dynamic dyn = object3D;
                for (int m = 0; m < dyn.MeshCount; m++)
                {
                    dynamic? mesh = dyn.GetMesh(m);
                    if (mesh == null)
                        continue;
                    for (int gi = 0; gi < mesh.GridCount; gi++)
                    {
                        dynamic? grid = mesh.GetGrid(gi);
                        if (grid == null)
                            continue;
                        for (int vi = 0; vi < grid.VertexCount; vi++)
                        {
                            var vx = grid.GetVertex(vi);
                            // Skipping non-finite X or Y keeps NaN out of Math.Min and Math.Max,
                            // which would otherwise carry NaN into the result.
                            if (!double.IsFinite((double)vx.X) || !double.IsFinite((double)vx.Y))
                                continue;

                            minX = Math.Min(minX, vx.X);
                            minY = Math.Min(minY, vx.Y);
                            maxX = Math.Max(maxX, vx.X);
                            maxY = Math.Max(maxY, vx.Y);
                            meshSampleCount++;

                            // A vertex with a non-finite Z still counts toward X and Y but not
                            // toward Z.
                            if (double.IsFinite((double)vx.Z))
                            {
                                zMin = Math.Min(zMin, vx.Z);
                                zMax = Math.Max(zMax, vx.Z);
                                gridVertexCount++;
                            }
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            // Fails when no vertex had finite X and Y.
            if (meshSampleCount <= 0 || minX == double.MaxValue || minY == double.MaxValue)
                return false;

            // For example, X values from -2 to 6 give cx = (-2 + 6) / 2 = 2.
            cx = (minX + maxX) / 2.0;
            cy = (minY + maxY) / 2.0;
            // cz stays NaN when no accepted vertex had a finite Z.
            if (gridVertexCount > 0 && zMin != double.MaxValue && zMax != double.MinValue)
                cz = (zMin + zMax) / 2.0;
            else
                cz = double.NaN;
            return true;
        }
    }
}
