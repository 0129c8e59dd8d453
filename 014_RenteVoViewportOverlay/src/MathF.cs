namespace RenteVo.ViewportOverlay;

/// <summary>
/// Polyfill: float math of newer .NET (System.MathF) for .NET Framework, the members this part uses
/// </summary>
internal static class MathF
{
    public const float PI = (float)Math.PI;

    public static float Abs(float x) => Math.Abs(x);
    public static float Acos(float x) => (float)Math.Acos(x);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Cos(float x) => (float)Math.Cos(x);
    public static float Sin(float x) => (float)Math.Sin(x);
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
    public static float Pow(float x, float y) => (float)Math.Pow(x, y);
    public static float Round(float x) => (float)Math.Round(x);
}
