/*
 * Checks the property identifiers used to write group and per-floor numbers, and flattens matched
 * paths into per-room write lists. TryValidateWriteFields always requires the floor-number field
 * and also requires the group field only in "building" plan mode. Both fields are parsed into a
 * SimpleFlatographyFieldRef by TryResolveField. CollectRoomValues and CollectFloorRoomValues turn
 * each accepted GroupPathMatch into one entry per positive room id, carrying the number and its
 * invariant-culture text.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace RenteVo.TepManager;

public class Config
{
    public object? Forms { get; set; }
}

internal static class GroupNumberWritePlan
{
    public const string FloorNumberRequiredError = "Задайте свойство «Номер на этаже» в настройках";

    /// <summary>
    /// Comparison trims and ignores case, so " Building " counts and null does not.
    /// </summary>
    public static bool WritesGroupNumbers(string? planViewMode) =>
        string.Equals(planViewMode?.Trim(), "building", StringComparison.OrdinalIgnoreCase);

    public static bool TryValidateWriteFields(
        string? planViewMode,
        string? groupPropertyId,
        string? floorNumberPropertyId,
        out SimpleFlatographyFieldRef groupField,
        out SimpleFlatographyFieldRef floorField,
        out bool writeGroup,
        out string? error)
    {
        groupField = default;
        floorField = default;
        // Assigned before any early return, so callers see the mode even when validation fails.
        writeGroup = WritesGroupNumbers(planViewMode);
        error = null;

        // A blank floor id gets its own message instead of the generic group-number text from
        // TryResolveField.
        if (string.IsNullOrWhiteSpace(floorNumberPropertyId))
        {
            error = FloorNumberRequiredError;
            return false;
        }

        if (!TryResolveField(floorNumberPropertyId, out floorField, out error))
            return false;

        // Outside building mode the group id is not checked at all and groupField stays default.
        if (writeGroup && !TryResolveField(groupPropertyId, out groupField, out error))
            return false;

        return true;
    }

    public static bool TryResolveField(string? fieldId, out SimpleFlatographyFieldRef fieldRef, out string? error)
    {
        fieldRef = default;
        error = null;

        if (string.IsNullOrWhiteSpace(fieldId))
        {
            error = "В шаблоне не задано свойство или параметр номера группы.";
            return false;
        }

        if (!SimpleFlatographyFieldRef.TryParse(fieldId, out fieldRef))
        {
            error = "Некорректный идентификатор поля номера группы.";
            return false;
        }

        return true;
    }

    public static bool TryResolvePropertyGuid(string? fieldId, out Guid guid, out string? error)
    {
        guid = Guid.Empty;
        if (!TryResolveField(fieldId, out var fieldRef, out error))
            return false;

        guid = fieldRef.Guid;
        return true;
    }

    /// <summary>
    /// Example: a matched entry with ProposedNumber 7 and RoomIds {12, 0, 15} yields (12, 7, "7")
    /// and (15, 7, "7"). Duplicate room ids across matches are all kept.
    /// </summary>
    public static List<(int RoomId, int Number, string Text)> CollectRoomValues(IEnumerable<GroupPathMatch>? matches)
    {
        var list = new List<(int RoomId, int Number, string Text)>();
        if (matches == null)
            return list;

        foreach (var match in matches)
        {
            if (match == null || !match.Matched || match.ProposedNumber <= 0 || match.RoomIds == null)
                continue;

            var text = match.ProposedNumber.ToString(CultureInfo.InvariantCulture);
            foreach (var roomId in match.RoomIds)
            {
                if (roomId > 0)
                    list.Add((roomId, match.ProposedNumber, text));
            }
        }

        return list;
    }

    public static List<(int RoomId, int Number, string Text)> CollectFloorRoomValues(
        IEnumerable<GroupPathMatch>? matches)
    {
        var list = new List<(int RoomId, int Number, string Text)>();
        if (matches == null)
            return list;

        foreach (var match in matches)
        {
            if (match == null || !match.Matched || match.ProposedNumber <= 0 || match.RoomIds == null)
                continue;
            // A positive group number is still required, and the floor number must also be
            // positive. The tuple's Number is then the floor number.
            if (match.ProposedFloorNumber <= 0)
                continue;

            var text = match.ProposedFloorNumber.ToString(CultureInfo.InvariantCulture);
            foreach (var roomId in match.RoomIds)
            {
                if (roomId > 0)
                    list.Add((roomId, match.ProposedFloorNumber, text));
            }
        }

        return list;
    }

    public static bool IsRoomNumberField(SimpleFlatographyFieldRef fieldRef)
    {
        // The fixed GUID is parsed on every call, and only an exact Guid match counts.
        return Guid.TryParse("b44d9acd-bd51-4ca4-96a8-2a3f92a685b5", out var roomNumberGuid)
            && fieldRef.Guid == roomNumberGuid;
    }
}
