/*
 * Defines private data holders and two style-collecting helpers for the partial
 * ObjectReplaceService class. The holders carry object snapshots, placements, connection graph
 * edges, port details, route groups and beam move plans. Both helpers walk any collection through
 * dynamic calls to Count and GetByIndex. For each usable item they append an anonymous entry with
 * id, name and groupName to the caller's state result list, but only when the group is listed in
 * the state's groups set.
 */
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenteVo.Generator.Features
{
    internal static partial class ObjectReplaceService
    {
        /// <summary>
        /// Keeps an origin with X and Z axis vectors and has no Y axis field.
        /// </summary>
        private sealed class PlacementSnapshot
        {
            public Point3D Origin;
            public Vector3D AxisX;
            public Vector3D AxisZ;
        }

        private struct IdCollectState
        {
            public HashSet<int> seen;
            public List<object> result;
        }

        private struct GroupCollectState
        {
            public HashSet<string> groups;
            public List<object> result;
        }

        private sealed class ObjectSnapshot
        {
            public int ObjectId;
            public Guid ObjectType;
            public int StyleId;
            public int HostObjectId;
            public int LevelId;
            public bool Hosted;
            public PlacementSnapshot Placement;
            /// <summary>
            /// Both property lists start empty, so entries can be appended without a null check.
            /// </summary>
            public List<(Guid Definition, string Value)> Properties = new List<(Guid, string)>();
            public List<(Guid Definition, string Value)> StyleProperties = new List<(Guid, string)>();
            public int TargetStyleId;
            public Guid TargetType;
        }

        private sealed class GraphEdge
        {
            public int RouteId;
            public int FromId;
            public int FromPort;
            public int ToId;
            public int ToPort;
            public int SystemStyleId;
            public int LineStyleId;
            public SystemCategory Category;
        }

        private struct UniqueStyleCollectState
        {
            public HashSet<string> groups;
            public List<object> result;
        }

        private struct StyleCollectState
        {
            public HashSet<string> groups;
            public List<object> result;
        }

        private sealed class BeamCenterPlan
        {
            public int ObjectId;
            public ILevelObject LevelObject;
            public Vector3D LocalMove;
        }

        private sealed class BeamBaseline
        {
            public ICurve3D Curve;
            public IPlacement3D LocalPlacement;
        }

        private sealed class PortInfo
        {
            public int Index;
            public string Name;
            public FlowDirectionType Direction;
            public bool Occupied;
            public int RouteId;
            public int OtherObjectId;
            public int OtherPortIndex;
            public int SystemStyleId;
            public SystemCategory Category;
        }

        private sealed class RouteGroup
        {
            public int SystemStyleId;
            public int Category;
            public string CategoryName;
            public string StyleName;
            public List<int> RouteIds = new List<int>();
        }

        /// <summary>
        /// Adds every style with a positive Id from the collection and keeps duplicates. For items
        /// with Ids 5, 0 and 5 it adds two entries for 5 and none for 0.
        /// </summary>
        private static void CollectStyles(object collection, string group, ref StyleCollectState state)
        {
            // The groups set works as a filter, so a group not in it leaves result untouched.
            if (collection == null || !state.groups.Contains(group)) return;
            try
            {
                dynamic list = collection;
                int count = list.Count;
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        dynamic item = list.GetByIndex(i);
                        // A null item is skipped before its Id is read.
                        if (item == null) continue;
                        int styleId = item.Id;
                        if (styleId <= 0) continue;
                        // A null Name is replaced by the fixed prefix plus the id, so Id 7 gives a
                        // name ending in "7".
                        string styleName = item.Name ?? "Стиль " + styleId.ToString();
                        state.result.Add(new {
                            id = styleId,
                            name = styleName,
                            groupName = group
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Works like CollectStyles but adds each Id at most once across the whole result list,
        /// including entries added by earlier calls with the same state.
        /// </summary>
        private static void CollectUniqueStyles(object collection, string group, ref UniqueStyleCollectState state)
        {
            if (collection == null || !state.groups.Contains(group)) return;
            try
            {
                dynamic list = collection;
                // Count is read again on every pass, not cached before the loop.
                for (int i = 0; i < (int)list.Count; i++)
                {
                    try
                    {
                        // There is no null check here, so a null item fails on the Id read and is
                        // dropped by the inner catch.
                        dynamic item = list.GetByIndex(i);
                        int id = (int)item.Id;
                        if (id <= 0) continue;
                        // This is a linear scan of the result list, so for Ids 5, 0 and 5 only one
                        // entry for 5 is added, and an Id already added by an earlier group is
                        // skipped too.
                        if (state.result.Any(entry => (int)((dynamic)entry).id == id)) continue;
                        string name = (string)item.Name ?? $"Стиль {id}";
                        state.result.Add(new {
                            id,
                            name,
                            groupName = group
                        });
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
