using System.Collections.Generic;
using RenteVo.Generator.Geometry;
using RenteVo.Generator.Models;

namespace RenteVo.Generator.Services
{
    /// <summary>Источник исходного контура (окно / контур помещения / источник обёртки).</summary>
    public sealed class LightingAreaSource
    {
        /// <summary>
        /// Id of the source object in the model.
        /// </summary>
        public int ObjectId { get; init; }
        /// <summary>Уровень источника.</summary>
        public int LevelId { get; init; }
        /// <summary>Имя источника.</summary>
        public string ObjectName { get; init; }
        /// <summary>p_ctype источника, если задан.</summary>
        public string ControlTypeRaw { get; init; }
        /// <summary>
        /// Outline points as X,Y pairs; used as the zone outline when SharpContour has fewer than
        /// four points.
        /// </summary>
        public List<(double X, double Y)> Outline { get; init; }
        /// <summary>
        /// Axis angle of the source in radians.
        /// </summary>
        public double AxisAngleRad { get; init; }

        /// <summary>Полный контур.</summary>
        public List<(double X, double Y)> Contour { get; init; }

        /// <summary>Острый контур (без скругления); может быть null.</summary>
        public List<(double X, double Y)> SharpContour { get; init; }

        public RenteVo.Generator.Geometry.PolygonOperations.SharpContourResult SharpContourInfo { get; init; }

        /// <summary>Контур зоны: <see cref="SharpContour"/>, если в нём не меньше
        /// четырёх точек, иначе <see cref="Outline"/>.</summary>
        public List<(double X, double Y)> ZoneOutline => SharpContour is { Count: >= 4 } ? SharpContour : Outline;

        /// <summary>
        /// Address parts default to empty strings, never null, when not set.
        /// </summary>
        public string Cab { get; init; } = "";
        public string Lin { get; init; } = "";
        public string Dev { get; init; } = "";

        /// <summary>
        /// Center point of the source, as an X,Y pair.
        /// </summary>
        public (double X, double Y) Center { get; init; }
    }

    /// <summary>Источники адресации LA и синонимы для разбора адреса.</summary>
    public sealed class LaAddressingResolver
    {
        /// <summary>
        /// Sources checked for addressing; HasSources is false when the list is null or empty.
        /// </summary>
        public IReadOnlyList<LightingAreaSource> MsSources { get; init; }
        public string[] CabSynonyms { get; init; }
        public string[] LinSynonyms { get; init; }
        public string[] DevSynonyms { get; init; }

        public bool HasSources => MsSources is { Count: > 0 };
    }

    /// <summary>Параметры создания LA (вертикальное смещение, материал, скругление).</summary>
    public sealed class LightingAreaCreateOptions
    {
        /// <summary>Вертикальное смещение в мм.</summary>
        public double VerticalOffsetMm { get; init; }

        /// <summary>Материал; 0 — без материала.</summary>
        public int MaterialId { get; init; }

        /// <summary>Радиус скругления углов контура LA в мм; 0 — без скругления.</summary>
        public double RoundingRadiusMm { get; init; }

        /// <summary>Тип управления шаблонного объекта (`p_ctype`), по умолчанию `LA`.</summary>
        public string TemplateControlType { get; init; } = "LA";
    }

    /// <summary>Контекст отсечения LA: внутренний контур помещения, колонны
    /// и параметры проёмов.</summary>
    public sealed class LightingAreaClipContext
    {
        /// <summary>
        /// Inner room contour that LA zones are clipped against.
        /// </summary>
        public List<(double X, double Y)> RoomPolygonInset { get; init; }
        public List<ColumnFootprint> Columns { get; init; }
        public double OpeningRoundingMm { get; init; }
        /// <summary>
        /// Opening thickness in mm, defaulting to 4 when not set.
        /// </summary>
        public double OpeningThicknessMm { get; init; } = 4.0;
    }
}
