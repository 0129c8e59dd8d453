/*
 * Wraps a Renga layered material, exposing its name, ids and base layer, and copies its layers
 * into MaterialLayer wrappers once, at construction.
 */
using NLog;
using Renga;
using System.Collections.Generic;

namespace Velveren.Import.Renga
{
    class LayeredMaterial
    {
        readonly ILayeredMaterial layeredMaterial;
        List<MaterialLayer> _Layers;

        public int BaseLayerIndex { get { return this.layeredMaterial.BaseLayerIndex; } }
        public string Name { get { return this.layeredMaterial.Name; } }
        public int Id { get { return this.layeredMaterial.Id; } }
        /// <summary>
        /// Fetches the id group pair from Renga on every read.
        /// </summary>
        public int LayeredMaterialIdGroupPairId { get { return this.layeredMaterial.GetIdGroupPair().Id; } }

        /// <summary>
        /// Returns the list built in the constructor, so layers added in Renga later do not appear,
        /// and edits to this list do not reach Renga.
        /// </summary>
        public List<MaterialLayer> Layers 
        { 
            get 
            { 
                return _Layers; 
            }
        }

        /// <summary>
        /// Reads the material id of the layer at the base layer index.
        /// </summary>
        public int BaseMaterialId
        {
            get 
            {
                // Reads the layer from Renga directly, not from the cached list.
                var baseLayer = this.layeredMaterial.Layers.Get(BaseLayerIndex);
                return baseLayer.Material.Id;
            }
        }

        public LayeredMaterial(ILayeredMaterial ilm)
        {
            this.layeredMaterial = ilm;
            _Layers = this.GatherLayers();
            var idGroupPair = this.layeredMaterial.GetIdGroupPair();
        }

        /// <summary>
        /// Builds a fresh list on each call; calling it does not update the cached Layers.
        /// </summary>
        public List<MaterialLayer> GatherLayers()
        {
            var list = new List<MaterialLayer>();
            for (int i = 0; i < this.layeredMaterial.Layers.Count; i++)
            {
                var mlayer = new MaterialLayer(this.layeredMaterial.Layers.Get(i));
                list.Add(mlayer);
            }
            return list;
        }

    }

}
