namespace RenteVo.TepManager;

/// <summary>Запрос на запись итогов уровня в Cube Level.</summary>
internal class WriteCubeLevelTotalsRequest
{
    /// <summary>Локальный Id Cube Level.</summary>
    public int CubeObjectId { get; set; }

    /// <summary>Сумма жилых площадей помещений.</summary>
    public double SumLivingArea { get; set; }

    /// <summary>Сумма полных площадей помещений.</summary>
    public double SumFullArea { get; set; }

    /// <summary>Сумма общих площадей помещений.</summary>
    public double SumTotalArea { get; set; }

    /// <summary>Свойство для записи жилой площади в Cube.</summary>
    public string? WriteLevelLivingAreaPropertyId { get; set; }

    /// <summary>Свойство для записи полной площади в Cube.</summary>
    public string? WriteLevelFullAreaPropertyId { get; set; }

    /// <summary>Свойство для записи общей площади в Cube.</summary>
    public string? WriteLevelTotalAreaPropertyId { get; set; }
}
