using System.Collections.Generic;

namespace RenteVo.ObjectManager.Model
{
    /// <summary>
    /// Результат анализа выбранных устройств: таблица типов с количеством и временем включения,
    /// длина нитки DALI, опционально предупреждение.
    /// </summary>
    class DeviceAnalysis
    {
        /// <summary>Строки таблицы: тип устройства, количество, время включения (мс).</summary>
        public List<DeviceAnalysisRow> Rows { get; set; }

        /// <summary>Итого: количество и время включения.</summary>
        public DeviceAnalysisRow Total { get; set; }

        /// <summary>Сообщение, если в корзине были выбраны не устройства (и были добавлены недостающие).</summary>
        public string WarningMessage { get; set; }

        // Доп. разбиение для новой аналитики по устройствам

        /// <summary>Строки по устройствам с Type="Контроль".</summary>
        public List<DeviceAnalysisRow> ControlRows { get; set; }

        /// <summary>Итого по устройствам с Type="Контроль".</summary>
        public DeviceAnalysisRow ControlTotal { get; set; }

        /// <summary>Строки по устройствам с Type!="Контроль" (включая пустой Type).</summary>
        public List<DeviceAnalysisRow> OtherRows { get; set; }

        /// <summary>Итого по устройствам с Type!="Контроль".</summary>
        public DeviceAnalysisRow OtherTotal { get; set; }

        /// <summary>Информация о маршруте: длина нитки и длины для каждого ответвления.</summary>
        public RouteAnalysis RouteInfo { get; set; }

        /// <summary>
        /// Подсказка по связке «датчик + контрольное устройство» (AW_MF_ТИПШИНЫ).
        /// Заполняется только при выделении ровно двух корневых устройств разных
        /// направлений (например, Контроль + Датчик). Иначе Enabled = false.
        /// Фронт использует её, чтобы показать/активировать кнопку-подсказку
        /// «Перевести типшины в кодировку для совместной работы».
        /// </summary>
        public AnalysisPairAction PairAction { get; set; }

        /// <summary>
        /// All lists and nested objects start non-null, so the front end gets empty collections
        /// rather than null.
        /// </summary>
        public DeviceAnalysis()
        {
            Rows = new List<DeviceAnalysisRow>();
            ControlRows = new List<DeviceAnalysisRow>();
            OtherRows = new List<DeviceAnalysisRow>();
            RouteInfo = new RouteAnalysis();
            PairAction = new AnalysisPairAction();
        }
    }

    /// <summary>
    /// Описание подсказки-действия для двойки выбранных устройств
    /// (датчик + контроль). Генерируется на бэке в AnalyzeDeviceSelection.
    /// </summary>
    class AnalysisPairAction
    {
        /// <summary>true, если две выбранные корневые устройства — пара направлений (контроль+датчик).</summary>
        public bool Enabled { get; set; }

        /// <summary>Описание кнопки для UI: "Перевести типшины в кодировку для совместной работы".</summary>
        public string Label { get; set; }

        /// <summary>ID устройств пары в порядке (A, B).</summary>
        public List<int> TargetIds { get; set; } = new List<int>();
    }

    /// <summary>
    /// Строка таблицы анализа: тип устройства, его количество и ток.
    /// </summary>
    class DeviceAnalysisRow
    {
        /// <summary>
        /// CurrentConsumption is the total current of the row's devices, summed across Quantity.
        /// </summary>
        public string DeviceType { get; set; }
        public int Quantity { get; set; }
        public double CurrentConsumption { get; set; }

        /// <summary>Доп. поле: значение AW_MF_БАМ у этой строки ("этаж", "узел", "временно", "" или null).</summary>
        public string Bam { get; set; }

        /// <summary>Доп. поле: значение AW_MF_БАМ_ТИП ("этажный", "островной", "" или null).</summary>
        public string BamType { get; set; }

        /// <summary>ID объектов выбранного фильтра (по DeviceType + Bam + BamType).</summary>
        public List<int> ObjectIds { get; set; }

        /// <summary>Доп. флаг: можно ли устанавливать AW_MF_БАМ_ТИП по первому ObjectId.</summary>
        public bool CanEditBamType { get; set; }

        /// <summary>Доп. флаг: выбраны объекты с разными BamType.</summary>
        public bool BamTypeMixed { get; set; }

        /// <summary>Доп. массив допустимых BamType ("", "этажный", "островной").</summary>
        public string[] AvailableBamTypes { get; set; }

        /// <summary>
        /// ObjectIds and AvailableBamTypes are left null until filled.
        /// </summary>
        public DeviceAnalysisRow() { }
    }

    /// <summary>
    /// Информация о маршрутах (нитках DALI).
    /// </summary>
    class RouteAnalysis
    {
        /// <summary>Длина всей нитки (суммарная длина всех маршрутов).</summary>
        public double TotalLength { get; set; }

        /// <summary>Длина самого длинного ответвления среди всех маршрутов.</summary>
        public double MaxBranchLength { get; set; }

        public RouteAnalysis() { }
    }
}
