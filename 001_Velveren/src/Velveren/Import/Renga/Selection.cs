namespace Velveren.Import.Renga
{
    /// <summary>
    /// Выделение объектов модели в хосте, прочитанное один раз (Навигатор сверяет с ним дерево)
    /// </summary>
    public sealed class Selection
    {
        public IReadOnlyList<int> Ids { get; }

        public bool IsEmpty => Ids.Count == 0;

        private Selection(IReadOnlyList<int> ids) => Ids = ids;

        /// <summary>Без хоста или проекта - пустое выделение</summary>
        public static Selection Read(App app) => new Selection(app?.GetSelectedObjects() ?? new List<int>());
    }
}
