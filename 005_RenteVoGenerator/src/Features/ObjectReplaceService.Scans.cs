namespace RenteVo.Generator.Features;

internal static partial class ObjectReplaceService
{
    /// <summary>Collected system styles: ids seen and the options in order.</summary>
    private struct SystemScan
    {
        public HashSet<int> seen;
        public List<object> result;
    }

    /// <summary>Collected line styles of the requested groups.</summary>
    private struct StyleScan
    {
        public HashSet<string> groups;
        public List<object> result;
    }
}

internal static partial class ObjectReplaceService
{
    /// <summary>Adds the styles of the collection (of the line-style group) when the group is requested.</summary>
    private static void AddLineStyleIfGroup(object collection, string group, HashSet<string> groups, List<object> result)
    {
        var scan = new StyleScan { groups = groups, result = result };
        AddFromCollection(collection, group, ref scan);
    }
}
