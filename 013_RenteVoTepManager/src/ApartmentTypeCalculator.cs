/*
 * Derives an apartment type label: the "Ст" marker when the residential room count and total area
 * both fit the studio limits, otherwise the room count as text. A zero room count is flagged as
 * ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenteVo.TepManager;

internal static class ApartmentTypeCalculator
{
    private const double AreaStaleEpsilonM2 = 0.01;

    public static string Calculate(
        int residentialRoomCount,
        double sumTotalAreaM2,
        int studioMaxResidentialRooms,
        double studioMaxTotalAreaM2,
        string overflowFallback,
        out bool ambiguous)
    {
        ambiguous = false;

        if (residentialRoomCount == 0)
        {
            ambiguous = true;
            if (!string.IsNullOrWhiteSpace(overflowFallback))
                return overflowFallback.Trim();
            return "-";
        }

        // Non-positive limits fall back to one room and 30 m².
        int maxRooms = studioMaxResidentialRooms > 0 ? studioMaxResidentialRooms : 1;
        double maxArea = studioMaxTotalAreaM2 > 0 ? studioMaxTotalAreaM2 : 30.0;

        // The epsilon tolerates small area rounding; with defaults, 1 room at 30.005 m² gives
        // "Ст", 30.02 m² gives "1", and a zero or negative area always gives the count.
        if (residentialRoomCount <= maxRooms && sumTotalAreaM2 > 0 && sumTotalAreaM2 <= maxArea + AreaStaleEpsilonM2)
            return "Ст";

        return residentialRoomCount.ToString(CultureInfo.InvariantCulture);
    }

    public static int CountResidentialRooms(IEnumerable<RoomExtract>? rooms)
    {
        if (rooms == null)
            return 0;

        return rooms.Count(r => r != null && r.IsResidentialForCount && !r.IsSummerRoom);
    }
}
