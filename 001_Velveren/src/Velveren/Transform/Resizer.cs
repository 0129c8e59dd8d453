/*
 * Scales every triangle vertex of every model by one factor read from configuration, replacing the
 * triangles in place and recording the factor on each model. The constructor computes the factor
 * once and rejects a missing config or a zero delimeter. Transform then processes the models in
 * parallel, one model per iteration, calling the point helper for each vertex.
 */
using Velveren.Geometry;
using Velveren.Interface;
using Newtonsoft.Json;
using System;
using Velveren.Common;
using System.Threading.Tasks;

namespace Velveren.Transform
{
    public class Resizer : Base, IModify
    {
        private Velveren.Config.Resizer config;

        public static bool needConfig = true;
        private float multiplier = 1.0f;
        public Resizer()
        {
            var configJson = Configuration<Velveren.Config.Root>.Instance.GetElementJson("transform.resizer");
            config = JsonConvert.DeserializeObject<Velveren.Config.Resizer>(configJson);
            if (config == null || config.delimeter == 0)
            {
                throw new Exception("Неверная конфигурация модификатора");
            }
            // The zero check above keeps this division from dividing by zero. Until this line
            // runs, the factor is 1.0.
            multiplier = config.multiplier / config.delimeter;
        }

        public override bool Transform(string param)
        {
            // Each iteration changes only its own model's meshes, and the same list is then handed
            // on as the modified result.
            Parallel.ForEach(Model, model =>
            {
                model.muiltiplier = multiplier;
                if (model != null && model.meshes != null)
                {
                    for (int i = 0; i < model.meshes.Count; i++)
                    {
                        if (model.meshes[i].grids != null)
                        {
                            for (int g = 0; g < model.meshes[i].grids.Count; g++)
                            {
                                if (model.meshes[i].grids != null)
                                {
                                    for (int t = 0; t < model.meshes[i].grids[g].triangles.Count; t++)
                                    {
                                        // The triangle is rebuilt from scaled copies of its three
                                        // points and written back at the same index.
                                        Triangle triangle = new Triangle()
                                        {
                                            P1 = dm(model.meshes[i].grids[g].triangles[t].P1),
                                            P2 = dm(model.meshes[i].grids[g].triangles[t].P2),
                                            P3 = dm(model.meshes[i].grids[g].triangles[t].P3),
                                        };
                                        model.meshes[i].grids[g].triangles[t] = triangle;
                                    }
                                }
                            }
                        }
                    }
                }

            });
            _modifiedModel = Model; Modified = true;
            return true;
        }

        /// <summary>
        /// Returns a new point with each coordinate multiplied by the factor, leaving the input
        /// point unchanged. For example, factor 0.5 turns (2, 4, -1) into (1, 2, -0.5).
        /// </summary>
        Point3D dm(Point3D p)
        {
            return new Point3D() { X = p.X * multiplier, Y = p.Y * multiplier, Z = p.Z * multiplier };
        }
    }
}
