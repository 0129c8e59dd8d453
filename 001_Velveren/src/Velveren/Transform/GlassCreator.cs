/*
 * Each model is handled on its own parallel task and edited in place, so the output list is the
 * input list. Within a model the glass pass runs before the reveal pass, and both change only the
 * grids of existing meshes.
 */
using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Velveren.Interface;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Velveren.Transform
{
    /// <summary>
    /// Ищет стёкла и создаёт их дубликат в обратном направлении, так получается двусторонняя поверхность,
    /// затем удаляет откосы дверей и окон
    /// </summary>
    internal class GlassCreator : Base, IModify
    {
        /// <summary>
        /// Offset distance, scaled by model.muiltiplier where it is applied.
        /// </summary>
        int thickness = 5; // толщина стекла, мм

        public override bool Transform(string param)
        {
            Parallel.ForEach(this.Model, model =>
            {
                CreateDblSide(model);
                RemoveReveal(model);
            });

            _modifiedModel = this.Model;
            Modified = true;
            return true;
        }

        private void RemoveReveal(Model model)
        {
            int threashold = 0;
            foreach (var mesh in model.meshes.Where(p => p.type == "door" || p.type == "window"))
            {
                if (mesh.grids != null)
                {
                    // The backwards walk keeps RemoveAt from skipping the grid after each removed
                    // one.
                    for (int i = mesh.grids.Count - 1; i >= 0; i--)
                    {
                        // This is a substring match, so any gridType containing reveal is removed.
                        if (mesh.grids[i].gridType.Contains("reveal"))
                        {
                            mesh.grids.RemoveAt(i);
                            threashold++;
                        }
                    }
                }
            }

            if (threashold > 0)
            {
                logger.Info($"Из {model.name} удалено {threashold} reveal");
            }


        }

        private void CreateDblSide(Model model)
        {
            foreach (var mesh in model.meshes)
            {
                if (mesh.grids != null)
                {
                    foreach (var grid in mesh.grids.Where(a => a.gridType == "glass"))
                    {                        
                        // Every glass grid gets material 1, replacing whatever it had.
                        grid.materialId = 1;
                        // The count is taken before anything is added, so only the original
                        // triangles are copied and each grid ends with twice as many.
                        int checkCount = grid.triangles.Count;
                        
                        for (int i = 0; i < checkCount; i++)
                        {
                            // Swapping P2 and P3 reverses the winding, so the copy faces the other
                            // way.
                            var triangle = new Triangle()
                            {
                                P1 = grid.triangles[i].P1,
                                P2 = grid.triangles[i].P3,
                                P3 = grid.triangles[i].P2
                            };

                            var normal = triangle.Normal();
                            // Each vertex moves thickness times model.muiltiplier along the copy's
                            // normal. With a multiplier of 1 and a normal of (0, 0, -1), a vertex
                            // at Z 10 ends at Z 5.
                            Point3D ShiftVertex(Point3D vertex)
                            {
                                return new Point3D()
                                {
                                    X = thickness * model.muiltiplier * normal.X + vertex.X,
                                    Y = thickness * model.muiltiplier * normal.Y + vertex.Y,
                                    Z = thickness * model.muiltiplier * normal.Z + vertex.Z
                                };
                            }

                            grid.triangles.Add(new Triangle()
                            {
                                P1 = ShiftVertex(triangle.P1),
                                P2 = ShiftVertex(triangle.P2),
                                P3 = ShiftVertex(triangle.P3)
                            });
                        }
                    }
                }
            }
        }
    }
}
