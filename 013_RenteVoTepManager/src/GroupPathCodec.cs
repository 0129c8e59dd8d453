/*
 * Packs a planar point path, plus group contours in the JSON form, into a short string and reads
 * it back. Encode writes a pipe-separated "v1" text: the first point rounded absolutely, then each
 * later point as its offset from the start divided by a quantum. Coarser quanta are tried until
 * the text fits MaxBlobChars. EncodeV2 writes JSON with rounded integer coordinates.
 * TryDecodeDocument sends trimmed text starting with "{" to the JSON reader and anything else to
 * the v1 reader, both filling a GroupPathDocument. The group-key helpers read the leading digits
 * of keys to find the highest group number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager;

/// <summary>
/// On decode, X and Y are set from the contour's centroid, and Number, FamilyKey and SectionKey
/// come from the JSON fields "n", "f" and "s".
/// </summary>
internal sealed class GroupContourTemplate
{
    public int Number { get; set; }
    public string FamilyKey { get; set; } = "";
    public string? SectionKey { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public List<(double X, double Y)> Contour { get; set; } = new();
}

/// <summary>
/// Groups is filled only by the JSON reader. The v1 form carries just points, the reference flag
/// and the maximum number.
/// </summary>
internal sealed class GroupPathDocument
{
    public bool IsReference { get; set; }
    public int MaxGroupNumber { get; set; }
    public List<(double X, double Y)> Points { get; set; } = new();
    public List<GroupContourTemplate> Groups { get; set; } = new();
}

internal static class GroupPathCodec
{
    public const int DefaultQuantumMm = 100;
    public const int MaxBlobChars = 240;
    public const double MatchThresholdMm = 2500;

    public static string? Encode(
        IReadOnlyList<(double X, double Y)>? points,
        bool isReference = false,
        int maxGroupNumber = 0)
    {
        if (points == null || points.Count == 0)
            return null;

        // Larger quanta shorten offsets but lose precision. A point 12 345 mm from the start
        // becomes 123 at quantum 100 (restored as 12 300) or 12 at quantum 1000 (restored as 12
        // 000).
        int[] quanta = { DefaultQuantumMm, 200, 500, 1000, 2000 };
        foreach (var quantum in quanta)
        {
            var blob = EncodeWithQuantum(points, quantum, isReference, maxGroupNumber);
            if (blob.Length <= MaxBlobChars)
                return blob;
        }

        // This last attempt is returned even if it is still longer than MaxBlobChars.
        return EncodeWithQuantum(points, 5000, isReference, maxGroupNumber);
    }

    public static bool TryDecode(string? blob, out List<(double X, double Y)> points, out bool isReference)
    {
        // Same as the four-argument overload, with the maximum group number discarded.
        return TryDecode(blob, out points, out isReference, out _);
    }

    public static bool TryDecode(string? blob, out List<(double X, double Y)> points, out bool isReference, out int maxGroupNumber)
    {
        points = new List<(double X, double Y)>();
        isReference = false;
        maxGroupNumber = 0;

        if (!TryDecodeDocument(blob, out var doc))
            return false;

        points = doc.Points ?? new List<(double X, double Y)>();
        isReference = doc.IsReference;
        maxGroupNumber = doc.MaxGroupNumber;
        // Success needs at least one point. A JSON blob with only groups still passes, because its
        // group centres are copied into Points.
        return points.Count > 0;
    }

    public static bool TryDecodeDocument(string? blob, out GroupPathDocument doc)
    {
        doc = new GroupPathDocument();
        if (string.IsNullOrWhiteSpace(blob))
            return false;

        var raw = blob.Trim();
        if (raw.StartsWith("{", System.StringComparison.Ordinal))
            return TryDecodeV2(raw, out doc);

        return TryDecodeV1(raw, out doc);
    }

    public static string? EncodeV2(
        IReadOnlyList<(double X, double Y)>? points,
        IReadOnlyList<GroupContourTemplate>? groups,
        bool isReference = false,
        int maxGroupNumber = 0)
    {
        // Null only when both inputs are empty, so a document with groups but no points is still
        // written.
        if ((points == null || points.Count == 0) && (groups == null || groups.Count == 0))
            return null;

        var pointsArr = new JArray();
        if (points != null)
        {
            foreach (var (x, y) in points)
                pointsArr.Add(new JArray { RoundMm(x), RoundMm(y) });
        }

        var groupsArr = new JArray();
        if (groups != null)
        {
            foreach (var group in groups)
            {
                // Contours with fewer than three vertices are dropped here, and the reader drops
                // them too.
                if (group?.Contour == null || group.Contour.Count < 3)
                    continue;

                var contourArr = new JArray();
                foreach (var (x, y) in group.Contour)
                    contourArr.Add(new JArray { RoundMm(x), RoundMm(y) });

                var groupObj = new JObject
                {
                    ["n"] = group.Number,
                    ["f"] = group.FamilyKey ?? string.Empty,
                    ["c"] = contourArr
                };
                // "s" is left out for a null section, and the reader maps a missing or JSON-null
                // "s" to null.
                if (group.SectionKey != null)
                    groupObj["s"] = group.SectionKey;

                groupsArr.Add(groupObj);
            }
        }

        // Keys: "v" is the format version (2), "r" the reference flag as 0 or 1, "max" the highest
        // group number, "p" the points, and "g" the groups.
        var root = new JObject
        {
            ["v"] = 2,
            ["r"] = isReference ? 1 : 0,
            ["max"] = maxGroupNumber,
            ["p"] = pointsArr,
            ["g"] = groupsArr
        };

        return root.ToString(Formatting.None);
    }

    private static bool TryDecodeV2(string raw, out GroupPathDocument doc)
    {
        doc = new GroupPathDocument();
        JObject root;
        try
        {
            root = JObject.Parse(raw);
        }
        catch
        {
            // Any JSON parse failure returns false instead of throwing.
            return false;
        }

        if ((int?)root["v"] != 2)
            return false;

        // The reference flag is accepted either as "r": 1 or as a boolean "ref".
        doc.IsReference = (int?)root["r"] == 1 || (bool?)root["ref"] == true;
        doc.MaxGroupNumber = (int?)root["max"] ?? 0;

        if (root["p"] is JArray pointsArr)
        {
            foreach (var token in pointsArr)
            {
                // Entries that are not arrays of at least two elements are skipped, not treated as
                // errors.
                if (token is not JArray pair || pair.Count < 2)
                    continue;
                doc.Points.Add(((double)pair[0], (double)pair[1]));
            }
        }

        if (root["g"] is JArray groupsArr)
        {
            foreach (var token in groupsArr)
            {
                if (token is not JObject gObj)
                    continue;

                var gt = new GroupContourTemplate
                {
                    Number = (int?)gObj["n"] ?? 0,
                    FamilyKey = (string?)gObj["f"] ?? string.Empty,
                    SectionKey = gObj["s"]?.Type == JTokenType.Null ? null : (string?)gObj["s"]
                };

                if (gObj["c"] is JArray contourArr)
                {
                    foreach (var c in contourArr)
                    {
                        if (c is JArray pair && pair.Count >= 2)
                            gt.Contour.Add(((double)pair[0], (double)pair[1]));
                    }
                }

                if (gt.Contour.Count >= 3)
                {
                    // The group position is whatever GroupPathMatching.Centroid returns for the
                    // contour. Only groups kept here reach doc.Groups.
                    var (cx, cy) = GroupPathMatching.Centroid(gt.Contour);
                    gt.X = cx;
                    gt.Y = cy;
                    doc.Groups.Add(gt);
                }
            }
        }

        // Without explicit points, each group's centre becomes a path point, so the point-based
        // TryDecode still gets a path.
        if (doc.Points.Count == 0 && doc.Groups.Count > 0)
        {
            foreach (var group in doc.Groups)
                doc.Points.Add((group.X, group.Y));
        }

        return doc.Points.Count > 0 || doc.Groups.Count > 0;
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int RoundMm(double v) => (int)System.Math.Round(v);

    private static bool TryDecodeV1(string raw, out GroupPathDocument doc)
    {
        doc = new GroupPathDocument();
        // The layout is tag|x,y|quantum|offsets|max. Example: "v1|1000,2000|100|5,-3|7" decodes to
        // (1000,2000) and (1500,1700) with MaxGroupNumber 7.
        var parts = raw.Split('|');
        if (parts.Length < 3)
            return false;

        var tag = parts[0].Trim();
        if (tag.Equals("v1r", System.StringComparison.OrdinalIgnoreCase))
            doc.IsReference = true;
        else if (!tag.Equals("v1", System.StringComparison.OrdinalIgnoreCase))
            return false;

        if (!TryParseXy(parts[1], out var startX, out var startY))
            return false;

        // The quantum must be a positive integer, since every offset is multiplied by it.
        if (!int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantum) || quantum <= 0)
            return false;

        doc.Points.Add((startX, startY));

        if (parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[3]))
        {
            foreach (var token in parts[3].Split(';'))
            {
                if (string.IsNullOrWhiteSpace(token))
                    continue;

                // One malformed offset fails the whole decode, not just that point.
                if (!TryParseXy(token, out var ox, out var oy))
                    return false;

                doc.Points.Add((startX + ox * quantum, startY + oy * quantum));
            }
        }

        // A missing, unparsable or non-positive maximum leaves 0 without failing the decode.
        if (parts.Length >= 5 && int.TryParse(parts[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var maxN) && maxN > 0)
            doc.MaxGroupNumber = maxN;

        return doc.Points.Count > 0;
    }

    public static bool TryParseGroupNumber(string? groupKey, out int number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(groupKey))
            return false;

        var trimmed = groupKey.Trim();
        // Keys starting with this fixed prefix count as unnumbered.
        if (trimmed.StartsWith("Без номера группы", System.StringComparison.OrdinalIgnoreCase))
            return false;

        // Only leading digits count: "12а" gives 12, while "а12" returns false.
        var i = 0;
        while (i < trimmed.Length && char.IsDigit(trimmed[i]))
            i++;

        if (i == 0)
            return false;

        return int.TryParse(trimmed.Substring(0, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Example: {"3", "10б", "Без номера группы"} gives 10. Null or no numbered keys give 0.
    /// </summary>
    public static int LastNumber(IEnumerable<string>? groupKeys)
    {
        var max = 0;
        if (groupKeys == null)
            return max;

        foreach (var key in groupKeys)
        {
            if (TryParseGroupNumber(key, out var n) && n > max)
                max = n;
        }

        return max;
    }

    private static string EncodeWithQuantum(
        IReadOnlyList<(double X, double Y)> points,
        int quantum,
        bool isReference,
        int maxGroupNumber)
    {
        // Offsets are measured from the rounded start, the same base the decoder adds them to.
        var startX = (int)System.Math.Round(points[0].X);
        var startY = (int)System.Math.Round(points[0].Y);

        var sb = new StringBuilder();
        sb.Append(isReference ? "v1r" : "v1");
        sb.Append('|');
        sb.Append(startX.ToString(CultureInfo.InvariantCulture));
        sb.Append(',');
        sb.Append(startY.ToString(CultureInfo.InvariantCulture));
        sb.Append('|');
        sb.Append(quantum.ToString(CultureInfo.InvariantCulture));
        sb.Append('|');

        for (var i = 1; i < points.Count; i++)
        {
            // A single-point path leaves the offsets field empty, which the decoder accepts.
            if (i > 1)
                sb.Append(';');

            var dx = (int)System.Math.Round((points[i].X - startX) / quantum);
            var dy = (int)System.Math.Round((points[i].Y - startY) / quantum);
            sb.Append(dx.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(dy.ToString(CultureInfo.InvariantCulture));
        }

        // The maximum is appended only when positive, matching the decoder, which ignores
        // non-positive values.
        if (maxGroupNumber > 0)
        {
            sb.Append('|');
            sb.Append(maxGroupNumber.ToString(CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    private static bool TryParseXy(string? token, out double x, out double y)
    {
        x = 0;
        y = 0;
        if (string.IsNullOrWhiteSpace(token))
            return false;

        var comma = token.IndexOf(',');
        // The comma must have text on both sides. With NumberStyles.Integer a decimal point is
        // rejected, so "1.5,2" fails.
        if (comma <= 0 || comma >= token.Length - 1)
            return false;

        if (!double.TryParse(token.Substring(0, comma).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out x))
            return false;

        if (!double.TryParse(token.Substring(comma + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out y))
            return false;

        return true;
    }
}
