/*
 * Wraps a Renga layer and exposes only its material id, read live from Renga on each access.
 */
using NLog;
using Renga;

namespace Velveren.Import.Renga
{
    class Layer

    {

        private global::Renga.ILayer _layer;

        public int MaterialId {

            get { return this._layer.MaterialId; }

        }



        public Layer(global::Renga.ILayer il)

        {

            this._layer = il;

        }


    }

}
