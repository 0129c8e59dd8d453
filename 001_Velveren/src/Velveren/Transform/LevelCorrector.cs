/*
 * Collapses levels that share the same height into one and moves meshes onto the kept level.
 * Levels that no mesh uses are dropped.
 */
using Velveren.Geometry;
using Velveren.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velveren.Transform
{
    internal class LevelCorrector : Base, IModify
    {
        public override bool Transform(string param)
        {
            var modifiedModels = new List<Model>();
            foreach (var model in Model)
            {
                var mods = model;

                var usingLevelIds = model.meshes.Select(p => p.levelId).Distinct();

                var usingLevels = model.levels.FindAll(p => usingLevelIds.Contains(p.Id));


                // Each height keeps its first level's Id and joins the names with _, so levels 1 A
                // and 2 B at height 3 become level 1 named A_B. Heights must be exactly equal to
                // merge.
                var uniLevels = usingLevels.GroupBy(l => l.H).Select<IGrouping<float, Level>, Level>(
                        g => new Level()
                        {
                            Id = g.First().Id,
                            Name = string.Join("_", g.Select(l => l.Name)),
                            H = g.Key
                        }).ToList();

                for (int i = 0; i < mods.meshes.Count(); i++)
                {
                    var mesh = model.meshes[i];
                    // Old heights are looked up in model.levels, which is why the level list is
                    // replaced only after this loop.
                    float oldH = model.levels.Find(p => p.Id == mesh.levelId).H;
                    var level = uniLevels.Find(p => p.H == oldH);
                    if (mesh.levelId != level.Id)
                    {
                        mesh.levelId = level.Id;
                    }
                }

                mods.levels = uniLevels;

                modifiedModels.Add(mods);
            }
            _modifiedModel = modifiedModels;
            Modified = true;
            return true;
        }
    }
}
