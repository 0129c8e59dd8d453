using System.Drawing;
using Newtonsoft.Json.Linq;
using Velveren.Common;

namespace RenteVo.ViewportOverlay;

/// <summary>
/// Панель визуальных стилей внизу (Bottom) или слева (Left) окна хоста, с отступом от края.
/// Страница: StyleBarApply {styleId}. Хост шлет StyleBarState.
/// </summary>
internal sealed class FormVisualStyleBar : OverlayWebForm
{
    private readonly Action<byte> _styleBarApply;
    /// <summary>
    /// The default is bottom placement with no gap until ConfigurePlacement is called.
    /// </summary>
    private string _placement = VisualStyleBarPlacements.Bottom;
    private int _edgeGap;

    public FormVisualStyleBar(IntPtr hostWindow, Action<byte> styleBarApply)
        : base(hostWindow, "visualstylebar.html", new Size(480, 200))
    {
        Text = "VisualStyleBar";
        _styleBarApply = styleBarApply;
    }

    /// <summary>
    /// Only stores the placement. The form moves on ApplyPlacement or the next time it is placed.
    /// </summary>
    public void ConfigurePlacement(string placement, int edgeGap)
    {
        _placement = VisualStyleBarPlacements.Normalize(placement);
        _edgeGap = edgeGap;
    }

    public void ApplyPlacement(string placement, int edgeGap)
    {
        ConfigurePlacement(placement, edgeGap);
        PlaceOverHost();
    }

    /// <summary>
    /// Any placement other than Left puts the bar bottom-centre. Left centres it vertically.
    /// </summary>
    protected override Point Place(Rectangle host) => _placement == VisualStyleBarPlacements.Left
        ? new Point(host.Left + _edgeGap, host.Top + (host.Height - Height) / 2)
        : new Point(host.Left + (host.Width - Width) / 2, host.Bottom - Height - _edgeGap);

    public void PushState(object state) => Push("StyleBarState", state);

    protected override void OnPageMessage(string name, JObject data)
    {
        // A missing styleId gives 0.
        if (name == "StyleBarApply") _styleBarApply((byte?)data["styleId"] ?? 0);
    }
}
