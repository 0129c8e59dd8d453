/*
 * Merges the grids of every mesh into one union grid per material ID. Models are handled in
 * parallel, and each mesh's grid list is replaced in place.
 */
using Velveren.Geometry;
using Velveren.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Velveren.Transform
{
    public class GridGrouper : Base, IModify
    {
        public override bool Transform(string param)
        {
            Parallel.ForEach(this.Model, model =>
            {
                foreach (var mesh in model.meshes.Where(a => a.grids != null))
                {
                    // Example: grids with materials 1, 2, 1 become two grids. Material 1 holds the
                    // first and third grids' triangles in that order, and material 2 follows.
                    var groupedGrids = from a in mesh.grids
                                       group a by a.materialId into grouped
                                       select grouped;

                    var newList = new List<Grid>();
                    foreach (var gr in groupedGrids)
                    {
                        if (gr.Count() > 0)
                        {
                            var newGrid = new Grid()
                            {
                                triangles = new List<Triangle>(),
                                gridType = "union",
                                objectType = "union",
                                materialId = gr.First().materialId
                            };

                            foreach (var g in gr)
                            {
                                newGrid.triangles.AddRange(g.triangles);
                            }
                            newList.Add(newGrid);
                        }
                    }
                    // A mesh whose grid list was empty ends with a new empty list.
                    mesh.grids = newList;
                }
            });

            _modifiedModel = this.Model;
            Modified = true;
            return true;

        }
    }
}
