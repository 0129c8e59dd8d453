namespace RenteVo.TepManager;

/// <summary>Запрос на нанесение вручную выбранных групп в выбранный раздел.</summary>
internal class WriteSelectedGroupsRequest
{
    /// <summary>Локальный Id выбранного раздела.</summary>
    public int TargetObjectId { get; set; }

    /// <summary>Выбранные группы, которые нужно нанести.</summary>
    public List<GroupResultDto> SelectedGroups { get; set; } = [];

    /// <summary>Свойство для записи жилой площади уровня.</summary>
    public string? WriteLevelLivingAreaPropertyId { get; set; }

    /// <summary>Свойство для записи полной площади уровня.</summary>
    public string? WriteLevelFullAreaPropertyId { get; set; }

    /// <summary>Свойство для записи общей площади уровня.</summary>
    public string? WriteLevelTotalAreaPropertyId { get; set; }
}
