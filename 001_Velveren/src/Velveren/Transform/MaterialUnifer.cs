/*
 * Copies material IDs onto grids that have none, for models whose temp field holds a list of grids
 * carrying materials. Grids are paired by equal geometry hash and edited in place; other models
 * pass through unchanged.
 */
using Velveren.Geometry;
using Velveren.Interface;
using System.Collections.Generic;
using System.Linq;

namespace Velveren.Transform
{
    internal class MaterialUnifer:Base, IModify
    {
        public override bool Transform(string param)
        {

            foreach (var m in this.Model.Where(m => m.temp is List<Grid>))
            {
                var materialGrid = m.temp as List<Grid>;
                CopyMaterialToGrid(materialGrid, m.meshes);
            }

            _modifiedModel = this.Model;
            Modified = true;
            return true;
        }

        /// <summary>
        /// Сопоставляет гриды мешей без материала с гридами, несущими материал, по хэшу геометрии
        /// и копирует в совпавшие гриды ID материала
        /// </summary>
        /// <param name="materialGrid"></param>
        /// <param name="meshes"></param>
        private void CopyMaterialToGrid(List<Grid> materialGrid, List<Mesh> meshes)
        {
            // Keyed by geometry hash, holding the grids with materialId 0 from every mesh.
            Dictionary<string, Grid> missedMaterialGrids = new();

            List<Mesh> errorMeshes = new();

            // With no meshes or an empty material list, nothing changes.
            if (meshes != null && materialGrid != null && materialGrid.Count > 0)
            {
                foreach (var mesh in meshes)
                {
                    if (mesh.grids != null && mesh.grids.Count > 0)
                    {
                        foreach (var grid in mesh.grids)
                        {
                            if (grid.materialId == 0)
                            {
                                var hashString = grid.CalculateHash();

                                if(!missedMaterialGrids.ContainsKey(hashString))
                                {
                                    missedMaterialGrids.Add(hashString, grid);
                                }
                                else
                                {
                                    // On a repeated hash the first grid keeps the entry and is the
                                    // only one that can get a material; later grids with that hash
                                    // are logged.
                                    logger.Warn($"Ошибка хэша при сопоставлении материала с гридом meshId {mesh.id} {mesh.name} {mesh.type} {grid.gridType} {grid.objectType}");
                                    errorMeshes.Add(mesh);
                                }
                            }
                        }
                    }
                }

                foreach (var materolalGrid in materialGrid)
                {
                    var hashString = materolalGrid.CalculateHash();
                    // When several material grids share a hash, the last one processed sets the
                    // material.
                    if(missedMaterialGrids.TryGetValue(hashString, out Grid? grid))
                    {
                        grid.materialId = materolalGrid.materialId;
                    }
                }
            }
        }
    }
}
