/*
 * Builds a flat list of device nodes from meshes and routes, then answers tree queries over it. In
 * that list each node names its parent through ParentId, and a ParentId of 0 marks a root. The
 * constructor joins each mesh to the routes that end at it, passing each route's source id and
 * style into the node. The path, connection and removal methods walk the parent links by scanning
 * deviceNodes linearly. CalcAgregate appends two summary rows and first removes any earlier ones,
 * so it can be called repeatedly.
 */
using NLog;

namespace Velveren.Geometry
{
    public class DeviceTree
    {
        /// <summary>
        /// Public and mutable; the constructor and SortByDFS assign a new list, so a reference
        /// taken earlier can stop reflecting the tree.
        /// </summary>
        public List<DeviceNode> deviceNodes = new();
        public List<string> ColumnHeaders = new() { };
        public DeviceTree() { }

        public DeviceTree(List<Mesh> meshes, List<Route> routes, Func<Mesh, List<string>> columnAppend)
        {
            List<Device> devices = new List<Device>(meshes.Count);
            List<ElLine> lines = new List<ElLine>(routes.Count);

            foreach (var node in meshes)
            {
                // A null columnAppend gives every device an empty field list instead of throwing.
                List<string> fields = columnAppend == null ?
                    new List<string>() :
                    columnAppend(node);

                devices.Add(new(
                    node.id,
                    node.uid,
                    node.name,
                    fields));
            }

            foreach (var route in routes)
            {
                lines.Add(new (route.Style, route.SourceId, route.TargetId));
            }

            // This is a left outer join on device Id equal to route TargetId. A device with two
            // incoming routes yields two nodes sharing one Id. A device with none yields one node
            // with source id 0 and style 0.
            deviceNodes = devices
                .GroupJoin(lines,
                    p1 => p1.Id,
                    p2 => p2.TargetId,
                    (p1, dl) => new
                    {
                        p1,
                        dl
                    })
                .SelectMany(a => a.dl.DefaultIfEmpty(), (a, line) =>
                new DeviceNode(
                    a.p1.Id,
                    a.p1.UId,
                    a.p1.Name,
                    a.p1.Fields,
                    line?.SourceId ?? 0,
                    line?.Style ?? 0,
                    0))
                .ToList();
        }

        public void AddNode(DeviceNode dn)
        {
            deviceNodes.Add(dn);
        }

        /// <summary>
        /// Returns the largest Fields count, skipping null nodes and null field lists; an empty
        /// list gives 0.
        /// </summary>
        private int MaxFieldsCount()
        {
            int fieldsCount = 0;
            foreach (var node in deviceNodes)
            {
                if(node?.Fields?.Count > fieldsCount) fieldsCount = node.Fields.Count;
            }
            return fieldsCount;
        }

        public void CalcAgregate()
        {
            if (deviceNodes.Count > 0)
            {
                // убираем существующий агрегат
                for (int i = deviceNodes.Count - 1; i >= 0; i--)
                {
                    // Only the old summary rows (ids 10 and 11 with the all-zero Guid) are
                    // dropped; a mesh node with one of these ids stays.
                    if ((deviceNodes[i].Id == 10 || deviceNodes[i].Id == 11) && deviceNodes[i].UId == Guid.Empty)
                        deviceNodes.RemoveAt(i);
                }

                // The count is taken after the old summary rows are removed, so their fields are
                // not summed again.
                int fieldsCount = MaxFieldsCount();

                List<float?> agregate = new List<float?>();
                // Allocates at least two slots, so fields[0] below exists even when no node has
                // fields.
                for (int i = 0; i < (fieldsCount < 2 ? 2 : fieldsCount); i++)
                {
                    agregate.Add(0);
                }

                // Column i is summed across every node whose field i parses with float.TryParse
                // under the current culture. Fields that do not parse add nothing. For example,
                // rows ["A","2","5"] and ["B","1","x"] give sums [0,3,5]. After fields[0] is
                // overwritten, the output is ["Сумма","3","5"].
                foreach (var node in deviceNodes)
                {
                    for (int i = 0; i < node.Fields.Count; i++)
                    {
                        // При условии, если строка, состоящая из номеров, то попытаться агрегировать
                        if (float.TryParse(node.Fields[i], out float val))
                        {
                            agregate[i] += val;
                        }
                    }
                }

                // Строковое представление агрегата
                List<string> fields = agregate.Select(f => f is null ? "" : f.ToString()).ToList();
                // Replaces the first column's sum with the label, so column 0 is never reported as
                // a number.
                fields[0] = "Сумма";

                // Gives Guid.Empty, which the removal loop above matches to recognise these rows
                // on the next call.
                Guid _guid = new();

                DeviceNode node10 = new DeviceNode(
                    10, 
                    _guid, 
                    "Функции", 
                    new() { "Функции" }, 
                    0, 
                    0, 
                    0);

                // Passes 10, node10's id, in the same argument position where the constructor
                // passes a route's source id.
                DeviceNode node11 = new DeviceNode(
                    11, 
                    _guid,
                    "Сумма", 
                    fields, 
                    10, 
                    0, 
                    0);

                AddNode(node10);
                AddNode(node11);
            }
        }

