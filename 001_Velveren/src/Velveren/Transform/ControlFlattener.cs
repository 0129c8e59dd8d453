/*
 * Reduces each control flagged as flat to a single grid, the one with the highest score. Under
 * FaceBy.Square the score is total triangle area; under FaceBy.Normal it is the normal-based value
 * from AverageHeight. The flag is a property whose name is among the model's flat synonyms and
 * whose value prints as True.
 */
using Velveren.Geometry;
using Velveren.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velveren.Transform
{
    public enum FaceBy
    {
        None,
        Square,
        Normal
    }

    public class ControlFlattener : Base, IModify
    {
        /// <summary>
        /// Fixed at Square, so SumSquare decides which grid survives.
        /// </summary>
        readonly FaceBy fb = FaceBy.Square;

        public ControlFlattener()
        {

        }

        public override bool Transform(string param)
        {
            var modifiedModels = new List<Model>();
            foreach (var model in Model)
            {
                var modifedModel = model;
                var modifedList = modifedModel.GetControls();
                for (int i = 0; i < modifedList.Count; i++)
                {
                    // A bool true and the string "True" both pass here, since both print as True.
                    var flatDetect = modifedList[i].properties.Any(p => p.Value != null && p.Value.ToString() == "True" && model.sinonims.similary.flat.Contains(p.Name));
                    if (!flatDetect) continue;

                    List<float> _values = new List<float>();

                    // Groups and controls without grids keep what they have and are only logged
                    // with a warning.
                    if (modifedList[i].grids != null && modifedList[i].grids.Count > 0 && modifedList[i].type != "group")
                    {
                        for (int j = 0; j < modifedList[i].grids.Count; j++)
                        {

                            switch (fb)
                            {
                                case FaceBy.Square:
                                    _values.Add(SumSquare(modifedList[i].grids[j]));
                                    break;
                                case FaceBy.Normal:
                                    _values.Add(AverageHeight(modifedList[i].grids[j]));
                                    break;
                                default: continue;
                            }

                        }

                        float max = _values.Max();
                        // IndexOf returns the first maximum, so ties keep the earlier grid: areas
                        // 6, 10, 10 keep index 1.
                        int maxInd = _values.IndexOf(max);

                        var grids = new List<Grid>() { modifedList[i].grids[maxInd] };

                        modifedList[i].grids = grids;
                    }

                    else
                        logger.Warn($"В контроле отсутствует геометрия id={modifedList[i].id}, type={modifedList[i].type}");
                }
                modifiedModels.Add(modifedModel);
            }
            _modifiedModel = modifiedModels;
            Modified = true;
            return true;
        }

        public float AverageHeight(Grid grid)
        {
            // The -999999 score places an empty grid low in the ranking.
            if (grid.triangles.Count == 0) return -999999;

            float avg = 0;

            foreach (var t in grid.triangles)
            {
                foreach (var p in t)
                {
                    var normal = t.Normal();

                    avg += normal.Z;
                }
            }
            return avg / grid.triangles.Count;
        }

        public float SumSquare(Grid grid)
        {
            // An empty grid gets the same -999999 score as in AverageHeight.
            if (grid.triangles.Count == 0) return -999999;

            float sum = 0;

            foreach (var t in grid.triangles)
            {
                sum += (t.Square());
            }
            // This is the total triangle area: two triangles of 4 and 2 give 6.
            return sum;
        }

    }
}
