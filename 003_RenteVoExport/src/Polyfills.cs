// Polyfill for an API of newer .NET that .NET Framework lacks (the Polyfill package does not
// supply it): Environment.TickCount64.
namespace RenteVo.Export
{
    internal static class EnvironmentPolyfill
    {
        extension(Environment)
        {
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
