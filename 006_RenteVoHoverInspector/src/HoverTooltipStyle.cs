namespace RenteVo.HoverInspector
{
    /// <summary>
    /// Вид подсказки из общих настроек (Experimental.Hover*): показывать ли имена свойств,
    /// непрозрачность в процентах, отступ от курсора и краев экрана, внутренний отступ (px)
    /// </summary>
    internal sealed class HoverTooltipStyle
    {
        public static readonly HoverTooltipStyle Default = new HoverTooltipStyle(true, 95, 16, 12);

        public HoverTooltipStyle(bool showPropertyNames, int opacityPercent, int edgeGapPx, int innerPaddingPx)
        {
            ShowPropertyNames = showPropertyNames;
            OpacityPercent = Math.Clamp(opacityPercent, 10, 100);
            EdgeGapPx = Math.Max(0, edgeGapPx);
            InnerPaddingPx = Math.Max(0, innerPaddingPx);
        }

        public bool ShowPropertyNames { get; }
        public int OpacityPercent { get; }
        public int EdgeGapPx { get; }
        public int InnerPaddingPx { get; }
    }
}
