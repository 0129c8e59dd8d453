/*
 * Wraps a Renga material layer; each read of Material builds a new Material wrapper, whose
 * HasMaterial tells whether the layer has one.
 */
using Renga;

namespace Velveren.Import.Renga
{
    class MaterialLayer
    {
        private readonly IMaterialLayer layeredMaterial;

        public Material Material
        {
            get { return new Material(this.layeredMaterial.Material); }
        }


        public int Id { get { return this.layeredMaterial.Id;}  }


        public MaterialLayer(IMaterialLayer iml)
        {
            this.layeredMaterial = iml;
        }
    }
}
