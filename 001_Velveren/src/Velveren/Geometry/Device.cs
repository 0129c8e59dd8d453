/*
 * Plain data types for devices: Device holds an id, a Guid, a name and string fields; DeviceNode
 * adds parent, relation-style and model ids for a flat parent-id list, while DeviceNestedNode
 * holds its children directly to form a tree, and both can carry an optional DaliId.
 */
using System;
using System.Collections.Generic;

namespace Velveren.Geometry
{
    public class Device
    {
        public int Id { get; set; }
        public Guid UId { get; set; }

        public string Name { get; set; }
        public List<string> Fields { get; set; }

        public Device() { }

        public Device(int id, 
            Guid uid, 
            string name, 
            List<string> fields)
        {
            Id=id;
            UId = uid;
            Name = name;
            // The caller's list is stored by reference, so later changes to that list show through
            // Fields.
            Fields=fields;
        }

    }


    /// <summary>
    /// Every member is nullable so a partly known DaliId can be held; the constructor fills only
    /// the three integers and always leaves Room null.
    /// </summary>
    public struct DaliId
    {
        public int? Cab { get; set; }
        public int? Lin { get; set; }
        public int? Dev { get; set; }
        public string? Room { get; set; }


        public DaliId(int? cab = null, int? lin = null, int? dev = null)
        {
            Cab = cab;
            Lin = lin;
            Dev = dev;
            Room = null;
        }
    }
    public partial class DeviceNode : Device
    {
        public int ParentId { get; set; }
        public int RelationStyleId { get; set; }
        public int ModelId { get; set; }
        /// <summary>
        /// Kept apart from Dali.Room; nothing in these types copies one into the other.
        /// </summary>
        public string? Room { get; set; }

        public DaliId? Dali { get; set; }
        public DeviceNode(
            int id,
            Guid uid,
            string name,
            List<string> fields,
            int parentId, 
            int relationStyleId, 
            int modelId)
        {
            Id = id;
            UId = uid;
            Name = name;
            Fields = fields;
            ParentId = parentId;
            RelationStyleId = relationStyleId;
            ModelId = modelId;
            // Dali stays null until a caller assigns one after construction.
            Dali = null;
        }

    }

    public class DeviceNestedNode : Device
    {
        /// <summary>
        /// Starts as an empty list so children can be added without a null check.
        /// </summary>
        public List<DeviceNestedNode> Children { get; set; } = new List<DeviceNestedNode>();
        public DaliId? Dali { get; set; }


        /// <summary>
        /// UId is not set by this constructor and keeps its default value.
        /// </summary>
        public DeviceNestedNode(int id,
            string name,
            List<string> fields)
        {
            Id = id;
            Name = name;
            Fields = fields;
            Dali = null;
        }

    }
}
