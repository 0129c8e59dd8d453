/*
 * Transform goes through every model in Model and, for each distinct "AW Группа" value, gathers
 * the meshes whose group-synonym property matches and splits them by the height of their "Уровень"
 * level. It then pairs each "Устройство DALI" mesh whose bounding-box centre falls inside a
 * "Контрол" mesh, and paints both meshes with a new randomly coloured material. After that it
 * builds bounding-box triangles for each mesh, stores the models in _modifiedModel and sets
 * Modified. Transform calls neither GenerateSphereGeometry nor GenerateCube; each builds a
 * triangle list on its own.
 */
using Velveren.Geometry;
using Velveren.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velveren.Transform
{
    /// <summary>
    /// Model, _modifiedModel, Modified and logger are not declared here, so they come through Base.
    /// </summary>
    public class ShapeGenerator : Base, IModify
    {
        /// <summary>
        /// param is never read, and the method returns true whenever it completes; exceptions
        /// outside the try block propagate to the caller.
        /// </summary>
        public override bool Transform(string param)
        {
            List<Model> modifiedModels = new List<Model>();

            foreach (var tempModel in Model)
            {
                // Reset for each model, so two models can both receive material ids from 10
                // upward.
                int matId = 10;
                #region Генерация фигур для групп свойств

                // Сначала применяем трансформацию для каждой группы свойств
                foreach (var group in tempModel.meshes.SelectMany(m => m.properties.Where(p => p.Name == "AW Группа").Select(p => p.Value)).Distinct())
                {
                    // Meshes without the group property add nothing, and null values are skipped;
                    // Distinct gives one pass per group value.
                    if (group != null)
                    {
                        // Matching is done on string form, so any group-synonym property whose
                        // ToString text equals this one matches, whatever its runtime type.
                        string groupName = group.ToString();

                        //Выделение меша по группе
                        List<Mesh> gsMeshes = tempModel.meshes.Where(p => p.properties != null && p.properties.Any(r => tempModel.sinonims.similary.grp.Contains(r.Name) && r.Value != null && r.Value.ToString() == groupName)).ToList();

                        //Группируем меши этажам
                        var levels = tempModel.levels;
                        // Each mesh gives one entry per "Уровень" property. LevelH is the H of the
                        // level whose Id equals that value, and the cast needs a boxed int.
                        // SingleOrDefault throws if two levels share an Id and yields the default
                        // H if none match. Floors with equal height merge under one key.
                        var meshGroups = gsMeshes.SelectMany(m => m.properties.Where(p => p.Name == "Уровень").Select(p => new
                        {
                            Mesh = m,
                            H = p.Value,
                            LevelH = levels.Where(k => k.Id == (int)p.Value).Select(k => k.H).SingleOrDefault()
                        }))
                            .GroupBy(x => x.LevelH)
                            .ToDictionary(g => (float)g.Key, g => g.Select(x => x.Mesh).ToList());


                        // Material ids start at 10 for the model and continue across groups
                        // and floors.
                        // Далее выделяем нужные для dali
                        foreach (var meshGroup in meshGroups)
                        {
                            // Lazily evaluated, so this filter runs again for every room in the
                            // loop below; the group test is already true for every mesh in
                            // gsMeshes.
                            var sButtons = meshGroup.Value.Where(p => p.properties != null && p.properties.Any(r => tempModel.sinonims.similary.grp.Contains(r.Name) && r.Value != null && r.Value.ToString() == groupName) && p.properties.Any(y => tempModel.sinonims.similary.label.Contains(y.Name) && y.Value != null && y.Value.ToString() == "Контрол"));
                            var rooms = meshGroup.Value.Where(p => p.properties != null && p.properties.Any(r => tempModel.sinonims.similary.grp.Contains(r.Name) && r.Value != null && r.Value.ToString() == groupName) && p.properties.Any(y => tempModel.sinonims.similary.label.Contains(y.Name) && y.Value != null && y.Value.ToString() == "Устройство DALI"));
                            var Links = new List<(int btn, int dali)>();
                            // The fixed seed makes each floor group repeat the same colour
                            // sequence on every run; the byte casts keep only the low byte of each
                            // Next() value.
                            Random rnd = new Random(255);

                            //Выборка связанных кнопок и устройств DALI
                            foreach (var button in rooms)
                            {
                                // Meshes whose centre comes back null are never linked.
                                var point = button.BoundingBoxCenter();
                                if (point != null)
                                {
                                    foreach (var dali in sButtons)
                                    {
                                        // Only the device's centre is tested, so one device can
                                        // link to several controls whose rects contain that point.
                                        if (dali.IsPointInRect((Point3D)point))
                                        {
                                            // Stores the device mesh id under btn and the
                                            // containing control mesh id under dali.
                                            Links.Add((btn: button.id, dali: dali.id));
                                            
                                            // The first colour argument is fixed at 255 and the
                                            // other three are random.
                                            var colorLink = tempModel.CreateMaterial(matId, $"Цвет link для обьектов {button.id} и {dali.id}", 255, (byte)rnd.Next(), (byte)rnd.Next(), (byte)rnd.Next());
                                            tempModel.materials.Add(colorLink);
                                            // The lookup runs over all meshes of the model, not
                                            // just this floor, so a later link involving the same
                                            // id overwrites materialId again.
                                            var temp = tempModel.meshes.Where(o => o.id == button.id || o.id == dali.id).ToList();
                                            
                                            for (int i = 0; i < temp.Count(); i++)
                                            {
                                                temp[i].materialId = matId;
                                            }
                                        }
                                        // Advances for every device-control pair tested, linked or
                                        // not, so the material ids in use can have gaps.
                                        matId++;
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                // Only this pass is guarded: an exception logs a warning and skips the remaining
                // meshes of this model, which is still added below.
                try
                {
                    for (int i = 0; i < tempModel.meshes.Count; i++)
                    {
                            Grid triangles = new Grid();
                            if (tempModel.meshes[i].BoundingBoxCenter() != null)
                            {
                                var boxtriangles = tempModel.meshes[i].BoundingBox();
                                triangles.triangles = boxtriangles;
                            }
                            
                        }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Ошибка генерации фигуры");
                }

                // Added whether or not the bounding-box pass threw.
                modifiedModels.Add(tempModel);
            }

            // Store the modified models in the end
            _modifiedModel = modifiedModels;
            Modified = true;
            return true;
        }




        /// <summary>
        /// Builds a sphere around the origin with Y as the polar axis: ring lat sits at theta =
        /// lat·π/latitudeSegments from +Y, and each (lat, lon) cell adds one or two triangles. For
        /// example, 2 and 4 segments give theta 0, π/2, π, a 3×5 grid of cells and 25 triangles.
        /// Zero segment counts produce NaN or infinite angles, not an exception.
        /// </summary>
        public List<Triangle> GenerateSphereGeometry(float radius, int latitudeSegments, int longitudeSegments)
        {
            var triangles = new List<Triangle>();
            for (int lat = 0; lat <= latitudeSegments; lat++)
            {
                float theta = lat * (float)Math.PI / latitudeSegments;
                float sinTheta = (float)Math.Sin(theta);
                float cosTheta = (float)Math.Cos(theta);

                for (int lon = 0; lon <= longitudeSegments; lon++)
                {
                    float phi = lon * 2 * (float)Math.PI / longitudeSegments;
                    float sinPhi = (float)Math.Sin(phi);
                    float cosPhi = (float)Math.Cos(phi);

                    var p1 = new Point3D(cosPhi * sinTheta * radius, cosTheta * radius, sinPhi * sinTheta * radius);

                    var next_phi = (lon + 1) * 2 * (float)Math.PI / longitudeSegments;
                    // sinPhi and cosPhi now hold the next longitude, so p3 uses next_phi while p4
                    // recomputes the current phi.
                    sinPhi = (float)Math.Sin(next_phi);
                    cosPhi = (float)Math.Cos(next_phi);
                    var p2 = new Point3D(cosPhi * sinTheta * radius, cosTheta * radius, sinPhi * sinTheta * radius);

                    // p3 and p4 lie on the next ring at the next and current longitude, so each
                    // quad is split into two triangles.
                    float nextTheta = (lat + 1) * (float)Math.PI / latitudeSegments;
                    float nextSinTheta = (float)Math.Sin(nextTheta);
                    float nextCosTheta = (float)Math.Cos(nextTheta);
                    var p3 = new Point3D(cosPhi * nextSinTheta * radius, nextCosTheta * radius, sinPhi * nextSinTheta * radius);
                    var p4 = new Point3D((float)Math.Cos(phi) * nextSinTheta * radius, nextCosTheta * radius, (float)Math.Sin(phi) * nextSinTheta * radius);

                    triangles.Add(new Triangle(p1, p3, p4));

                    if (lat != 0)   // Avoid degenerate triangles at the top pole
                    {
                        triangles.Add(new Triangle(p1, p2, p3));
                    }
                }
            }

            return triangles;
        }
        /// <summary>
        /// Axis-aligned cube of edge sideLength around center, made of 12 triangles, two per face;
        /// sideLength 2 at the origin puts every vertex at ±1 on each axis.
        /// </summary>
        public List<Triangle> GenerateCube(float sideLength, Point3D center)
        {
            List<Triangle> triangles = new List<Triangle>();

            // Compute half the side length
            float halfSide = sideLength / 2;

            // Compute the 8 vertices of the cube
            Point3D vertex1 = new Point3D(center.X - halfSide, center.Y - halfSide, center.Z - halfSide);
            // Vertices 1–4 lie on the −Z face and 5–8 on the +Z face, each set ordered (−X,−Y),
            // (+X,−Y), (+X,+Y), (−X,+Y).
            Point3D vertex2 = new Point3D(center.X + halfSide, center.Y - halfSide, center.Z - halfSide);
            Point3D vertex3 = new Point3D(center.X + halfSide, center.Y + halfSide, center.Z - halfSide);
            Point3D vertex4 = new Point3D(center.X - halfSide, center.Y + halfSide, center.Z - halfSide);
            Point3D vertex5 = new Point3D(center.X - halfSide, center.Y - halfSide, center.Z + halfSide);
            Point3D vertex6 = new Point3D(center.X + halfSide, center.Y - halfSide, center.Z + halfSide);
            Point3D vertex7 = new Point3D(center.X + halfSide, center.Y + halfSide, center.Z + halfSide);
            Point3D vertex8 = new Point3D(center.X - halfSide, center.Y + halfSide, center.Z + halfSide);


            // Define the 12 triangles that make up the cube
            triangles.Add(new Triangle(vertex1, vertex2, vertex3));
            triangles.Add(new Triangle(vertex1, vertex3, vertex4));

            // −Y face (vertices 1, 2, 5, 6).
            triangles.Add(new Triangle(vertex5, vertex6, vertex2));
            triangles.Add(new Triangle(vertex5, vertex2, vertex1));

            // +Z face.
            triangles.Add(new Triangle(vertex8, vertex7, vertex6));
            triangles.Add(new Triangle(vertex8, vertex6, vertex5));

            // +Y face (vertices 3, 4, 7, 8).
            triangles.Add(new Triangle(vertex4, vertex3, vertex7));
            triangles.Add(new Triangle(vertex4, vertex7, vertex8));

            // −X face (vertices 1, 4, 5, 8).
            triangles.Add(new Triangle(vertex5, vertex1, vertex4));
            triangles.Add(new Triangle(vertex5, vertex4, vertex8));

            // +X face (vertices 2, 3, 6, 7).
            triangles.Add(new Triangle(vertex2, vertex6, vertex7));
            triangles.Add(new Triangle(vertex2, vertex7, vertex3));

            return triangles;
        }
    }
}
