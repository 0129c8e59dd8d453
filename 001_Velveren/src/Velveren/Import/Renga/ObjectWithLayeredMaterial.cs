/*
 * Wraps a Renga object that may have a layered material and reports whether it has one, which
 * material id it uses, and its layers as Layer wrappers.
 */
using NLog;
using Renga;
using System.Collections.Generic;

namespace Velveren.Import.Renga
{
    class ObjectWithLayeredMaterial
    {
        readonly private IObjectWithLayeredMaterial iowlm;


        public bool HasLayeredMaterial {
            get { 
                // A null wrapped object reads as having no layered material instead of throwing;
                // LayeredMaterialId has no such guard.
                if(this.iowlm == null)
                {
                    return false;
                }
                else
                {

                    return this.iowlm.HasLayeredMaterial();
                }
            }
        }

        public int LayeredMaterialId { get { return this.iowlm.LayeredMaterialId; } }


        public ObjectWithLayeredMaterial(IObjectWithLayeredMaterial iowlm)
        {
            this.iowlm = iowlm;
        }

        private List<Layer> GetLayers()
        {
            var lc = this.iowlm.GetLayers();
            // The capacity comes from the Renga count, and each layer is fetched by index in
            // order.
            var layers = new List<Layer>(lc.Count);
            for (int i = 0; i < lc.Count; i++)
            {
                var item = lc.Get(i);
                layers.Add(new Layer(item));
            }
            return layers;
        }

    }
}
