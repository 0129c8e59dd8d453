/*
 * Holds a fixed table of display styles, each pairing a numeric id with a label and an icon key.
 */
namespace RenteVo.ViewportOverlay
{
    /// <summary>
    /// Каталог визуальных стилей отображения 3D-вью Renga.
    /// </summary>
    static class VisualStyleCatalog
    {
        /// <summary>
        /// Each Id equals its array index, so Styles[id] finds its entry.
        /// </summary>
        internal static readonly StyleEntry[] Styles = new StyleEntry[]
        {
            new(0, "По виду",            "default"),
            new(1, "Каркас",             "wireframe"),
            new(2, "Монохром",           "monochrome"),
            new(3, "Цветной",            "color"),
            new(4, "Текстурированный",   "textured"),
        };

        internal readonly record struct StyleEntry(byte Id, string Label, string IconKey);
    }
}
