/*
 * Works out which styles, categories and ports a route setup should use. Style lists arrive as
 * loosely typed entries, so StyleEntryValue reads their fields by name. The continuation, DALI and
 * port-category rules adjust the category, system style and line style passed by reference, and
 * the DALI and port-category rules add a warning only when none was set before. Prefer moves a
 * source or target port to a free one that fits the category, control-line and direction rules,
 * working on ChainPortSnapshot lists. The last connector options are kept as a deep copy for the
 * route command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velveren.Common;
using RenteVo.Generator.Features;
using RenteVo.Generator.Infrastructure;
using Newtonsoft.Json.Linq;
using Renga;

namespace RenteVo.Generator
{
    /// <summary>
    /// Styles and system categories the route options offer: system styles, line and splice
    /// styles, the DALI (data media) defaults and the ports preferred for the chosen category.
    /// </summary>
    public partial class GeneratorWeb : WebForm
    {
        /// <summary>
        /// Used as the fallback for categories that name no SystemCategory member and as the
        /// category forced by a DALI port choice.
        /// </summary>
        private const int DataMediaSystemCategory = 22;

        private static JToken StyleEntryValue(object entry, string name)
        {
            // Entries may be anonymous objects or JObjects. Serialising to JObject and matching
            // case-insensitively lets 'id' find an Id property, and any failure yields null.
            try { return JObject.FromObject(entry).GetValue(name, StringComparison.OrdinalIgnoreCase); }
            catch { return null; }
        }

        private static int StyleEntryId(object entry) => StyleEntryValue(entry, "id")?.Value<int?>() ?? 0;

        private static bool LooksDali(string name) =>
            !string.IsNullOrEmpty(name) && (name.IndexOf("dali", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("упр", StringComparison.OrdinalIgnoreCase) >= 0);

        private static bool StyleListEntryLooksDali(List<object> styles, int styleId)
        {
            var entry = styles?.FirstOrDefault(s => StyleEntryId(s) == styleId);
            return entry != null && LooksDali(StyleEntryValue(entry, "name")?.Value<string>());
        }

        /// <summary>The first style named as DALI (of the category when asked), 0 when none.</summary>
        private static int TryPickNamedDaliStyleId(List<object> styles, int category, bool matchCategory)
        {
            foreach (var s in styles ?? new List<object>())
            {
                if (!LooksDali(StyleEntryValue(s, "name")?.Value<string>())) continue;
                // Entries without a category read as 0, so with matchCategory they match only a
                // request for category 0.
                if (matchCategory && (StyleEntryValue(s, "category")?.Value<int?>() ?? 0) != category) continue;
                return StyleEntryId(s);
            }
            return 0;
        }

        private static Features.EngineeringRouteTwoPortHelper.ConnectionGroup ResolveConnectionGroup(SystemCategory category) =>
            EngineeringRouteTwoPortHelper.ResolveGroup(category);

        private static string ConnectionGroupKey(Features.EngineeringRouteTwoPortHelper.ConnectionGroup group) => group.ToString().ToLowerInvariant();

        /// <summary>The line style is kept when it belongs to the category's group (electrical, pipe, duct); else the group's first style, else 0.</summary>
        private static int EnsureLineStyleMatchesConnectionGroup(List<object> lineStyles, int lineStyleId, SystemCategory category)
        {
            // The group key is the lower-cased name of the category's connection group, compared
            // with each entry's group field.
            var key = ConnectionGroupKey(ResolveConnectionGroup(category));
            bool InGroup(object s) => string.Equals(StyleEntryValue(s, "group")?.Value<string>(), key, StringComparison.OrdinalIgnoreCase);
            // A null or empty list keeps the id unchanged, even 0. Otherwise a listed id of the
            // right group stays; for a pipe category with an electrical line style chosen, the
            // first pipe-group style is returned, or 0 when none exists.
            if (lineStyles == null || lineStyles.Count == 0) return lineStyleId;
            if (lineStyles.Any(s => StyleEntryId(s) == lineStyleId && InGroup(s))) return lineStyleId;
            var first = lineStyles.FirstOrDefault(InGroup);
            return first == null ? 0 : StyleEntryId(first);
        }

        /// <summary>The project's system styles: id, name, category.</summary>
        private static List<object> BuildEngineeringRouteSystemStyles(IProject project)
        {
            // Styles whose category cannot be read are left out; a style without a name gets a
            // fallback label ending in its id.
            var result = new List<object>();
            var entries = project?.SystemStyles;
            for (int i = 0; entries != null && i < entries.Count; i++)
            {
                var entry = entries.GetByIndex(i);
                if (entry == null) continue;
                int id = entry.Id;
                string name = entry.Name ?? "Система " + id;
                if (TryGetSystemStyleCategory(project, id, out var category))
                    result.Add(new { id, name, category = (int)category, categoryName = category.ToString() });
            }
            return result;
        }

        private static bool TryReadSystemStyle(IEntity entry, out int id, out string name, out SystemCategory category)
        {
            // The outputs are reset first, so a false result leaves id 0, name null and the
            // default category.
            id = 0;
            name = null;
            category = default;
            if (entry == null) return false;
            id = entry.Id;
            name = entry.Name ?? "Система " + id;
            return TrySystemStyleCategory(entry, out category);
        }

        private static bool TrySystemStyleCategory(IEntity entry, out SystemCategory category)
        {
            category = default;
            try
            {
                // The style interface is looked up by name, and the entry itself is used when that
                // returns null; any failure, such as a missing member, yields false.
                dynamic style = entry.GetInterfaceByName("ISystemStyle") ?? entry;
                category = (SystemCategory)(int)style.SystemCategory;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static IEntityCollection TryGetWiringAccessoryStyles(IProject project)
        {
            // Failures while reading the collection count as no collection.
            try { return project?.WiringAccessoryStyles; } catch { return null; }
        }

        private static int TryGetStyleCollectionCount(Func<int> count)
        {
            try { return count(); } catch { return 0; }
        }

        private static string BuildRouteStyleCacheKey(object modelId, int generation, int lineCount, int pipeCount, int ductCount, int wiringCount,
            int lineStyleId, int spliceStyleId, int systemStyleId) =>
            modelId == null ? null : string.Join("|", modelId, generation, lineCount, pipeCount, ductCount, wiringCount, lineStyleId, spliceStyleId, systemStyleId);

        /// <summary>Splice style names score by how clearly they name a splice (junction) box.</summary>
        private static bool TryScoreSpliceStyleName(string name, out int score)
        {
            score = 0;
            if (string.IsNullOrWhiteSpace(name)) return false;
            var n = name.ToLowerInvariant();
            // Scores add up per matched fragment. A name containing both 'splice' and 'junction'
            // scores 3 and beats one containing only 'junction' at 1; a name matching nothing
            // returns false.
            if (n.Contains("распаечн")) score += 3;
            if (n.Contains("распайк") || n.Contains("splice")) score += 2;
            if (n.Contains("коробк") || n.Contains("junction")) score += 1;
            if (n.Contains("dali")) score += 1;
            return score > 0;
        }

        /// <summary>A continued route keeps its own system: its style and category become the setup's.</summary>
        private static void TryApplyContinuationRouteSystemCategory(IProject project, IModelObjectCollection modelObjects, int continuationRouteId,
            bool anchorIn, bool anchorOut, List<int> chainIds, ref int systemCategory, ref int systemStyleId, out string warning)
        {
            warning = null;
            // No continued route, a missing route or an unreadable category leaves everything
            // unchanged. Otherwise the route's style id is taken even when its category already
            // matched, and only a changed category produces a warning.
            if (continuationRouteId <= 0) return;
            var route = modelObjects?.GetById(continuationRouteId) as IRouteParams;
            if (route == null || !TryGetSystemStyleCategory(project, route.SystemStyleId, out var category)) return;
            if ((int)category != systemCategory)
                warning = $"Категория системы взята из продолжаемой трассы: {category}.";
            systemCategory = (int)category;
            systemStyleId = route.SystemStyleId;
        }

        /// <summary>A DALI port picked on either end makes the setup a data-media (control line) one with DALI styles.</summary>
        private static void ApplyDaliSelectionDefaults(IProject project, List<object> systemStyles, List<object> lineStyles, int selectedDaliIn, int selectedDaliOut,
            ref int systemCategory, ref int systemStyleId, ref int lineStyleId, ref bool requireControlLinePorts, ref bool relaxPortDirection,
            ref string warning, out bool applied)
        {
            applied = false;
            // Nothing happens unless a DALI port index is positive on at least one end; then
            // control-line ports are required whatever the category was.
            if (selectedDaliIn <= 0 && selectedDaliOut <= 0) return;
            applied = true;
            requireControlLinePorts = true;
            if (systemCategory != DataMediaSystemCategory)
            {
                systemCategory = DataMediaSystemCategory;
                warning ??= "Выбраны порты DALI: категория системы - линии управления.";
            }
            // The system style changes only when a DALI-named style of the data-media category
            // exists. The line style keeps a current DALI-named choice and otherwise takes the
            // first DALI-named line style, if any.
            int dali = TryPickNamedDaliStyleId(systemStyles, DataMediaSystemCategory, true);
            if (dali > 0) systemStyleId = dali;
            if (!StyleListEntryLooksDali(lineStyles, lineStyleId))
            {
                int line = TryPickNamedDaliStyleId(lineStyles, 0, false);
                if (line > 0) lineStyleId = line;
            }
        }

        /// <summary>When no chain port accepts the category, the category the ports name in common is taken.</summary>
        private static void ApplyPortCategoryDefaults(IProject project, List<object> systemStyles, List<object> lineStyles, int selectedDaliIn, int selectedDaliOut,
            Dictionary<int, List<EngineeringRouteConnectorSelection.ChainPortSnapshot>> snapshots,
            ref int systemCategory, ref int systemStyleId, ref int lineStyleId, ref bool requireControlLinePorts, ref string warning, out bool applied)
        {
            applied = false;
            // Ports listing no categories are ignored, since they accept any. When one listed port
            // already accepts the current category, nothing changes.
            var ports = snapshots?.Values.SelectMany(p => p).Where(p => p.SystemCategoryIds.Length > 0).ToList();
            if (ports == null || ports.Count == 0) return;
            int current = systemCategory;
            if (ports.Any(p => p.SystemCategoryIds.Contains(current))) return;
            // The category lists of all listed ports are intersected in the first port's order,
            // and the first common category is taken. For ports listing [1, 22] and [22, 5] with
            // current 3, the result is 22.
            var common = ports.Select(p => (IEnumerable<int>)p.SystemCategoryIds).Aggregate((a, b) => a.Intersect(b)).ToList();
            if (common.Count == 0) return;
            systemCategory = common[0];
            int category = systemCategory;
            // The first system style of that category is taken, or 0 when none exists. The line
            // style is checked against the group only when the integer names a SystemCategory
            // member.
            var style = systemStyles?.FirstOrDefault(s => (StyleEntryValue(s, "category")?.Value<int?>() ?? -1) == category);
            systemStyleId = style == null ? 0 : StyleEntryId(style);
            if (Enum.IsDefined(typeof(SystemCategory), systemCategory))
                lineStyleId = EnsureLineStyleMatchesConnectionGroup(lineStyles, lineStyleId, (SystemCategory)systemCategory);
            warning ??= $"Категория системы взята из портов: {(SystemCategory)systemCategory}.";
            applied = true;
        }

        /// <summary>Source and target ports are moved to free ports that fit the category and flags, where the chosen ones do not.</summary>
        private static void PreferSetupPortsMatchingCategory(Dictionary<int, List<EngineeringRouteConnectorSelection.ChainPortSnapshot>> snapshots,
            int systemCategory, bool requireControlLinePorts, bool relaxDirection, List<int> chainIds,
            ref int source, ref int sourcePort, ref int target, ref int targetPort)
        {
            sourcePort = Prefer(snapshots, source, sourcePort, false, systemCategory, requireControlLinePorts, relaxDirection);
            targetPort = Prefer(snapshots, target, targetPort, true, systemCategory, requireControlLinePorts, relaxDirection);
        }

        private static int Prefer(Dictionary<int, List<EngineeringRouteConnectorSelection.ChainPortSnapshot>> snapshots, int objectId, int port,
            bool incoming, int category, bool requireControlLine, bool relax)
        {
            // An unknown object, a non-positive id or no snapshots leaves the port as given.
            if (objectId <= 0 || snapshots == null || !snapshots.TryGetValue(objectId, out var ports)) return port;
            // A port fits when it is free, lists no categories or the chosen one, is universal or
            // named as a control line when that is required, and, unless direction is relaxed, has
            // a flow direction text containing Inlet or Outlet to match the end.
            bool Fits(EngineeringRouteConnectorSelection.ChainPortSnapshot p) =>
                !p.Occupied
                && (p.SystemCategoryIds.Length == 0 || p.SystemCategoryIds.Contains(category))
                && (!requireControlLine || p.Universal || EngineeringRouteConnectorSelection.IsControlLinePortName(p.Name))
                && (relax || p.Direction.IndexOf(incoming ? "Inlet" : "Outlet", StringComparison.OrdinalIgnoreCase) >= 0);
            var chosen = ports.FirstOrDefault(p => p.Index == port);
            // The chosen port stays when it fits. Otherwise the first fitting port in list order
            // is taken, and when none fits the original index is returned unchanged.
            if (chosen != null && Fits(chosen)) return port;
            var better = ports.FirstOrDefault(Fits);
            return better != null ? better.Index : port;
        }

        /// <summary>Port snapshots of the hop objects, with the used ports marked occupied.</summary>
        private static Dictionary<int, IReadOnlyList<EngineeringRouteConnectorSelection.ChainPortSnapshot>> BuildDirectChainPortSnapshots(
            IModelObjectCollection modelObjects, IEnumerable<int> objectIds, Dictionary<int, HashSet<int>> usedPortsByObject)
        {
            var result = new Dictionary<int, IReadOnlyList<EngineeringRouteConnectorSelection.ChainPortSnapshot>>();
            foreach (var id in objectIds ?? Enumerable.Empty<int>())
            {
                var obj = modelObjects?.GetById(id);
                if (!(obj is IEntityWithPorts ports)) continue;
                bool universal = IsUniversalRoutePoint(obj);
                usedPortsByObject.TryGetValue(id, out var used);
                var list = new List<EngineeringRouteConnectorSelection.ChainPortSnapshot>();
                for (int i = 0; i < ports.Count; i++)
                {
                    var port = ports.GetByIndex(i);
                    // A port counts as occupied when the caller's used set holds it or the model
                    // shows a connection; a null port gets an empty name and direction.
                    list.Add(new EngineeringRouteConnectorSelection.ChainPortSnapshot(i, port?.Name ?? string.Empty, port?.FlowDirection.ToString() ?? string.Empty,
                        (used != null && used.Contains(i)) || IsPortOccupied(port), universal, EngineeringRouteTwoPortHelper.ReadPortAvailableSystemCategories(port)));
                }
                result[id] = list;
            }
            return result;
        }

        /// <summary>
        /// Anything enumerable is accepted and each element is converted with Convert.ToInt32;
        /// other values give false.
        /// </summary>
        private static bool DependentIdsContain(object dependentIds, int objectId) =>
            dependentIds is System.Collections.IEnumerable ids && ids.Cast<object>().Any(o => Convert.ToInt32(o) == objectId);

        /// <summary>The connector options the page last got (styles and categories), kept for the route command.</summary>
        private JObject _engineeringRouteConnectorOptions;

        private void CacheEngineeringRouteConnectorOptions(JObject setup)
        {
            // A deep copy keeps later edits to the setup object from changing the cached options;
            // null clears them.
            _engineeringRouteConnectorOptions = setup == null ? null : (JObject)setup.DeepClone();
        }

        /// <summary>
        /// The page receives empty lists and an empty port map when there is nothing to set up.
        /// </summary>
        private static object BuildEmptyEngineeringRouteConnectorSetup() => new
        {
            objects = new object[0],
            sources = new object[0],
            targets = new object[0],
            portsByObject = new Dictionary<string, object>(),
            chainObjectIds = new int[0],
            routes = new object[0],
            electricalLineStyles = new object[0],
            spliceStyles = new object[0],
            systemStyles = new object[0]
        };
    }
}
