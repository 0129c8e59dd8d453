using System.Collections.Generic;

namespace RenteVo.Generator
{
    /// <summary>
    /// The topology of a room's lighting chain: the rows of fixtures and the splices that feed
    /// them, each row tied to its splice by the splice's ordinal.
    /// </summary>
    public static class RoomTopologyPlanner
    {
        public sealed class Splice
        {
            /// <summary>Position of the splice along the trunk, from 0.</summary>
            public int Ordinal;
        }

        public sealed class Row
        {
            /// <summary>Ordinal of the splice that feeds the row.</summary>
            public int SpliceOrdinal;
        }
    }

    /// <summary>What the links of one chain share: the window, the model's objects, the feed, the chosen target port and the warnings.</summary>
    public sealed class ChainConnectionContext
    {
        public GeneratorWeb owner;
        public Renga.IModelObjectCollection modelObjects;
        public int feedObjectId;
        public int targetObjectId;
        public int targetPortIndex = -1;
        public int categoryValue;
        public List<string> warnings = new List<string>();
    }
}
