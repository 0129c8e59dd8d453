namespace Velveren.Import.Renga
{
    /// <summary>
    /// Итог записи значения штампа по уникальным id: записано, пропущено (нет свойства или уже
    /// есть значение), объект еще не найден в модели, ошибка
    /// </summary>
    public class PropertyStampBatchResult
    {
        public List<string> AppliedUniqueIds { get; } = new List<string>();
        public List<string> SkippedUniqueIds { get; } = new List<string>();
        public List<string> PendingUniqueIds { get; } = new List<string>();
        public List<string> FailedUniqueIds { get; } = new List<string>();
    }
}
