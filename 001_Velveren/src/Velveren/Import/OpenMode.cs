using Velveren.Geometry;

using Renga;
using Velveren.Common;
using Velveren.Config;

namespace Velveren.Import
{
    /// <summary>
    /// Byte-backed enum; Error uses 255, the largest byte value, apart from the ordinal modes.
    /// </summary>
    public enum OpenMode: byte
    {
        Close = 0,
        File = 1,
        Process = 2,
        ProcessByFile = 3,
        InterActive = 4,
        Plugin = 5,
        // Объект приложения хоста без окна (перезапуск после обновления)
        None_UI_Mode = 6,
        Error = 255
    }
}
