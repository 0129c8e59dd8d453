/*
 * Gives each control that carries a category property a new parent mesh named from a configured
 * template, then merges group meshes that share a name. Transform runs SetControlTree before
 * MergeByName on each model, so the merge sees the groups just created. NavigationName renders the
 * names from the control's properties or their synonyms, using templates read once in the
 * constructor.
 */
using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Velveren.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velveren.Transform
{
    internal class ControlDefiner : Base, IModify
    {
        /// <summary>
        /// Holds the navigation and device name templates used for every model this instance
        /// transforms.
        /// </summary>
        readonly Definer config;
        public ControlDefiner()
        {
            var cfg = Configuration<Root>.Instance.GetElementJson("transform.controldefiner");
            config = JsonConvert.DeserializeObject<Definer>(cfg);
        }

        public override bool Transform(string param)
        {
            var modifedModel = new List<Model>();
            foreach (Model model in Model)
            {
                SetControlTree(model);
                MergeByName(model);
                modifedModel.Add(model);
            }
            _modifiedModel = modifedModel;
            Modified = true;
            return true;
        }

        private void MergeByName(Model model)
        {

            // Only group meshes take part, so a device mesh and a group with the same name are not
            // merged.
            var controls = model.GetControls().Where(a => a.type == "group").ToList();
            var removeList = new List<int>();
            for (int i = 0; i < controls.Count; i++)
            {
                var curMesh = controls[i];
                // Example: groups A (id 1) and B (id 2) are both named X. At i=0, B's children
                // move to A, B becomes X_del_0 and id 2 is queued. At i=1, B's new name matches
                // nothing, so B never takes A's children back.
                var sameNameControl = controls.Where(p => p.name == curMesh.name && p.id != curMesh.id).ToList();

                if (sameNameControl.Count > 0)
                {
                    int removedIndex = 0;
                    foreach (var control in sameNameControl)
                    {
                        var controlChild = model.meshes.Where(u => u.parentId == control.id).ToList();
                        if (controlChild.Count > 0)
                        {
                            for (int j = 0; j < controlChild.Count; j++)
                            {
                                // Only direct children are moved; deeper descendants follow
                                // because their own parent stays the same.
                                controlChild[j].parentId = curMesh.id;
                            }
                        }
                        control.name = control.name + "_del_" + removedIndex;
                        removeList.Add(control.id);
                        removedIndex++;
                    }
                }
            }

            // Removal waits until after the loop so the indices into controls stay stable while it
            // runs.
            model.meshes.RemoveAll(t => removeList.Contains(t.id));

        }

        /// <summary>
        /// Fills each template parameter with the mesh property of the same name, or else with a
        /// property named by one of its synonyms. Parameters with no match get no entry in the
        /// dictionary passed to Render.
        /// </summary>
        private string NavigationName(Mesh mesh, Sinonim sinonim, string template)
        {
            var templater = new Templater(template);
            var parameters = templater.Parameters;
            var values = new Dictionary<string, string>();
            foreach (var item in parameters)
            {
                var orig = mesh.properties.FirstOrDefault(p => p.Name == item);
                // FirstOrDefault yields a default element when nothing matches, and that element
                // is recognised by its null Name.
                if (orig.Name == null)
                {
                    var paramSinonim = sinonim.SinonimToArray(item);
                    orig = mesh.properties.FirstOrDefault(p => paramSinonim.Contains(p.Name));
                }

                if (orig.Name != null)
                {
                    values.Add(item, orig.Value?.ToString() ?? "");
                }
            }
            return templater.Render(values);
        }

        private void SetControlTree(Model model)
        {
            foreach (var item in model.GetControls())
            {
                try
                {
                    if (item.properties.Any(a => model.sinonims.similary.cat.Contains(a.Name)))
                    {
                        // Выясняем службу - группа или не группа
                        var cat = item?.properties?.FirstOrDefault(a => model.sinonims.similary.cat.Contains(a.Name)).Value?.ToString() ?? "";
                        // Category N marks navigation; any other value, including an empty one, is
                        // treated as a device.
                        bool isNavigation = cat == "N";
                        var knd = isNavigation ? "" : item?.properties?.FirstOrDefault(a => model.sinonims.similary.knd.Contains(a.Name)).Value?.ToString() ?? "";

                        //положить knd par.E в переменную kind
                        //положить cat par.E в переменную cat
                        var kind = knd;
                        // The new parent's id is offset from the control's id, so control 42 gets
                        // parent 100000042.
                        var maxNumN = item.id + 100000000;

                        item.parentId = maxNumN;
                        item.name = kind.ToUpper();
                        var knName = isNavigation ? NavigationName(item, model.sinonims, config.navigation) : NavigationName(item, model.sinonims, config.device);

                        // A navigation parent takes the control's type and a new list of its
                        // grids; a device parent is a group with no grids. Both get parentId 0.
                        var kn = new Mesh()
                        {
                            id = maxNumN,
                            parentId = 0,
                            name = knName,
                            type = isNavigation ? item.type : "group",
                            levelId = item.levelId,

                            properties = item.properties,
                            grids = isNavigation && item.grids != null ? new(item.grids) : null,
                            materialId = item.materialId
                        };
                        model.meshes.Add(kn);

                        if (isNavigation)
                        {
                            // A navigation control is replaced by its new mesh, while a device
                            // control stays on as its child.
                            model.meshes.RemoveAll(a => a.id == item.id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop goes on to the next control, which may be
                    // left half changed.
                    logger.Error(ex, "Ошибка нумерации и определения контрола");
                }
            }
        }
    }
}
