// Polyfill: double.IsFinite, which .NET Framework 4.8 lacks (the Polyfill package has no such member).
namespace RenteVo.Generator
{
    internal static class DoublePolyfill
    {
        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }
    }
}
