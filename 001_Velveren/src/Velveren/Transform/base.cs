/*
 * Holds the state shared by transforms. Callers set Model, Transform fills _modifiedModel and sets
 * Modified, and ModifiedModel returns the result.
 */
using Velveren.Common;
using Velveren.Geometry;
using NLog;
using System.Collections.Generic;

namespace Velveren.Transform
{
    public abstract class Base
    {
        protected List<Model> _modifiedModel;

        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        protected string configJson = "";
        protected string configFileName = "";


        public string Name { get; set; }
        public bool Modified { get; set; }

        public List<Model> Model { get; set; }

        public List<Model> ModifiedModel
        {
            get
            {
                // Models left with no meshes are dropped; read this only after Transform has set
                // _modifiedModel.
                return _modifiedModel.FindAll(p => p.meshes.Count > 0);
            }
        }

        public static bool needConfig = false;

        protected Base()
        {

        }

        public virtual bool Transform(string param)
        {
            return false;
        }
    }
}
