using System.Drawing;
using Newtonsoft.Json.Linq;

namespace RenteVo.ViewportOverlay;

/// <summary>
/// Панель штампа свойства вверху окна хоста. Страница: StampValueChanged {slotIndex, propertyId,
/// value}, StampAssignToSelection {slotIndex, propertyId, value, selectionKey},
/// StampSelectSelection / StampIsolateSelection / StampHideSelection / StampLockSelection
/// {slotIndex, propertyId, value}, StampFixMissingProperty {slotIndex, propertyId}.
/// Хост шлет StampState.
/// </summary>
internal sealed class FormPropertyStamp : OverlayWebForm
{
    private readonly Action<int, string, string> _valueChanged;
    private readonly Action<int, string, string, string> _assignToSelection;
    private readonly Action<int, string, string> _selectSelection;
    private readonly Action<int, string, string> _isolateSelection;
    private readonly Action<int, string, string> _hideSelection;
    private readonly Action<int, string, string> _lockSelection;
    private readonly Action<int, string> _fixMissingProperty;

    public FormPropertyStamp(IntPtr hostWindow,
        Action<int, string, string> stampValueChanged,
        Action<int, string, string, string> stampAssignToSelection,
        Action<int, string, string> stampSelectSelection,
        Action<int, string, string> stampIsolateSelection,
        Action<int, string, string> stampHideSelection,
        Action<int, string, string> stampLockSelection,
        Action<int, string> stampFixMissingProperty)
        : base(hostWindow, "propertystamp.html", new Size(640, 240))
    {
        Text = "PropertyStamp";
        _valueChanged = stampValueChanged;
        _assignToSelection = stampAssignToSelection;
        _selectSelection = stampSelectSelection;
        _isolateSelection = stampIsolateSelection;
        _hideSelection = stampHideSelection;
        _lockSelection = stampLockSelection;
        _fixMissingProperty = stampFixMissingProperty;
    }

    /// <summary>
    /// Centred horizontally, 40 px below the host's top edge.
    /// </summary>
    protected override Point Place(Rectangle host) => new Point(host.Left + (host.Width - Width) / 2, host.Top + 40);

    public void PushStampState(object state) => Push("StampState", state);

    protected override void OnPageMessage(string name, JObject data)
    {
        // A missing slotIndex gives 0, and missing propertyId or value give empty strings, so
        // handlers never get null for these.
        var slot = (int?)data["slotIndex"] ?? 0;
        var propertyId = (string)data["propertyId"] ?? string.Empty;
        var value = (string)data["value"] ?? string.Empty;
        // Unknown message names are ignored.
        switch (name)
        {
            case "StampValueChanged": _valueChanged(slot, propertyId, value); break;
            // selectionKey is read only for this message and defaults to empty.
            case "StampAssignToSelection": _assignToSelection(slot, propertyId, value, (string)data["selectionKey"] ?? string.Empty); break;
            case "StampSelectSelection": _selectSelection(slot, propertyId, value); break;
            case "StampIsolateSelection": _isolateSelection(slot, propertyId, value); break;
            case "StampHideSelection": _hideSelection(slot, propertyId, value); break;
            case "StampLockSelection": _lockSelection(slot, propertyId, value); break;
            // Receives no value, only the slot and the property.
            case "StampFixMissingProperty": _fixMissingProperty(slot, propertyId); break;
        }
    }
}
