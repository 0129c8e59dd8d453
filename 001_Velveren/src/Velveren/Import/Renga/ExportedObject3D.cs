/*
 * Wraps a Renga exported 3D object and converts its meshes into Velveren Mesh objects, naming each
 * mesh's type and, on request, the type of each of its grids through Helper.
 */
using System.Collections.Generic;
using Velveren.Geometry;
using Renga;

namespace Velveren.Import.Renga
{
    public class ExportedObject3D
    {
        private readonly IExportedObject3D _eo;

        public ExportedObject3D(IExportedObject3D eo)
        {
            this._eo = eo;
        }

        public int MeshCount { get { return this._eo.MeshCount; } }

        public int ModelObjectId { get { return this._eo.ModelObjectId; } }
        
        /// <summary>
        /// Every mesh carries the object's id and is keyed by its index within the object.
        /// </summary>
        public Dictionary<int,Mesh> GetMeshes (bool withGrids, bool withTriangle) 
        {
            int count = this._eo.MeshCount;
            Dictionary<int,Mesh> meshes = new Dictionary<int, Mesh>();
            for (int i = 0; i < count; i++)
            {
                var mesh = new Mesh();
                var rm = this._eo.GetMesh(i);
                mesh.id = this._eo.ModelObjectId;
                mesh.name = mesh.id.ToString();
                // An unrecognized mesh type Guid comes back as none, and MeshTypes.Undefined comes
                // back as other.
                mesh.type = Helper.GetMeshTypeByGuid(rm.MeshType);
                // With withGrids false, grids is not assigned here.
                if(withGrids)
                {
                    mesh.grids = new List<Grid>();
                    for (int igr = 0; igr < rm.GridCount; igr++)
                    {
                        var gr = rm.GetGrid(igr);
                        Grid grid = new Grid();
                        // Helper returns an object-type and grid-type pair; only the grid-type
                        // name at index 1 is kept.
                        grid.gridType = Helper.GetyGridTypeById(gr.GridType, rm.MeshType)[1];
                        mesh.grids.Add(grid);
                    }
                }
                // Keys run from 0 to MeshCount minus one, so a zero count yields an empty
                // dictionary.
                meshes.Add(i, mesh);
            }
            return meshes;
        }
    }
}
