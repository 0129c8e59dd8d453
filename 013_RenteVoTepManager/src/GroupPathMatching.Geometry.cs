/*
 * Plane geometry for numbering room groups along a path. Rooms are gathered into GroupCentroid
 * objects, either by floor number or by group key, and always within their section. Path points
 * are then matched in one of three ways: to the nearest free group, to the rooms inside template
 * contours, or by giving each room to its nearest point. Manual edits can then move rooms between
 * matches and rebuild them. Numbering runs after matching, either per level with
 * AssignLocalNumbers, or across levels with StampMatchLevel followed by AssignScopedNumbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenteVo.TepManager;

/// <summary>
/// Геометрия нумерации групп по пути: группы из помещений, порядок пути, сопоставление точек пути
/// с группами, контурами шаблонов или помещениями, правки вручную и сквозные номера.
/// Номер на пути: lastBelow + порядковый номер совпавшей точки (с 1).
/// </summary>
internal static class GroupPathMatching
{
    /// <summary>Центр тяжести многоугольника; для вырожденного - среднее вершин.</summary>
    public static (double X, double Y) Centroid(IReadOnlyList<(double X, double Y)> points)
    {
        // An empty or null point list gives the origin.
        if (points == null || points.Count == 0) return (0d, 0d);
        // Shoelace sums: a is twice the signed area, and the centroid is each sum divided by 3a.
        // For the square (0,0),(2,0),(2,2),(0,2), a = 8 and cx = cy = 24, giving (1, 1).
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var q = points[(i + 1) % points.Count];
            double cross = p.X * q.Y - q.X * p.Y;
            a += cross;
            cx += (p.X + q.X) * cross;
            cy += (p.Y + q.Y) * cross;
        }
        // Collinear points, or fewer than three, give an area near zero, so the mean of the
        // vertices is used instead of dividing by it.
        if (Math.Abs(a) < 1e-9)
            return (points.Average(p => p.X), points.Average(p => p.Y));
        return (cx / (3 * a), cy / (3 * a));
    }

    /// <summary>
    /// A blank active section includes everything. Otherwise keys are trimmed and compared ignoring
    /// case, and a null section never matches a non-blank active one.
    /// </summary>
    public static bool ScopeIncludesSection(string? sectionKey, string? activeSectionKey) =>
        string.IsNullOrWhiteSpace(activeSectionKey)
        || string.Equals(activeSectionKey!.Trim(), sectionKey?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Номера этажа на помещениях есть - группы строятся по ним.</summary>
    public static bool PreferFloorNumbers(IEnumerable<RoomPlanPoint> rooms) =>
        rooms != null && rooms.Any(r => r != null && !r.FloorPropertyEmpty && r.FloorNumber > 0);

    public static List<GroupCentroid> GroupsForPath(IEnumerable<RoomPlanPoint> rooms)
    {
        var list = (rooms ?? Enumerable.Empty<RoomPlanPoint>()).Where(r => r != null).ToList();
        // If any room has a floor number, floor numbers are preferred for the whole list.
        return BuildGroupsFromRooms(list, PreferFloorNumbers(list));
    }

    /// <summary>
    /// Помещения одного ключа группы (или одного номера на этаже) - одна группа; помещение без
    /// ключа - своя пустая группа.
    /// </summary>
    public static List<GroupCentroid> BuildGroupsFromRooms(IEnumerable<RoomPlanPoint> rooms, bool preferFloorDigits)
    {
        var result = new List<GroupCentroid>();
        var byKey = new Dictionary<string, List<RoomPlanPoint>>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rooms ?? Enumerable.Empty<RoomPlanPoint>())
        {
            if (r == null) continue;
            // For example, floor 3 in section "A" gives key "#3|A". A room with no usable floor
            // and group key " G1 " gives "G1|A", even when floor numbers are preferred.
            string key = preferFloorDigits && !r.FloorPropertyEmpty && r.FloorNumber > 0
                ? "#" + r.FloorNumber.ToString(CultureInfo.InvariantCulture) + "|" + r.SectionKey
                : string.IsNullOrWhiteSpace(r.GroupKey) ? null : r.GroupKey.Trim() + "|" + r.SectionKey;
            if (key == null)
            {
                // A room without any key gets its own empty group. Such groups come before all
                // keyed groups in the result.
                result.Add(SoloRoomGroup(r, true));
                continue;
            }
            // Keys are compared ignoring case, so "g1|A" and "G1|A" merge into one group.
            if (!byKey.TryGetValue(key, out var list)) byKey[key] = list = new List<RoomPlanPoint>();
            list.Add(r);
        }
        foreach (var kv in byKey)
        {
            var first = kv.Value[0];
            int number = 0;
            // The number comes from the first room only: its floor for "#" keys, otherwise
            // GroupPathCodec's parse of its group key.
            if (kv.Key.StartsWith("#", StringComparison.Ordinal)) number = first.FloorNumber;
            else GroupPathCodec.TryParseGroupNumber(first.GroupKey, out number);
            var g = FromRooms(kv.Value);
            g.GroupKey = first.GroupKey ?? string.Empty;
            g.Number = number;
            // A number of zero or less marks the group as empty.
            g.Empty = number <= 0;
            result.Add(g);
        }
        return result;
    }

    public static GroupCentroid SoloRoomGroup(RoomPlanPoint room, bool empty)
    {
        var g = FromRooms(new List<RoomPlanPoint> { room });
        g.GroupKey = empty ? string.Empty : room.GroupKey ?? string.Empty;
        g.Empty = empty;
        return g;
    }

    private static GroupCentroid FromRooms(List<RoomPlanPoint> rooms)
    {
        // Only outlines with at least three points count. The centre is the mean of the room
        // points, not the centroid of the outlines.
        var contours = rooms.Where(r => r.Outline != null && r.Outline.Count >= 3).Select(r => r.Outline!.ToList()).ToList();
        var all = contours.SelectMany(c => c).ToList();
        var center = rooms.Count == 1 ? (rooms[0].X, rooms[0].Y) : (rooms.Average(r => r.X), rooms.Average(r => r.Y));
        return new GroupCentroid
        {
            FamilyKey = rooms[0].FamilyKey ?? string.Empty,
            SectionKey = rooms[0].SectionKey,
            X = center.Item1,
            Y = center.Item2,
            RoomIds = rooms.Select(r => r.Id).ToList(),
            Contour = contours.Count == 1 ? contours[0] : ConvexHull(all),
            Contours = contours
        };
    }

    /// <summary>Выпуклая оболочка (монотонная цепь)</summary>
    private static List<(double X, double Y)> ConvexHull(List<(double X, double Y)> points)
    {
        // Monotone chain: after sorting by X then by Y, the first pass builds the lower hull and
        // the second pass the upper hull. Fewer than three distinct points are returned as they
        // are.
        var p = points.Distinct().OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        if (p.Count < 3) return p;
        double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var hull = new List<(double X, double Y)>();
        for (int pass = 0; pass < 2; pass++)
        {
            int start = hull.Count;
            foreach (var q in pass == 0 ? p : Enumerable.Reverse(p))
            {
                // A cross product of zero or less removes the last point, so collinear points are
                // dropped and only left turns remain.
                while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], q) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(q);
            }
            // The last point of each pass is dropped because it is the first point of the other
            // pass.
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    /// <summary>Порядок пути: по номеру группы, затем по положению.</summary>
    public static IEnumerable<GroupCentroid> OrderForPath(IEnumerable<GroupCentroid> groups) =>
        (groups ?? Enumerable.Empty<GroupCentroid>()).Where(g => g != null)
            .OrderBy(g => g.Number).ThenBy(g => g.Y).ThenBy(g => g.X);

    /// <summary>
    /// Only numbered groups make the path, visited in number order, with ties broken by Y and then
    /// by X.
    /// </summary>
    public static List<(double X, double Y)> InferPath(IEnumerable<GroupCentroid> groups) =>
        OrderForPath(groups).Where(g => g.Number > 0).Select(g => (g.X, g.Y)).ToList();

    private static double Distance(double x1, double y1, double x2, double y2) =>
        Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

    /// <summary>
    /// With lastBelow 12, the point at index 0 proposes 13. The target stays at the path point
    /// until Take sets it.
    /// </summary>
    private static GroupPathMatch NewMatch(int index, (double X, double Y) point, int lastBelow) => new GroupPathMatch
    {
        PathIndex = index,
        ProposedNumber = lastBelow + index + 1,
        PathX = point.X,
        PathY = point.Y,
        TargetX = point.X,
        TargetY = point.Y
    };

    private static void Take(GroupPathMatch m, GroupCentroid g)
    {
        m.Matched = true;
        m.GroupKey = g.GroupKey;
        m.FamilyKey = g.FamilyKey;
        m.SectionKey = g.SectionKey;
        m.TargetX = g.X;
        m.TargetY = g.Y;
        // The room ids are copied so later edits to the match leave the group's list alone; the
        // contour lists are shared.
        m.RoomIds = g.RoomIds.ToList();
        m.Contour = g.Contour;
        m.Contours = g.Contours;
        m.Holes = g.Holes;
    }

    /// <summary>Каждой точке пути - ближайшая свободная группа не дальше maxDistance.</summary>
    public static List<GroupPathMatch> MatchGroups(List<(double X, double Y)> pathPoints, IEnumerable<GroupCentroid> groups, int lastBelow, double maxDistance)
    {
        // Groups with no rooms cannot be matched, and each group is taken at most once.
        var free = (groups ?? Enumerable.Empty<GroupCentroid>()).Where(g => g != null && g.RoomIds.Count > 0).ToList();
        var result = new List<GroupPathMatch>();
        for (int i = 0; i < (pathPoints?.Count ?? 0); i++)
        {
            var p = pathPoints[i];
            var m = NewMatch(i, p, lastBelow);
            // Greedy in path order: an earlier point can take a group that lies closer to a later
            // one. Points left without a group keep their defaults.
            var best = free.OrderBy(g => Distance(g.X, g.Y, p.X, p.Y)).FirstOrDefault();
            // maxDistance is inclusive.
            if (best != null && Distance(best.X, best.Y, p.X, p.Y) <= maxDistance)
            {
                Take(m, best);
                free.Remove(best);
            }
            result.Add(m);
        }
        return result;
    }

    private static bool Inside(IReadOnlyList<(double X, double Y)> poly, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            // Even-odd ray casting. The division runs only when the two Y values straddle y, so
            // the divisor is never zero. A point exactly on an edge may land on either side.
            if ((poly[i].Y > y) != (poly[j].Y > y)
                && x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    private static GroupPathMatch WithRooms(GroupPathMatch m, List<RoomPlanPoint> rooms)
    {
        // With no rooms the match is returned unchanged. Otherwise the group key is taken from the
        // first room as it is, which may be null.
        if (rooms.Count == 0) return m;
        var g = FromRooms(rooms);
        g.GroupKey = rooms[0].GroupKey;
        Take(m, g);
        return m;
    }

    /// <summary>Помещения, чья точка внутри контура шаблона i, - группа точки пути i.</summary>
    public static List<GroupPathMatch> AssignRoomsToContours(IReadOnlyList<GroupContourTemplate> templates, List<RoomPlanPoint> planRooms, List<(double X, double Y)> pathPoints, int lastBelow)
    {
        // Each room is given to at most one template, the earliest index that contains it.
        // Templates beyond the path's length are ignored, and points beyond the templates get no
        // rooms.
        var left = (planRooms ?? new List<RoomPlanPoint>()).Where(r => r != null).ToList();
        var result = new List<GroupPathMatch>();
        for (int i = 0; i < pathPoints.Count; i++)
        {
            var t = i < templates.Count ? templates[i] : null;
            var rooms = t?.Contour != null && t.Contour.Count >= 3 ? left.Where(r => Inside(t.Contour, r.X, r.Y)).ToList() : new List<RoomPlanPoint>();
            left.RemoveAll(rooms.Contains);
            result.Add(WithRooms(NewMatch(i, pathPoints[i], lastBelow), rooms));
        }
        return result;
    }

    /// <summary>Каждое помещение - к ближайшей точке пути не дальше maxDistance.</summary>
    public static List<GroupPathMatch> AssignRoomsToPath(List<(double X, double Y)> pathPoints, List<RoomPlanPoint> planRooms, int lastBelow, double maxDistance)
    {
        var byPoint = pathPoints.Select(_ => new List<RoomPlanPoint>()).ToList();
        foreach (var r in planRooms ?? new List<RoomPlanPoint>())
        {
            if (r == null || pathPoints.Count == 0) continue;
            // On equal distances the lowest point index wins, because OrderBy is stable.
            int best = Enumerable.Range(0, pathPoints.Count).OrderBy(i => Distance(pathPoints[i].X, pathPoints[i].Y, r.X, r.Y)).First();
            if (Distance(pathPoints[best].X, pathPoints[best].Y, r.X, r.Y) <= maxDistance) byPoint[best].Add(r);
        }
        // Points that receive no rooms stay unmatched, with their default number.
        return byPoint.Select((rooms, i) => WithRooms(NewMatch(i, pathPoints[i], lastBelow), rooms)).ToList();
    }

    /// <summary>
    /// Правки: id помещения - индекс точки пути (null - помещение снимается с пути). Совпадения
    /// пересобираются из своих помещений.
    /// </summary>
    public static void ApplyGroupEdits(List<GroupPathMatch> matches, IReadOnlyDictionary<string, int?>? edits, IReadOnlyList<RoomPlanPoint> planRooms)
    {
        if (matches == null || edits == null || edits.Count == 0) return;
        // When room ids repeat, the first room with that id is used.
        var rooms = (planRooms ?? new List<RoomPlanPoint>()).Where(r => r != null).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        var touched = new HashSet<GroupPathMatch>();
        foreach (var kv in edits)
        {
            // Edit keys are room ids as text; keys that are not integers are skipped.
            if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) continue;
            // The room is first removed from every match that holds it, and each of those matches
            // is marked for rebuilding.
            foreach (var m in matches.Where(m => m.RoomIds.Remove(id))) touched.Add(m);
            // For example, {"17": 2} moves room 17 into match 2. A null or out-of-range index only
            // removes the room.
            if (kv.Value is int idx && idx >= 0 && idx < matches.Count)
            {
                matches[idx].RoomIds.Add(id);
                touched.Add(matches[idx]);
            }
        }
        foreach (var m in touched)
        {
            // Ids not found among the plan rooms are dropped. The match is then reset, so a match
            // left with no rooms ends up unmatched with empty lists.
            var own = m.RoomIds.Where(rooms.ContainsKey).Select(id => rooms[id]).ToList();
            m.Matched = false;
            m.RoomIds = new List<int>();
            m.Contour = new List<(double X, double Y)>();
            m.Contours = new List<List<(double X, double Y)>>();
            WithRooms(m, own);
        }
    }

    /// <summary>Совпадения из одних правок: индекс точки пути - группа его помещений.</summary>
    public static List<GroupPathMatch> MatchesFromGroupEdits(IReadOnlyDictionary<string, int?>? edits, IReadOnlyList<RoomPlanPoint> planRooms, int offset)
    {
        var result = new List<GroupPathMatch>();
        if (edits == null) return result;
        // The count is the highest index plus one: values {0, 3, null} give 4 matches, all with
        // path points at the origin.
        int count = edits.Values.Where(v => v is >= 0).Select(v => v!.Value + 1).DefaultIfEmpty(0).Max();
        for (int i = 0; i < count; i++) result.Add(NewMatch(i, (0d, 0d), offset));
        ApplyGroupEdits(result, edits, planRooms);
        return result;
    }

    /// <summary>Совпавшие точки получают номера подряд: lastBelow + 1, + 2...; номер на этаже - с 1.</summary>
    public static void AssignLocalNumbers(List<GroupPathMatch> matches, int lastBelow)
    {
        // Unmatched points are skipped. With lastBelow 10 and matches at indices 0, 2 and 3, they
        // get 11, 12 and 13, and floor numbers 1, 2 and 3.
        int n = 0;
        foreach (var m in (matches ?? new List<GroupPathMatch>()).OrderBy(m => m.PathIndex))
        {
            if (!m.Matched) continue;
            n++;
            m.ProposedNumber = lastBelow + n;
            m.ProposedFloorNumber = n;
        }
    }

    public static void StampMatchLevel(List<GroupPathMatch> matches, int levelId, double elevation)
    {
        foreach (var m in matches ?? new List<GroupPathMatch>())
        {
            m.LevelId = levelId;
            m.LevelElevation = elevation;
        }
    }

    /// <summary>
    /// Сквозные номера по уровням снизу вверх (в секции, если она выбрана), начиная с startNumber;
    /// номер на этаже - из помещений, если он на них есть.
    /// </summary>
    public static void AssignScopedNumbers(List<GroupPathMatch> matches, int startNumber, string? activeSectionKey, IReadOnlyList<RoomPlanPoint> rooms)
    {
        var floorByRoom = (rooms ?? new List<RoomPlanPoint>()).Where(r => r != null && !r.FloorPropertyEmpty && r.FloorNumber > 0)
            .GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().FloorNumber);
        // Numbering never starts below 1. Matches outside the active section keep their earlier
        // numbers.
        int next = Math.Max(1, startNumber);
        foreach (var m in matches.Where(m => m.Matched && ScopeIncludesSection(m.SectionKey, activeSectionKey))
                     .OrderBy(m => m.LevelElevation).ThenBy(m => m.PathIndex))
        {
            m.ProposedNumber = next++;
            // Uses the first room with a floor number. FirstOrDefault gives 0 when there is none,
            // and then the floor number is left unchanged.
            var floor = m.RoomIds.Where(floorByRoom.ContainsKey).Select(id => floorByRoom[id]).FirstOrDefault();
            if (floor > 0) m.ProposedFloorNumber = floor;
        }
    }

    /// <summary>Ручная раскраска: номер на этаже - порядок совпавших точек пути.</summary>
    public static void AssignManualPaintFloorNumbers(List<GroupPathMatch> matches)
    {
        int n = 0;
        foreach (var m in matches.Where(m => m.Matched).OrderBy(m => m.PathIndex))
            m.ProposedFloorNumber = ++n;
    }

    /// <summary>Ближайший уровень ниже текущего, у которого есть нумерация; 0 - такого нет.</summary>
    public static int PickNearestLowerSourceLevel(IEnumerable<(int LevelId, double Elevation, bool HasNumbering)> candidates, int currentLevelId)
    {
        // If the current level is not in the list, 0 is returned. Otherwise the highest level with
        // numbering below it is chosen, and 0 if there is none.
        var list = (candidates ?? Enumerable.Empty<(int LevelId, double Elevation, bool HasNumbering)>()).ToList();
        var current = list.FirstOrDefault(c => c.LevelId == currentLevelId);
        if (current.LevelId != currentLevelId) return 0;
        return list.Where(c => c.LevelId != currentLevelId && c.HasNumbering && c.Elevation < current.Elevation)
            .OrderByDescending(c => c.Elevation).Select(c => c.LevelId).FirstOrDefault();
    }
}
