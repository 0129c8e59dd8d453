/*
 * Checks before an IFC export which equipment and navigation objects have an incomplete address.
 * FindIncomplete loads property-only meshes for the export ids, filtered by CandidateTypes, and
 * sorts each one with Classify using synonym-resolved category and kind values. Construction
 * meshes are only counted. The others are reported when any of their three address parts is blank
 * or holds '*'.
 */
using System.Diagnostics;
using Velveren.Config;
using Velveren.Geometry;
using NLog;

namespace RenteVo.Export;

/// <summary>
/// Counters and timings of one FindIncomplete run; Enginery + Navigation + ArchitectureSkip equals
/// the candidates with a positive id, and VisibleOrExport is the requested id count.
/// </summary>
internal readonly struct IfcAddrPreflightStats
{
    public int VisibleOrExport { get; init; }
    public int Candidates { get; init; }
    public int Enginery { get; init; }
    public int Navigation { get; init; }
    public int ArchitectureSkip { get; init; }
    public int Incomplete { get; init; }
    public long TypeFilterMs { get; init; }
    public long ClassifyMs { get; init; }
}

internal static class IfcAddrPreflight
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Type names passed to the mesh query as its filter; the set compares them ignoring case.
    /// </summary>
    private static readonly HashSet<string> CandidateTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "lighting fixture",
        "wiring accessory",
        "equipment",
        "electric distribution board",
        "mechanical equipment",
        "plumbing fixture",
        "element"
    };

    /// <summary>
    /// Construction objects are counted as skipped and never address-checked; the other two buckets
    /// are counted apart but checked the same way.
    /// </summary>
    private enum AddrBucket
    {
        Construction,
        Navigation,
        Enginery
    }

    internal static List<int> FindIncomplete(Velveren.Import.Renga.App renga, List<int> exportIds, Sinonim sinonim, out IfcAddrPreflightStats stats)
    {
        // Assigned before the null check so the out value exists on early return: a null app gives
        // an empty list and all-zero stats.
        stats = default;
        var incompleteIds = new List<int>();
        if (renga == null)
            return incompleteIds;

        var typeSw = Stopwatch.StartNew();
        // Only properties are requested, which is all the address check reads; a null result
        // counts as no candidates.
        var candidates = renga.GetMeshesWithParamById(
            exportIds,
            getProperties: true,
            getGeometry: false,
            getPlacementMatrix: false,
            paramIds: null,
            routes: null,
            getExternalId: false,
            filteredTypes: CandidateTypes) ?? new List<Mesh>();
        typeSw.Stop();

        var classifySw = Stopwatch.StartNew();
        var enginery = 0;
        var navigation = 0;
        var skipped = 0;
        // If sinonim or its map is null the arrays are empty, so no mesh has a category and every
        // candidate lands in Construction.
        var catNames = sinonim?.similary?["cat"] ?? Array.Empty<string>();
        var kndNames = sinonim?.similary?["knd"] ?? Array.Empty<string>();
        var cabNames = sinonim?.similary?["cab"] ?? Array.Empty<string>();
        var linNames = sinonim?.similary?["lin"] ?? Array.Empty<string>();
        var devNames = sinonim?.similary?["dev"] ?? Array.Empty<string>();

        foreach (var mesh in candidates)
        {
            // Null meshes and ids of zero or below are counted in Candidates but in no bucket.
            if (mesh is not { id: > 0 })
                continue;

            // Presence is checked apart from the value: a category property with a null value
            // still sets hasCat, while Prop gives "" for it, so the mesh goes on to the kind
            // check.
            var hasCat = HasNamedProperty(mesh, catNames);
            var cat = Prop(mesh, catNames);
            var knd = Prop(mesh, kndNames);
            var bucket = Classify(hasCat, cat, knd);
            if (bucket == AddrBucket.Construction)
            {
                skipped++;
                continue;
            }

            if (bucket == AddrBucket.Navigation)
                navigation++;
            else
                enginery++;

            var cab = Prop(mesh, cabNames);
            var lin = Prop(mesh, linNames);
            var dev = Prop(mesh, devNames);
            // Example: cab "1", lin "", dev "A2" is incomplete because lin is blank; "1*" in any
            // part would count too.
            if (IsIncompletePart(cab) || IsIncompletePart(lin) || IsIncompletePart(dev))
                incompleteIds.Add(mesh.id);
        }

        classifySw.Stop();
        stats = new IfcAddrPreflightStats
        {
            VisibleOrExport = exportIds?.Count ?? 0,
            Candidates = candidates.Count,
            Enginery = enginery,
            Navigation = navigation,
            ArchitectureSkip = skipped,
            Incomplete = incompleteIds.Count,
            TypeFilterMs = typeSw.ElapsedMilliseconds,
            ClassifyMs = classifySw.ElapsedMilliseconds
        };
        Logger.Info(
            "IFC preflight candidates={Candidates} enginery={Enginery} nav={Nav} archSkip={Arch} incomplete={Inc} typeMs={TypeMs} classifyMs={ClsMs}",
            stats.Candidates,
            stats.Enginery,
            stats.Navigation,
            stats.ArchitectureSkip,
            stats.Incomplete,
            stats.TypeFilterMs,
            stats.ClassifyMs);
        return incompleteIds;
    }

    /// <summary>
    /// Count 1 gets the singular sentence; any other count, including 0, is put into the plural
    /// one.
    /// </summary>
    internal static string FormatStopMessage(int count)
    {
        return count == 1
            ? "Экспорт остановлен: у 1 объекта оборудования или навигации неполный адрес. Объект выделен в модели."
            : $"Экспорт остановлен: у {count} объектов оборудования или навигации неполный адрес. Они выделены в модели.";
    }

    /// <summary>
    /// Traces: no category property → Construction; cat "N" (exact case) → Navigation whatever knd
    /// is; cat "E" with knd "", "K*" or "12" → Construction; cat "E" with knd "KB" → Enginery.
    /// </summary>
    private static AddrBucket Classify(bool hasCat, string cat, string knd)
    {
        if (!hasCat)
            return AddrBucket.Construction;
        if (string.Equals(cat, "N", StringComparison.Ordinal))
            return AddrBucket.Navigation;
        if (string.IsNullOrWhiteSpace(knd) || knd.Contains('*') || !knd.Any(char.IsLetter))
            return AddrBucket.Construction;
        return AddrBucket.Enginery;
    }

    private static bool HasNamedProperty(Mesh mesh, string[] names)
    {
        if (mesh?.properties == null || names == null || names.Length == 0)
            return false;
        return mesh.properties.Any(p => names.Contains(p.Name));
    }

    /// <summary>
    /// The first property whose name is listed and whose value is not null wins, so the mesh's
    /// property order, not the list order, picks between synonyms; no match gives "".
    /// </summary>
    private static string Prop(Mesh mesh, string[] names)
    {
        if (mesh?.properties == null || names == null || names.Length == 0)
            return "";
        return mesh.properties
            .FirstOrDefault(x => names.Contains(x.Name) && x.Value != null)
            .Value?.ToString() ?? "";
    }

    private static bool IsIncompletePart(string value)
    {
        return string.IsNullOrWhiteSpace(value) || value.Contains('*');
    }
}