        /// <summary>
        /// Returns the chain from the root down to nodeId, followed by all descendants in
        /// depth-first pre-order. nodeId itself appears once, at the end of the root part.
        /// </summary>
        public List<DeviceNode> GetPathFull(int nodeId)
        {
            List<DeviceNode> path = GetPathToRoot(nodeId);

            path.AddRange(GetPathToLeaf(nodeId));
            return path;
        }
        public List<DeviceNode> GetPathToRoot(int nodeId)
        {
            List<DeviceNode> path = new List<DeviceNode>();
            // When several nodes share an Id, only the first one in the list is followed.
            var currentNode = deviceNodes.FirstOrDefault(node => node.Id == nodeId);

            while (currentNode != null)
            {
                // Inserting at the front puts the root first. The walk stops when no node has the
                // current ParentId, for example 0.
                path.Insert(0, currentNode);
                currentNode = deviceNodes.FirstOrDefault(node => node.Id == currentNode.ParentId);
            }
            return path;
        }
        public List<DeviceNode> GetPathToLeaf(int nodeId)
        {
            List<DeviceNode> path = new List<DeviceNode>();
            GetDescendantsRecursive(nodeId, path);

            return path;
        }
        /// <summary>
        /// Depth-first pre-order: each child is added before its own subtree, and siblings keep
        /// their list order.
        /// </summary>
        private void GetDescendantsRecursive(int nodeId, List<DeviceNode> descendants)
        {
            var nodes = deviceNodes.Where(node => node.ParentId == nodeId).ToList();

            foreach (var node in nodes)
            {
                descendants.Add(node);
                GetDescendantsRecursive(node.Id, descendants);
            }
        }
        /// <summary>
        /// Emits one Route per parent-child link, with SourceId on the parent side. For a root path
        /// [1,4,9] and nodeId 9, it yields 1→4 and 4→9, then every link below 9.
        /// </summary>
        public List<Route> GetConnections(int nodeId)
        {
            var connections = new List<Route>();

            List<DeviceNode> path = GetPathToRoot(nodeId);
            for (int i = 0; i < path.Count - 1; i++)
            {
                connections.Add(new Route
                {
                    SourceId = path[i].Id,
                    TargetId = path[i + 1].Id
                });
            }

            GetConnectionsRecursive(nodeId, connections);

            return connections;
        }
        private void GetConnectionsRecursive(int nodeId, List<Route> connections)
        {
            var node = deviceNodes.FirstOrDefault(n => n.Id == nodeId);
            // If nodeId has no node, no descendant links are added, even when children point to
            // that id.
            if (node != null)
            {
                foreach (var c in deviceNodes.Where(n => n.ParentId == nodeId))
                {
                    connections.Add(new Route
                    {
                        SourceId = node.Id,
                        TargetId = c.Id
                    });

                    GetConnectionsRecursive(c.Id, connections);
                }
            }
        }
        /// <summary>
        /// Each removed node's children are re-attached to its parent. For the chain 1←4←9,
        /// removing 4 makes 9's parent 1. Only the first node with a given id is removed per listed
        /// id.
        /// </summary>
        public void RemoveNodes(List<int> nodeIds)
        {
            foreach (var nodeId in nodeIds)
            {
                var nodeToRemove = deviceNodes.FirstOrDefault(node => node.Id == nodeId);
                if (nodeToRemove != null)
                {
                    int parentId = nodeToRemove.ParentId;

                    // Обновляем parentId дочерних узлов на parentId удаляемого узла
                    var childNodes = deviceNodes.Where(node => node.ParentId == nodeId).ToList();
                    foreach (var childNode in childNodes)
                        childNode.ParentId = parentId;

                    deviceNodes.Remove(nodeToRemove);
                }
            }

        }
        /// <summary>
        /// Rebuilds deviceNodes in depth-first pre-order starting from roots with ParentId 0. Roots
        /// and siblings are ordered by Fields[0] with the default string comparer. Nodes whose
        /// parent chain never reaches such a root are not placed in the result.
        /// </summary>
        public void SortByDFS(List<string> orderByField)
        {
            List<DeviceNode> sortedList = new List<DeviceNode>();
            var rootNodes = deviceNodes
                .Where(node => node.ParentId == 0)
                .OrderBy(a => a.Fields[0])
                .ToList();

            Stack<DeviceNode> stack = new Stack<DeviceNode>();
            // Ascending lists are reversed before pushing, so the smallest item is popped and
            // emitted first.
            rootNodes.Reverse();
            foreach (var rootNode in rootNodes)
                stack.Push(rootNode);

            while (stack.Count > 0)
            {
                var currentNode = stack.Pop();
                sortedList.Add(currentNode);

                var childNodes = deviceNodes
                    .Where(n => n.ParentId == currentNode.Id)
                    .OrderBy(a => a.Fields[0])
                    .ToList();
                childNodes.Reverse();
                foreach (var childNode in childNodes)
                    stack.Push(childNode);
            }

            deviceNodes = sortedList;
        }

        /// <summary>
        /// Builds a nested node tree recursively and copies Dali. Children are found by scanning
        /// every dictionary value for a matching ParentId.
        /// </summary>
        private DeviceNestedNode CreateNestedNode(DeviceNode node, Dictionary<int, DeviceNode> nodesById)
        {
            var nestedNode = new DeviceNestedNode(node.Id, node.Name, node.Fields)
            {
                Dali = node.Dali
            };

            var children = nodesById.Where(n => n.Value.ParentId == node.Id)
                .Select(n => n.Value);

            nestedNode.Children.AddRange(children.Select(child => CreateNestedNode(child, nodesById)));

            return nestedNode;
        }
    }
    
    /// <summary>
    /// Carries the style, source id and target id of one route for the join in the DeviceTree
    /// constructor.
    /// </summary>
    public class ElLine
    {
        public int Style { get; set; }

        public int SourceId { get; set; }

        public int TargetId { get; set; }

        public ElLine(int style, int sourceId, int targetId)
        {
            Style = style;
            SourceId = sourceId;
            TargetId = targetId;
        }
    }
}
