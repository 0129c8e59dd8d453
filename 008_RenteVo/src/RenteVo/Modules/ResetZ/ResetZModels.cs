using System.Collections.Generic;
using Velveren.Import.Renga;
using Renga;

namespace RenteVo.Modules.ResetZ
{
    /// <summary>Результат для UI: что именно сдвинули и по каким причинам нет.</summary>
    internal sealed class ResetZResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int Requested { get; set; }
        public int Moved { get; set; }
        public int AlreadyZero { get; set; }
        /// <summary>
        /// One entry per object left unmoved. Its count drives the warning toast in the handler.
        /// </summary>
        public List<string> Skipped { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>Данные о Z выделенного объекта для UI.</summary>
    internal sealed class ZObjectInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public ZSourceKind Kind { get; set; }
        public int LevelId { get; set; }
        public double LevelElevation { get; set; }

        public double? LocalZ { get; set; }

        /// <summary>
        /// Can be null even when LocalZ is set.
        /// </summary>
        public double? GlobalZ { get; set; }

        /// <summary>
        /// An object is resettable only when its Z source is known and its local height was read.
        /// Everything else is reported as skipped.
        /// </summary>
        public bool CanReset => Kind != ZSourceKind.None && LocalZ.HasValue;

        /// <summary>Причина, почему Z не сбросить.</summary>
        public string SkipReason { get; set; }
    }
}
