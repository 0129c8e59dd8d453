/*
 * Removes non-group meshes that have no triangles. From the meshes that remain, it removes any
 * grids without triangles, then logs how many meshes each model lost.
 */
using Velveren.Geometry;
using Velveren.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velveren.Transform
{
    public class EmptyRemover : Base, IModify
    {
        public override bool Transform(string param)
        {
            var modifedModels = new List<Model>();
            foreach (var model in Model)
            {
                var modifedModel = model;
                int oldCount = model.meshes.Count();

                // Walking backwards lets RemoveAt run without shifting the meshes still to be
                // visited.
                for (int iMesh = modifedModel.meshes.Count - 1; iMesh >= 0; iMesh--)
                {
                    // Group meshes stay even with no triangles; other kept meshes only lose their
                    // empty grids.
                    if (modifedModel.meshes[iMesh].GetTriangleCount() == 0 && modifedModel.meshes[iMesh].type != "group")
                    {
                        modifedModel.meshes.RemoveAt(iMesh);
                    }
                    else if (modifedModel.meshes[iMesh].grids != null)
                    {
                        for (int iGrid = modifedModel.meshes[iMesh].grids.Count - 1; iGrid >= 0; iGrid--)
                        {
                            if (modifedModel.meshes[iMesh].grids[iGrid].triangles.Count == 0)
                            {
                                modifedModel.meshes[iMesh].grids.RemoveAt(iGrid);
                            }
                        }
                    }
                }

                if (oldCount != modifedModel.meshes.Count())
                    logger.Info($"Из модели {model.name} удалено {oldCount - modifedModel.meshes.Count()} пустых мешей");

                modifedModels.Add(modifedModel);
            }
            _modifiedModel = modifedModels;
            Modified = true;
            return true;
        }
    }
}
