namespace RenteVo.Generator.Features;

internal static partial class ObjectReplaceService
{
    private struct StyleScan { }
    private struct SystemScan { }
}
