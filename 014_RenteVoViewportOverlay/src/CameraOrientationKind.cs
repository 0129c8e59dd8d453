namespace RenteVo.ViewportOverlay;

/// <summary>
/// Фиксированные ракурсы куба вида: грани, ребра и углы
/// </summary>
internal enum CameraOrientationKind
{
    Top, Bottom, Front, Back, Left, Right,
    TopFront, TopBack, TopLeft, TopRight,
    BottomFront, BottomBack, BottomLeft, BottomRight,
    FrontLeft, FrontRight, BackLeft, BackRight,
    TopFrontLeft, TopFrontRight, TopBackLeft, TopBackRight,
    BottomFrontLeft, BottomFrontRight, BottomBackLeft, BottomBackRight,
}
