/*
 * Data holders for matching path points to room groups. GroupCentroid describes a group's
 * position, rooms and outlines; GroupPathMatch holds the outcome for one path point; RoomPlanPoint
 * carries one room's plan data. NumberingScope is the only type with logic: it reads plan mode,
 * active section and start number from a CalculateRequest.
 */
using System.Collections.Generic;

namespace RenteVo.TepManager;

internal sealed class GroupCentroid
{
    public string GroupKey { get; set; } = "";
    public string FamilyKey { get; set; } = "";
    public string? SectionKey { get; set; }
    public int Number { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public bool Empty { get; set; }
    public List<int> RoomIds { get; set; } = new();
    public List<(double X, double Y)> Contour { get; set; } = new();
    public List<List<(double X, double Y)>> Contours { get; set; } = new();
    public List<List<(double X, double Y)>> Holes { get; set; } = new();
}

internal sealed class GroupPathMatch
{
    public int PathIndex { get; set; }
    public int ProposedNumber { get; set; }
    /// <summary>Номер этажа из точки пути с шаблона (если задан).</summary>
    public int ProposedFloorNumber { get; set; }
    public int LevelId { get; set; }
    public double LevelElevation { get; set; }
    public double PathX { get; set; }
    public double PathY { get; set; }
    /// <summary>
    /// GroupNumberWritePlan.CollectRoomValues uses an entry only when this is true, ProposedNumber
    /// is positive and RoomIds is non-null.
    /// </summary>
    public bool Matched { get; set; }
    public string? GroupKey { get; set; }
    public string? FamilyKey { get; set; }
    public string? SectionKey { get; set; }
    public double TargetX { get; set; }
    public double TargetY { get; set; }
    /// <summary>
    /// Ids of zero or below are skipped when write lists are built.
    /// </summary>
    public List<int> RoomIds { get; set; } = new();
    public List<(double X, double Y)> Contour { get; set; } = new();
    public List<List<(double X, double Y)>> Contours { get; set; } = new();
    public List<List<(double X, double Y)>> Holes { get; set; } = new();
}

internal sealed class RoomPlanPoint
{
    public int Id { get; set; }
    public string GroupKey { get; set; } = "";
    public string FamilyKey { get; set; } = "";
    public string? SectionKey { get; set; }
    /// <summary>Свойство «Группа» на помещении пустует.</summary>
    public bool GroupPropertyEmpty { get; set; }
    /// <summary>Свойство «Номер на этаже» на помещении пустует или <c>0</c>.</summary>
    public bool FloorPropertyEmpty { get; set; } = true;
    public int FloorNumber { get; set; }
    public int LevelId { get; set; }
    public string LevelName { get; set; } = "";
    public double LevelElevation { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Контур помещения в координатах уровня (если есть).</summary>
    public List<(double X, double Y)>? Outline { get; set; }
}

internal sealed class NumberingScope
{
    public bool BuildingView { get; set; }
    public string? ActiveSectionKey { get; set; }
    public int StartNumber { get; set; } = 1;
    public int CurrentLevelId { get; set; }

    /// <summary>
    /// A null request yields a non-building view with no active section and a start number of 1.
    /// </summary>
    public static NumberingScope FromRequest(CalculateRequest? request, int currentLevelId) =>
        new()
        {
            BuildingView = string.Equals(
                request?.PlanViewMode?.Trim(),
                "building",
                System.StringComparison.OrdinalIgnoreCase),
            ActiveSectionKey = string.IsNullOrWhiteSpace(request?.ActiveSectionKey)
                ? null
                : request!.ActiveSectionKey!.Trim(),
            StartNumber = request?.StartNumber is > 0 ? request.StartNumber.Value : 1,
            CurrentLevelId = currentLevelId
        };

    /// <summary>
    /// With no active section every key is included. Otherwise comparison ignores case, so "A"
    /// includes "a", and a null key is excluded.
    /// </summary>
    public bool IncludesSection(string? sectionKey)
    {
        if (ActiveSectionKey == null)
            return true;

        return string.Equals(ActiveSectionKey, sectionKey, System.StringComparison.OrdinalIgnoreCase);
    }
}
