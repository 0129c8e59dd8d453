/*
 * Decides whether port connections ("hops") can be restored after an object is replaced, and
 * gathers the project's line styles and style property values for that replacement. The two
 * preflight methods read a port on each end through IEntityWithPorts and check its available
 * system categories against the connection's category. They return a Russian warning text when a
 * check fails. The line-style readers turn occupied-port categories, route-group categories or the
 * object type into group keys via LineStyleGroup. AddLineStyleIfGroup then filters the electrical,
 * pipe and duct style collections by those keys. The style helpers all resolve their collection
 * through TryGetStyleCollection, which knows six object types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renga;
using RenteVo.Generator.Infrastructure;

namespace RenteVo.Generator.Features
{
    internal static partial class ObjectReplaceService
    {
        /// <summary>
        /// Returns null when the hop needs no warning, otherwise the first failing check in this
        /// order: neighbour has no ports, neighbour port index is invalid, target port rejects the
        /// category, neighbour port rejects the category.
        /// </summary>
        private static string BuildHopPreflightWarning(
            IModelObjectCollection objects,
            PortInfo src,
            int mappedTargetIndex,
            List<PortInfo> targetPorts,
            int targetObjectId,
            IProject project,
            SystemCategory? categoryOverride = null)
        {
            // An unoccupied port or one with no neighbour id has nothing to reconnect, so there is
            // nothing to warn about.
            if (!src.Occupied || src.OtherObjectId <= 0)
                return null;

            var category = categoryOverride ?? src.Category;
            // Without an explicit override, the category of the port's system style is looked up
            // and used in place of the port's own category.
            if (!categoryOverride.HasValue
                && src.SystemStyleId > 0
                && project != null)
            {
                EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, src.SystemStyleId, out category);
            }

            if (!(objects.GetById(src.OtherObjectId) is IEntityWithPorts otherComposite))
                return $"сосед id {src.OtherObjectId} без портов — трасса не восстановится";
            // Bounds are checked before GetByIndex so an out-of-range index gives a warning rather
            // than relying on the catch below.
            if (src.OtherPortIndex < 0 || src.OtherPortIndex >= otherComposite.Count)
                return $"сосед id {src.OtherObjectId}: порт не найден — трасса не восстановится";

            IPort otherPort = null;
            // Any exception from the port lookup is swallowed; the null check that follows reports
            // it as a missing port.
            try { otherPort = otherComposite.GetByIndex(src.OtherPortIndex); } catch { }
            if (otherPort == null)
                return $"сосед id {src.OtherObjectId}: порт не найден — трасса не восстановится";

            IPort destPort = null;
            // The target port is only fetched for a positive object id and an in-range mapped
            // index; otherwise destPort stays null and the target check is skipped.
            if (targetObjectId > 0
                && objects.GetById(targetObjectId) is IEntityWithPorts tgtPw
                && mappedTargetIndex >= 0
                && mappedTargetIndex < tgtPw.Count)
            {
                try { destPort = tgtPw.GetByIndex(mappedTargetIndex); } catch { }
            }

            // A port whose list of available categories is empty is treated as accepting any
            // category; only ports with a non-empty list are tested.
            if (destPort != null
                && EngineeringRouteTwoPortHelper.ReadPortAvailableSystemCategories(destPort).Length > 0
                && !EngineeringRouteTwoPortHelper.PortAcceptsCategory(destPort, category))
            {
                // The port name comes from targetPorts by index, falling back to the index itself,
                // e.g. mapped index 3 with no match prints «3».
                string tn = targetPorts.Find(p => p.Index == mappedTargetIndex)?.Name ?? mappedTargetIndex.ToString();
                return $"порт цели «{tn}» не принимает категорию {FormatCategory(category)}";
            }

            // Runs after the target check, so when both ports reject the category only the target
            // warning is returned.
            if (EngineeringRouteTwoPortHelper.ReadPortAvailableSystemCategories(otherPort).Length > 0
                && !EngineeringRouteTwoPortHelper.PortAcceptsCategory(otherPort, category))
            {
                return $"сосед id {src.OtherObjectId}, порт «{otherPort.Name}» не принимает категорию {FormatCategory(category)}";
            }

            return null;
        }

        /// <summary>
        /// Checks an explicit from/to port pair against one given category; returns true with a
        /// null warning when both ports exist and accept it, otherwise false with a Russian
        /// message.
        /// </summary>
        private static bool PreflightHop(
            IModelObjectCollection objects,
            int fromId,
            int fromPort,
            int toId,
            int toPort,
            SystemCategory category,
            out string warning)
        {
            warning = null;
            // The null-conditional makes a null collection fail the pattern just like an object
            // without ports, so both cases share this warning.
            if (!(objects?.GetById(fromId) is IEntityWithPorts fw) ||
                !(objects?.GetById(toId) is IEntityWithPorts tw))
            {
                warning = $"Нет портов у {fromId} или {toId}.";
                return false;
            }

            // Only the upper bound is checked here.
            if (fromPort >= fw.Count || toPort >= tw.Count)
            {
                warning = "Индекс порта вне диапазона.";
                return false;
            }

            IPort fp = null, tp = null;
            try { fp = fw.GetByIndex(fromPort); } catch { }
            try { tp = tw.GetByIndex(toPort); } catch { }

            if (fp == null || tp == null)
            {
                warning = "Порт не найден.";
                return false;
            }

            // As above, an empty category list means the port is unrestricted.
            int[] fromAvailable = EngineeringRouteTwoPortHelper.ReadPortAvailableSystemCategories(fp);
            int[] toAvailable = EngineeringRouteTwoPortHelper.ReadPortAvailableSystemCategories(tp);
            if (fromAvailable.Length > 0
                && !EngineeringRouteTwoPortHelper.PortAcceptsCategory(fp, category))
            {
                warning = $"порт {fromId}:{fromPort} не принимает категорию {FormatCategory(category)}";
                return false;
            }
            // The from port is checked first, so its message wins when both ports reject the
            // category.
            if (toAvailable.Length > 0
                && !EngineeringRouteTwoPortHelper.PortAcceptsCategory(tp, category))
            {
                warning = $"сосед id {toId}, порт {toPort} не принимает категорию {FormatCategory(category)}";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Yields an empty list when the style's property container cannot be resolved, so callers
        /// do not need a null check for that case.
        /// </summary>
        private static List<(Guid key, string value)> SnapshotStyleProperties(IProject project, Guid objectType, int styleId)
        {
            IPropertyContainer styleProps = StylePropertyContainer(project, objectType, styleId);
            return styleProps == null
                ? new List<(Guid, string)>()
                : RengaPropertyHelper.SnapshotWritablePropertyValues(styleProps);
        }

        /// <summary>
        /// Returns null for an unknown object type, a non-positive style id, a missing style or any
        /// exception. It tries a direct cast first and then asks the style for the
        /// IPropertyContainer interface by name.
        /// </summary>
        private static IPropertyContainer StylePropertyContainer(IProject project, Guid objectType, int styleId)
        {
            if (!TryGetStyleCollection(project, objectType, out IEntityCollection styles) || styles == null || styleId <= 0)
                return null;
            try
            {
                IEntity style = styles.GetById(styleId);
                if (style == null)
                    return null;
                if (style is IPropertyContainer directPc)
                    return directPc;
                return style.GetInterfaceByName("IPropertyContainer") as IPropertyContainer;
            }
            catch { return null; }
        }

        /// <summary>
        /// Selects the project's style collection by late-bound property access for six object
        /// types. Any other type leaves styles null and returns false. A binding failure is caught
        /// and also returns false.
        /// </summary>
        private static bool TryGetStyleCollection(IProject project, Guid objectType, out IEntityCollection styles)
        {
            styles = null;
            if (project == null)
                return false;
            try
            {
                if (objectType == EntityTypes.LightingFixture)
                    styles = ((dynamic)project).LightingFixtureStyles;
                else if (objectType == EntityTypes.WiringAccessory)
                    styles = ((dynamic)project).WiringAccessoryStyles;
                else if (objectType == EntityTypes.Equipment)
                    styles = ((dynamic)project).EquipmentStyles;
                else if (objectType == EntityTypes.PlumbingFixture)
                    styles = ((dynamic)project).PlumbingFixtureStyles;
                else if (objectType == EntityTypes.ElectricDistributionBoard)
                    styles = ((dynamic)project).ElectricDistributionBoardStyles;
                else if (objectType == EntityTypes.MechanicalEquipment)
                    styles = ((dynamic)project).MechanicalEquipmentStyles;
                return styles != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null whenever the style collection or the style itself cannot be found,
        /// including on exceptions.
        /// </summary>
        private static string ResolveStyleName(IProject project, Guid objectType, int styleId)
        {
            if (!TryGetStyleCollection(project, objectType, out IEntityCollection styles) || styles == null || styleId <= 0)
                return null;
            try
            {
                IEntity st = styles.GetById(styleId);
                return st?.Name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds one set of line-style groups for all buckets together and then returns the
        /// matching styles from the electrical, pipe and duct collections.
        /// </summary>
        private static List<object> ReadLineStylesForBuckets(
            IProject project,
            List<KeyValuePair<(Guid, int), List<int>>> orderedBuckets,
            IModelObjectCollection objects)
        {
            var result = new List<object>();
            if (project == null)
                return result;

            var groups = new HashSet<string>(StringComparer.Ordinal);
            foreach (var bucket in orderedBuckets)
            {
                foreach (int id in bucket.Value)
                {
                    foreach (PortInfo port in ReadPorts(objects, id, project))
                    {
                        if (port.Occupied)
                            groups.Add(LineStyleGroup((int)port.Category));
                    }
                }

                // Because groups is shared across buckets, the object-type fallback is only added
                // while no bucket so far has produced a group.
                if (groups.Count == 0)
                    groups.Add(LineStyleGroupForObjectType(bucket.Key.Item1));
            }

            // Each collection is read in its own try so that a failing or absent collection does
            // not stop the others from being added.
            try { AddLineStyleIfGroup(project.ElectricalCircuitLineStyles, "electrical", groups, result); } catch { }
            try { AddLineStyleIfGroup((object)((dynamic)project).PipeStyles, "pipe", groups, result); } catch { }
            try { AddLineStyleIfGroup((object)((dynamic)project).DuctStyles, "duct", groups, result); } catch { }

            return result;
        }

        /// <summary>
        /// Reads category and targetSystemStyleId from each route group by late binding. A positive
        /// style id lets the system style's category take precedence, and items that lack these
        /// members are skipped by the catch.
        /// </summary>
        private static List<object> ReadLineStylesForRouteGroups(
            IProject project,
            List<object> routeGroups)
        {
            var groups = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in routeGroups ?? new List<object>())
            {
                try
                {
                    dynamic d = item;
                    SystemCategory cat = (SystemCategory)(int)d.category;
                    int route2ComposedId = (int)d.targetSystemStyleId;
                    if (route2ComposedId > 0)
                        EngineeringRouteTwoPortHelper.TryGetSystemStyleCategory(project, route2ComposedId, out cat);
                    groups.Add(LineStyleGroup((int)cat));
                }
                catch { }
            }

            // With no usable route group, electrical line styles are offered by default.
            if (groups.Count == 0)
                groups.Add("electrical");

            var result = new List<object>();
            try { AddLineStyleIfGroup(project.ElectricalCircuitLineStyles, "electrical", groups, result); } catch { }
            try { AddLineStyleIfGroup((object)((dynamic)project).PipeStyles, "pipe", groups, result); } catch { }
            try { AddLineStyleIfGroup((object)((dynamic)project).DuctStyles, "duct", groups, result); } catch { }

            return result;
        }

        /// <summary>
        /// Single-object variant: groups come from the source ports, or from the object type when
        /// none are occupied.
        /// </summary>
        private static List<object> ReadLineStyles(IProject project, Guid objectType, List<PortInfo> sourcePorts)
        {
            var result = new List<object>();
            if (project == null)
                return result;

            HashSet<string> groups = ResolveLineStyleGroups(objectType, sourcePorts);

            try { AddLineStyleIfGroup(project.ElectricalCircuitLineStyles, "electrical", groups, result); } catch { }
            try { AddLineStyleIfGroup((object)((dynamic)project).PipeStyles, "pipe", groups, result); } catch { }
            try { AddLineStyleIfGroup((object)((dynamic)project).DuctStyles, "duct", groups, result); } catch { }
            return result;
        }

        /// <summary>
        /// Only occupied ports contribute, so an object with all ports free falls back to the group
        /// for its object type.
        /// </summary>
        private static HashSet<string> ResolveLineStyleGroups(Guid objectType, List<PortInfo> sourcePorts)
        {
            var groups = new HashSet<string>(StringComparer.Ordinal);
            if (sourcePorts != null)
            {
                foreach (var port in sourcePorts)
                {
                    if (port.Occupied)
                        groups.Add(LineStyleGroup((int)port.Category));
                }
            }

            if (groups.Count == 0)
                groups.Add(LineStyleGroupForObjectType(objectType));

            return groups;
        }
    }
}
