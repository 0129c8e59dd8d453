/*
 * Builds filtered copies of each input model, one per exported template, keeping only the meshes
 * that pass that template's conditions and rules. Each copy can also be split into one model per
 * level. The constructor reads the selector settings from the shared configuration. Transform
 * walks models and templates and calls Allow for each mesh, which returns a pass flag and an
 * optional colour that becomes a material on the copy. The selected copies replace the working
 * model list, so the unselected originals are not passed on.
 */
using Velveren.Geometry;
using Velveren.Interface;
using Newtonsoft.Json;
using System.Linq;
using Velveren.Common;
using Velveren.Config;
using System.Collections.Generic;
using System;

namespace Velveren.Transform
{
    internal class MeshSelector : Base, IModify
    {
        private Velveren.Config.MeshSelector config;
        public MeshSelector()
        {
            var configJson = Configuration<Velveren.Config.Root>.Instance.GetElementJson("transform.meshselector");
            config = JsonConvert.DeserializeObject<Velveren.Config.MeshSelector>(configJson);
        }
        /// <summary>
        /// Output order is input model first, then templates in config.templates order, filtered by
        /// the export ids. For example, two models and three exported templates give six models, or
        /// more when a template splits by level. The param argument is not read.
        /// </summary>
        public override bool Transform(string param)
        {
            List<Model> SelectedModels = new List<Model>();
            foreach (var modelForSelect in Model)
            {
                foreach (Template template in config.templates.Where(p => config.export.templates.Contains(p.id)))
                {
                    Model clonedSelectedModel = (Velveren.Geometry.Model)modelForSelect.Clone();
                    // The suffix tells the copies apart: "House" with template "Walls" becomes
                    // "House-Walls".
                    clonedSelectedModel.name = clonedSelectedModel.name + "-" + template.name;
                    int commonTemplateMaterialId = -1;
                    // Only a four-element colour value creates the template-wide material. A
                    // failure while building it is logged and leaves the id at -1, so kept meshes
                    // then get only condition colours.
                    if (template.material != null && template.material.Length == 4)
                    {
                        try
                        {
                            commonTemplateMaterialId = clonedSelectedModel.materials.SafeAdd(new Velveren.Geometry.Material() { Name = template.name, Diffuse = new Geometry.Color(template.material) });
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(ex, "Не удалось установить цвет меша в соотв с шаблоном");
                        }
                    }
                    logger.Debug("Клонирование мешей модели");
                    for (int i = 0; i < modelForSelect.meshes.Count; i++)
                    {
                        var allow = Allow(modelForSelect.meshes[i], template.id);
                        if (allow.Item1)
                        {
                            Mesh clonedMesh = CopyHelper.CreateDeepCopy(modelForSelect.meshes[i]);
                            // Material priority: a condition colour wins, then the template
                            // colour. With neither, the copied mesh keeps its own ids.
                            int id = -1;
                            if (allow.Item2 != null)
                            {
                                id = clonedSelectedModel.materials.SafeAdd(new Material()
                                {
                                    Name = template.name + "_condition",
                                    Diffuse = allow.Item2.Value
                                });
                            }
                            if (id == -1 && commonTemplateMaterialId != -1)
                            {
                                id = commonTemplateMaterialId;
                            }
                            if (id != -1)
                            {
                                // A material id of 1 is left unchanged on the mesh and on each
                                // grid; every other id is replaced by the chosen one.
                                if (clonedMesh.materialId != 1)
                                {
                                    clonedMesh.materialId = id;
                                }
                                foreach (var grid in clonedMesh.grids.Where(a => a.materialId != 1))
                                {
                                    grid.materialId = id;
                                }
                            }
                            clonedSelectedModel.meshes.Add(clonedMesh);
                        }
                    }
                    logger.Debug("Клонирование мешей модели завершено");
                    // In split mode, meshes are grouped by levelId and each group becomes its own
                    // model. The continue below skips adding the unsplit clone.
                    if (template.split_by_level)
                    {
                        var baseName = clonedSelectedModel.name;
                        foreach (var meshGroup in clonedSelectedModel.meshes.GroupBy(p => p.levelId)
                                                                            .Select(g => new { LevelId = g.Key, Count = g.Count(), Meshes = g.Select(a => a) }))
                        {
                            // Each per-level model takes the clone's index id, level list, full
                            // material list and multiplier, plus the input model's source.
                            var nm = new Velveren.Geometry.Model()
                            {
                                IndexId = clonedSelectedModel.IndexId,
                                levels = new List<Level>(clonedSelectedModel.levels),
                                materials = new Geometry.Materials()
                            };
                            nm.materials.AddRange(clonedSelectedModel.materials.materials);
                            // The custom pattern's comma before the point divides the height by
                            // 1000. For example, base "House-Walls", height 3500 and level "L1"
                            // give "House-Walls(+3.500 [L1])".
                            nm.name = $"{baseName}({clonedSelectedModel.levels.Find(p => p.Id == meshGroup.LevelId).H.ToString("+0,.000 ")}[{clonedSelectedModel.levels.Find(p => p.Id == meshGroup.LevelId).Name}])";
                            nm.source = modelForSelect.source;
                            nm.meshes = new List<Mesh>(meshGroup.Meshes);
                            nm.muiltiplier = clonedSelectedModel.muiltiplier;
                            SelectedModels.Add(nm);
                        }
                        continue;
                    }
                    SelectedModels.Add(clonedSelectedModel);
                }
            }
            _modifiedModel = SelectedModels; Modified = true;
            return true;
        }

