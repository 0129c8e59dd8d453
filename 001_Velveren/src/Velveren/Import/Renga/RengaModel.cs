/*
 * Wraps a Renga model and returns its object collection; an argument that is not an IModel leaves
 * the wrapped model null, and GetObjects then throws.
 */
using NLog;
using Renga;

namespace Velveren.Import.Renga
{
    public class RengaModel
    {
        private readonly IModel _model;

        public RengaModel(object model)
        {
            this._model = model as global::Renga.IModel;
        }

        public IModelObjectCollection GetObjects()
        {
            return this._model.GetObjects();
        }
    }
}
