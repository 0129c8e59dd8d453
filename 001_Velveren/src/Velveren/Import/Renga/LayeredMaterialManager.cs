/*
 * Wraps a Renga layered material manager; each lookup by index returns a new LayeredMaterial,
 * which reads all its layers when created.
 */
using NLog;
using Renga;

namespace Velveren.Import.Renga
{
    class LayeredMaterialManager
    {
        ILayeredMaterialManager ilmm;


        public LayeredMaterial GetLayeredMaterial(int index)
        {
            return new LayeredMaterial(this.ilmm.GetLayeredMaterial(index));
        }


        public LayeredMaterialManager(ILayeredMaterialManager ilmm)
        {
            this.ilmm = ilmm;
        }
    }
}
