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
        // Объект приложения хоста из конструктора инструмента
        Auto = 7,
        Full = 8,
        // Объект приложения хоста из библиотеки (007) и из конфигуратора (002)
        AppFromPluginLib = 9,
        LocalAttach = 10,
        // Объект приложения хоста из инструмента «Модули» (008)
        Modules = 11,
        // Объект приложения хоста из инструмента «Экспорт» (003)
        Renga = 12,
        // Объект приложения хоста из инструмента «Полёт» (004)
        Unknown = 13,
        // Объект приложения хоста из менеджера объектов (010)
        BRIDGE = 14,
        Error = 255
    }
}
