/*
 * Wraps a Renga object with ports and turns its ports into Velveren Port records on the first
 * access to Ports, then returns that same list.
 */
using Velveren.Geometry;
using NLog;
using Renga;
using System.Collections.Generic;

namespace Velveren.Import.Renga
{
    class ObjectWithPorts
    {
        readonly IObjectWithPorts iowp;
        List<Velveren.Geometry.Port> _ports;

        public List<Velveren.Geometry.Port> Ports {
            get
            {   
                // Lazy build: the list is created only on the first read, so later port changes in
                // Renga are not seen.
                if(_ports == null)
                {
                    this.DefinePorts();
                }
                return _ports;
            }
            private set { }
        }

        public ObjectWithPorts(IObjectWithPorts iowp)
        {
            this.iowp = iowp;
        }

        private void DefinePorts ()
        {
            _ports = new List<Velveren.Geometry.Port>();
            // A null Renga object gives an empty list rather than null.
            if(this.iowp != null)
            {
                
                 _ports = new List<Velveren.Geometry.Port>();
                for (int i = 0; i < this.iowp.Count; i++)
                {
                    var type = this.iowp.GetByIndex(i);
                    // Null ports are skipped, but Index keeps the Renga position i, so indexes can
                    // have gaps.
                    if (type!= null)
                    {
                        Port port = new Port(type);
                        _ports.Add(new Velveren.Geometry.Port
                        {
                          Direction = (int)port.FlowDirection,
                          Name = port.Name,
                          Index = i
                        });
                    }
                };
            }
            
        }



    }

}
