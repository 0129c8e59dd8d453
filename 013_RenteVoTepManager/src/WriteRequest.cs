namespace RenteVo.TepManager;

/// <summary>Запрос на нанесение результатов расчёта.
/// Общие параметры берутся из <see cref="SimpleFlatographyRequestBase"/>.</summary>
internal class WriteRequest : SimpleFlatographyRequestBase
{
    /// <summary>Результаты расчёта для нанесения.</summary>
    public List<GroupResultDto> Groups { get; set; } = [];

    /// <summary>Id свойства раздела.</summary>
    public string? SectionPropertyId { get; set; }

    /// <summary>Записывать только классификацию.</summary>
    public bool WriteClassificationOnly { get; set; }

    /// <summary>Свойство для записи жилой площади уровня.</summary>
    public string? WriteLevelLivingAreaPropertyId { get; set; }

    /// <summary>Свойство для записи полной площади уровня.</summary>
    public string? WriteLevelFullAreaPropertyId { get; set; }

    /// <summary>Свойство для записи общей площади уровня.</summary>
    public string? WriteLevelTotalAreaPropertyId { get; set; }

    /// <summary>Автоматически записывать итоги уровня.</summary>
    public bool AutoWriteLevelTotalsEnabled { get; set; }

    /// <summary>Тип объекта-куба уровня, куда записываются итоги.</summary>
    public string? CubeObjectType { get; set; }

    /// <summary>Имя стиля объекта-куба уровня.</summary>
    public string? CubeStyleName { get; set; }
}
