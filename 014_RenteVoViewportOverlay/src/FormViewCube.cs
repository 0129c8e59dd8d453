using System.Drawing;
using Newtonsoft.Json.Linq;

namespace RenteVo.ViewportOverlay;

/// <summary>
/// Куб вида в правом верхнем углу окна хоста. Страница: CubeFaceClicked {face} (грань, ребро,
/// угол: "top", "top-front", "top-front-left"), CubeOrbitDelta {dx, dy} (перетаскивание, px),
/// CubeTurn {direction} (cw, ccw, left, right, up, down), PollCameraOrientationJson - ответ
/// CameraOrientation. Хост шлет CameraOrientation, Theme, UseFakeViewCubeBackground.
/// </summary>
internal sealed class FormViewCube : OverlayWebForm
{
    private readonly Action<string> _cubeFaceClicked;
    private readonly Func<string?> _pollCameraOrientationJson;
    private readonly Action<float, float> _cubeOrbitDelta;
    private readonly Action<string> _cubeTurn;

    public FormViewCube(IntPtr hostWindow, Action<string> cubeFaceClicked, Func<string?> pollCameraOrientationJson,
        Action<float, float> cubeOrbitDelta, Action<string> cubeTurn)
        : base(hostWindow, "viewcube.html", new Size(320, 240))
    {
        Text = "ViewCube";
        _cubeFaceClicked = cubeFaceClicked;
        _pollCameraOrientationJson = pollCameraOrientationJson;
        _cubeOrbitDelta = cubeOrbitDelta;
        _cubeTurn = cubeTurn;
    }

    /// <summary>
    /// 16 px from the host's right edge, 40 px below its top.
    /// </summary>
    protected override Point Place(Rectangle host) => new Point(host.Right - Width - 16, host.Top + 40);

    public void SetUseFakeViewCubeBackground(bool useFake) => Push("UseFakeViewCubeBackground", useFake);

    public void PushTheme(object theme) => Push("Theme", theme);

    /// <summary>
    /// JObject.Parse throws on invalid JSON or JSON that is not an object.
    /// </summary>
    public void PushCameraOrientationJson(string json) => Push("CameraOrientation", JObject.Parse(json));

    protected override void OnPageMessage(string name, JObject data)
    {
        switch (name)
        {
            case "CubeFaceClicked":
                // A missing face is passed as null. Unlike the dx and dy fields, it gets no
                // default.
                _cubeFaceClicked((string)data["face"]);
                break;
            case "CubeOrbitDelta":
                // Missing dx or dy counts as 0.
                _cubeOrbitDelta((float?)data["dx"] ?? 0f, (float?)data["dy"] ?? 0f);
                break;
            case "CubeTurn":
                _cubeTurn((string)data["direction"]);
                break;
            case "PollCameraOrientationJson":
                // Sends a reply only when the callback returns JSON. A null result sends nothing.
                var json = _pollCameraOrientationJson();
                if (json != null) PushCameraOrientationJson(json);
                break;
        }
    }
}
