// Polyfills for APIs of newer .NET that .NET Framework lacks (the Polyfill package does not
// supply them): Environment.TickCount64 and HashCode.Combine.
namespace RenteVo.ObjectManager
{
    internal static class EnvironmentPolyfill
    {
        extension(Environment)
        {
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}

namespace System
{
    internal static class HashCode
    {
        public static int Combine<T1, T2>(T1 a, T2 b) =>
            unchecked(((a?.GetHashCode() ?? 0) * 397) ^ (b?.GetHashCode() ?? 0));
    }
}
