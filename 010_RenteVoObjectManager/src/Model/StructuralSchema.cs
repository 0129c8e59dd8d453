using System.Collections.Generic;
using System.Linq;

namespace RenteVo.ObjectManager.Model
{
    /// <summary>
    /// Результат запроса структурной схемы для шкафа
    /// </summary>
    public class StructuralSchema
    {
        public int CabinetId { get; set; }
        public string CabinetName { get; set; }
        public string CabinetLongName { get; set; }
        public int CabinetNumber { get; set; }

        public List<DaliLineSchema> Lines { get; set; } = new List<DaliLineSchema>();

        /// <summary>Общее количество устройств в шкафу</summary>
        public int TotalDeviceCount => Lines?.Sum(l => l.TotalDeviceCount) ?? 0;

        /// <summary>Общий ток в шкафу (мА)</summary>
        public double TotalCurrent => Lines?.Sum(l => l.TotalCurrent) ?? 0;

        /// <summary>
        /// Устройства, у которых расчётные поля AW_MF_ДС2_ШКАФ / AW_MF_ДС2_ЛИНИЯ
        /// расходятся с фактическими DevCab / DevLin.
        /// </summary>
        public List<DeviceMismatchInfo> MismatchedDevices { get; set; } = new List<DeviceMismatchInfo>();
    }

    /// <summary>
    /// Линия DALI в шкафу
    /// </summary>
    public class DaliLineSchema
    {
        /// <summary>Номер линии (1..N)</summary>
        public int LineNumber { get; set; }

        /// <summary>Устройства на линии, сгруппированные по типу</summary>
        public List<DeviceGroupSchema> DeviceGroups { get; set; } = new List<DeviceGroupSchema>();

        /// <summary>Длина линии (м)</summary>
        public double TotalLength { get; set; }

        /// <summary>Общее количество устройств на линии</summary>
        public int TotalDeviceCount => DeviceGroups?.Sum(g => g.Count) ?? 0;

        /// <summary>Общий ток на линии (мА)</summary>
        public double TotalCurrent => DeviceGroups?.Sum(g => g.TotalCurrent) ?? 0;

        /// <summary>Превышен ли лимит устройств на линии (64)</summary>
        public bool IsOverLimit => TotalDeviceCount > 64;

        /// <summary>Превышен ли ток линии (200 мА)</summary>
        public bool IsOverCurrent => TotalCurrent > 200;

        /// <summary>Есть ли проблемы с линией</summary>
        public bool HasProblems { get; set; }

        /// <summary>Список проблем линии</summary>
        public List<string> Problems { get; set; } = new List<string>();

        /// <summary>
        /// ID устройства-затравки линии (AW_MF_ДС2_ЛИНИЯ_ЗАТРАВКА = 1).
        /// </summary>
        public int? LineSeedDeviceId { get; set; }
    }

    /// <summary>
    /// Одна строка-комбинация тип+контроллер из AW_MF_ДС2_КОНТРОЛЛЕР вместе с диапазоном номеров.
    /// Для детерминированного формирования подписей по всем комбинациям (для схем с непустым полем контроллера).
    /// </summary>
    public class ContypeRangeItem
    {
        /// <summary>Значение AW_MF_ДС2_КОНТРОЛЛЕР. Пустое = без контроллера.</summary>
        public string Contype { get; set; }

        /// <summary>Короткий диапазон номеров устройства: "1" или "18-23". Может быть пустой.</summary>
        public string Range { get; set; }

        /// <summary>Минимальный номер устройства в этой комбинации (для сортировки). 0 = не определён.</summary>
        public int MinDev { get; set; }

        /// <summary>Максимальный номер устройства в этой комбинации. 0 = не определён.</summary>
        public int MaxDev { get; set; }

        /// <summary>Есть ли расхождение AW_MF_ДС2_ШКАФ с фактическим DevCab (для этой комбинации).</summary>
        public bool HasCabinetMismatch { get; set; }

        /// <summary>Есть ли расхождение AW_MF_ДС2_ЛИНИЯ с фактическим DevLin (для этой комбинации).</summary>
        public bool HasLineMismatch { get; set; }
    }

    /// <summary>
    /// Группа устройств одного типа на линии
    /// </summary>
    public class DeviceGroupSchema
    {
        /// <summary>Полный тип устройства (AW_MF_ТИП)</summary>
        public string DeviceType { get; set; }

        /// <summary>Краткий тип устройства (AW_MF_ТИПКР)</summary>
        public string DeviceTypeShort { get; set; }

        /// <summary>Количество устройств этого типа:
        /// уникальных номеров = DevDev.LastNum − DevDev.FirstNum + 1</summary>
        public int Count { get; set; }

        /// <summary>Первый номер устройства (AW_MF_ДС2_НОМЕР)</summary>
        public int MinDevNumber { get; set; }

        /// <summary>Последний номер устройства</summary>
        public int MaxDevNumber { get; set; }

        /// <summary>Ток одного устройства (мА)</summary>
        public double CurrentPerDevice { get; set; }

        /// <summary>Общий ток группы устройств (мА)</summary>
        public double TotalCurrent => Count * CurrentPerDevice;

        /// <summary>Диапазон номеров для подписи (например "1-64" или "1")</summary>
        public string NumberRange { get; set; }

        /// <summary>
        /// Список комбинаций "AW_MF_ДС2_КОНТРОЛЛЕР" для устройств этой группы вместе с числовыми диапазонами.
        /// Пусто для групп без контроллера — тогда применяется
        /// single-диапазон через <see cref="NumberRange"/>.
        /// </summary>
        public List<ContypeRangeItem> NumberRanges { get; set; } = new List<ContypeRangeItem>();

        /// <summary>
        /// Есть ли расхождение AW_MF_ДС2_ШКАФ с фактическим DevCab (для всей группы).
        /// </summary>
        public bool HasCabinetMismatch { get; set; }

        /// <summary>
        /// Есть ли расхождение AW_MF_ДС2_ЛИНИЯ с фактическим DevLin (для всей группы).
        /// </summary>
        public bool HasLineMismatch { get; set; }
    }

    /// <summary>
    /// Параметры генерации схемы на чертеже
    /// </summary>
    public class SchemaGenerateParams
    {
        /// <summary>ID шкафа</summary>
        public int CabinetId { get; set; }

        /// <summary>Расстояние между линиями DALI (мм)</summary>
        public double LineSpacing { get; set; } = 40;

        /// <summary>Расстояние между группами устройств (мм)</summary>
        public double BlockSpacing { get; set; } = 50;

        /// <summary>Начальная X-координата для первой линии</summary>
        public double StartX { get; set; } = 50;

        /// <summary>Начальная Y-координата для первой линии</summary>
        public double StartY { get; set; } = 200;

        /// <summary>Масштаб (0.5, 1.0, 2.0)</summary>
        public double Scale { get; set; } = 1.0;
    }

    /// <summary>
    /// Результат генерации схемы
    /// </summary>
    public class SchemaGenerateResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int ObjectsCreated { get; set; }
        /// <summary>
        /// Holds only objects that were created; skipped or failed ones are absent, so its count
        /// equals ObjectsCreated.
        /// </summary>
        public List<int> CreatedObjectIds { get; set; } = new List<int>();
    }

    public class CabinetRequest
    {
        public int cabinetId { get; set; }
    }
}
