/*
 * Data shapes for a device graph: a GraphDto holds nodes and edges, each node carries its ports,
 * and each edge names a source and a target by integer id. Nodes, Edges and Ports start as empty
 * lists so callers can add to them without null checks, while both ObjectIds lists have no
 * initializer and stay null until assigned.
 */
using System.Collections.Generic;

namespace RenteVo.ObjectManager.Model
{
    /// <summary>
    /// Граф устройств: узлы и рёбра-маршруты
    /// </summary>
    class GraphDto
    {
        public string Scope { get; set; }
        public List<GraphNodeDto> Nodes { get; set; } = new List<GraphNodeDto>();
        public List<GraphEdgeDto> Edges { get; set; } = new List<GraphEdgeDto>();
    }

    class GraphNodeDto
    {
        public int Id { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Cab, Lin and Grp are strings here, unlike the integer cabinet and line fields in the
        /// other model types.
        /// </summary>
        public string Cab { get; set; }
        public string Lin { get; set; }
        public string Grp { get; set; }
        public string Type { get; set; }
        public int Level { get; set; }
        public List<int> ObjectIds { get; set; }
        public List<GraphPortDto> Ports { get; set; } = new List<GraphPortDto>();
    }

    class GraphPortDto
    {
        public int Index { get; set; }
        /// <summary>
        /// Direction is an int on a port but a string on GraphEdgeDto; the edge keeps its integer
        /// port directions in SourceDir and TargetDir.
        /// </summary>
        public int Direction { get; set; }
        public string Name { get; set; }
    }

    class GraphEdgeDto
    {
        public int Source { get; set; }
        public int Target { get; set; }
        public int RouteId { get; set; }
        public string Direction { get; set; }
        public string SourcePortName { get; set; }
        public string TargetPortName { get; set; }
        public string Issue { get; set; }
        public List<int> ObjectIds { get; set; }
        /// <summary>
        /// Port indexes and directions default to -1 rather than 0, so an edge with no resolved
        /// port stays distinguishable from one using port index 0.
        /// </summary>
        public int SourcePort { get; set; } = -1;
        public int TargetPort { get; set; } = -1;
        public int SourceDir { get; set; } = -1;
        public int TargetDir { get; set; } = -1;
    }
}