        /// <summary>
        /// The template's conditions whose categories include the mesh type are tried in order, and
        /// the first one that passes decides the result. A condition with no matching rule ids
        /// passes at once; otherwise the first failing rule ends that condition. Any operand other
        /// than "==" or "!=" never passes. A null mesh or an unknown template id gives (false,
        /// null).
        /// </summary>
        public (bool, Color?) Allow(Mesh mesh, string templateId)
        {
            if (mesh == null)
                return (false, null);
            (bool, Color?) allow = (false, null);
            Template template = config.templates.FirstOrDefault(t => t.id == templateId);
            if (template == null)
            {
                return (false, null);
            }
            foreach (Condition condition in template.conditions.Where(cond => cond.categories.Contains(mesh.type)).ToList())
            {
                var rulesForCondition = config.rules.Where(p => condition.rules.Contains(p.id));
                if (rulesForCondition.Count() == 0) return (true, condition.material != null ? new Color(condition.material) : (Color?)null);
                foreach (Rule rule in rulesForCondition)
                {
                    allow = (false, null);
                    var props = mesh.properties?.Where(p => p.Name == rule.name);
                    Property prop;
                    if (props != null && props.Count() != 0)
                    {
                        prop = props.First();
                    }
                    else
                    {
                        // When the mesh lacks the property, the rule passes only if its values
                        // list "undefined". Otherwise the loop moves on with allow false and no
                        // break, so a later rule's result decides.
                        if (!rule.value.Contains("undefined")) continue;
                        allow = (true, condition.material != null ? new Color(condition.material) : (Color?)null);
                        continue;
                    }
                    // A rule passes if any listed value matches. With "!=", values "a" and "b"
                    // against property "a" pass, because "a" != "b".
                    foreach (string value in rule.value)
                    {
                        var tmpAllow = (true, condition.material != null ? new Color(condition.material) : (Color?)null);
                        switch (rule.operand)
                        {
                            case "==":
                                if (prop.Value?.ToString() == value) allow = tmpAllow; break;
                            case "!=":
                                if (prop.Value?.ToString() != value) allow = tmpAllow; break;
                        }
                        if (allow.Item1) break;
                    }
                    if (allow.Item1 == false)
                        break;
                }
                // Because allow is only set to true together with a colour, a result with no
                // passing condition is always (false, null).
                if (allow.Item1) { break; }
            }
            return allow;
        }
    }
}
