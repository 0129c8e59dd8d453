/*
 * Public result types: LevelMetrics holds an object's level offset and local Z in millimetres,
 * either possibly null; LevelResetResult summarises a reset as counts.
 */
using Renga;

namespace RenteVo.Modules.ResetZ
{
    public readonly struct LevelMetrics
    {
        public double? LevelOffsetMm { get; init; }
        public double? LocalZMm { get; init; }
    }

    public sealed class LevelResetResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int Requested { get; set; }
        public int Moved { get; set; }
        public int AlreadyZero { get; set; }
        public int Skipped { get; set; }
    }
}
