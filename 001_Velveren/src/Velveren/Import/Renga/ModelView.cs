/*
 * Wraps a Renga model view to toggle and query object visibility by object id and to reach its 3D
 * view parameters.
 */
using Renga;
using System.Collections.Generic;

namespace Velveren.Import.Renga
{
    public class ModelView
    {
        readonly IModelView _mv;
        public ModelView(object mv) 
        {
            this._mv = mv as global::Renga.IModelView;
        }

        public View3DParams View3DParams
        {
            get 
            {
                return new View3DParams(this._mv as global::Renga.IView3DParams);
            }
        }

        public void ShowObjectsByIds(List<int> ids, bool visible) 
        {
           // ids must not be null; the whole list goes to Renga in one call as an array.
           this._mv.SetObjectsVisibility(ids.ToArray(), visible);
        }

        public bool IsObjectVisible(int id)
        {
            return this._mv.IsObjectVisible(id);
        }


    }
}
