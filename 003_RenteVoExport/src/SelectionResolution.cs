namespace RenteVo.Export
{
    /// <summary>
    /// Id объектов по списку UniqueId: найденные и не найденные
    /// </summary>
    public static class SelectionResolution
    {
        public sealed class Result
        {
            public List<int> ObjectIds { get; } = new List<int>();
            public int ResolvedCount => ObjectIds.Count;
            public List<string> UnresolvedUniqueIds { get; } = new List<string>();
        }

        /// <summary>
        /// resolve дает id объекта по UniqueId или null, если объекта нет
        /// </summary>
        public static Result Resolve(IEnumerable<string> uniqueIds, Func<string, int?> resolve)
        {
            var result = new Result();
            foreach (var uniqueId in uniqueIds)
            {
                var id = resolve(uniqueId);
                if (id.HasValue) result.ObjectIds.Add(id.Value);
                else result.UnresolvedUniqueIds.Add(uniqueId);
            }
            return result;
        }
    }
}
