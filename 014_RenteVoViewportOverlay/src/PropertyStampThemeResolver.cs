/*
 * Builds the stamp panel's colour palette from shared UI theme settings, choosing dark or light
 * from the host's resolved theme. Resolve takes the preset colours and derived surfaces for that
 * mode and maps them onto the palette fields. Muted text is produced by mixing the text and
 * background colours. PropertyStampThemePalette's defaults give a light palette when an instance
 * is built without Resolve.
 */
using Velveren.Common;
using Velveren.Import.Renga;
using NLog;

namespace RenteVo.ViewportOverlay;

/// <summary>Палитра панели проставления из общей темы.</summary>
public sealed class PropertyStampThemePalette
{
    /// <summary>Фон окна панели.</summary>
    public string Bg { get; init; } = "#e7ebee";
    /// <summary>
    /// Like Bg, these defaults are light-scheme values, and ColorScheme defaults to "light" to
    /// match them.
    /// </summary>
    public string Border { get; init; } = "#a9b4be";
    public string IconColor { get; init; } = "#697c8c";
    public string Divider { get; init; } = "#a9b4be";
    public string Text { get; init; } = "#1f2933";
    public string TextMuted { get; init; } = "#5f6b76";
    public string ControlBg { get; init; } = "#ffffff";
    public string ControlBorder { get; init; } = "#a9b4be";
    public string Brand { get; init; } = "#cb3f3f";
    public string ColorScheme { get; init; } = "light";
}

internal static class PropertyStampThemeResolver
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private static bool IsDark()
    {
        try
        {
            // If reading the coordinator throws, the exception is debug-logged and UiThemeHelper's
            // own detection decides instead, so Resolve still gets an answer.
            return HostUiThemeCoordinator.IsResolvedDark;
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "PropertyStampThemeResolver IsDark");
            return UiThemeHelper.IsDarkTheme();
        }
    }

    public static PropertyStampThemePalette Resolve(UiThemeSettings theme)
    {
        var dark = IsDark();
        // The same dark flag drives both the preset choice and the surface derivation, and it sets
        // ColorScheme at the end, so all three always agree.
        var colors = UiThemePresets.Resolve(theme, dark);
        var surf = UiThemePresets.Surfaces(colors, dark);
        return new PropertyStampThemePalette
        {
            Bg = colors.Bg,
            Border = surf.Border,
            IconColor = colors.Accent,
            Divider = surf.Divider,
            Text = surf.Text,
            TextMuted = UiThemePresets.Mix(surf.Text, colors.Bg, 0.42),
            ControlBg = surf.Panel,
            ControlBorder = surf.Border,
            Brand = colors.Accent,
            ColorScheme = dark ? "dark" : "light",
        };
    }
}
