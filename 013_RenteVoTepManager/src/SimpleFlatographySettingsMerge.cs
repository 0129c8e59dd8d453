/*
 * Brings a user's JSON settings file up to date with the bundled seed copy of the same relative
 * path, but only when the seed's configRevision is positive and higher than the user's. Seed
 * properties are merged in three ways: listed array keys gain missing items, listed object keys
 * gain missing entries, and every other key is copied only when the user value is missing or
 * blank. Revision-specific migrations then rewrite or add user values, the revision number is
 * raised, and the file is saved. Values the user already set are kept, apart from what the
 * migrations change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velveren.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace RenteVo.TepManager;

/// <summary>
/// Обновление пользовательского конфига из seed при прибавлении configRevision.
/// </summary>
internal static class SimpleFlatographySettingsMerge
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Keys whose arrays are merged as a set union: seed items are appended when no trimmed,
    /// case-insensitive equal item is already present.
    /// </summary>
    private static readonly HashSet<string> ArrayMergeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "SummerRoomNameTokens",
        "ResidentialRoomNameTokens",
        "NonResidentialRoomNameTokens",
        "ApartmentTypeEnumValues",
        "ExportPropertyIds",
        "ExportColumnOrder",
        "ExportRemovedBaseColumns"
    };

    /// <summary>
    /// Keys whose objects are merged entry by entry: a seed entry is added only when its name is
    /// absent from the user object.
    /// </summary>
    private static readonly HashSet<string> ObjectMergeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "ExportColumnNames",
        "ExportColumnEnabled",
        "ExportColumnAggregation",
    };

    /// <summary>
    /// Returns true only when the user file was rewritten. Missing files, a root that is not an
    /// object, a parse error or a non-integer configRevision all end in false. A failure is logged
    /// rather than thrown.
    /// </summary>
    public static bool MergeFromSeedIfNewer(string relativePath)
    {
        try
        {
            var seedPath = PluginPaths.GetDefaultSeedPath(relativePath);
            var userPath = PluginPaths.GetUserDataPath(relativePath);
            if (!File.Exists(seedPath) || !File.Exists(userPath))
            {
                return false;
            }

            var seed = LoadJsonObject(seedPath);
            var user = LoadJsonObject(userPath);
            if (seed == null || user == null)
            {
                return false;
            }

            // A missing configRevision counts as 0, so a seed without one never triggers a merge.
            var seedRevision = seed["configRevision"]?.Value<int>() ?? 0;
            if (seedRevision <= 0)
            {
                return false;
            }

            var userRevision = user["configRevision"]?.Value<int>() ?? 0;
            // Equal revisions mean the user file is already current. For example, seed 12 and user
            // 12 stop here, while seed 12 and user 9 continue.
            if (seedRevision <= userRevision)
            {
                return false;
            }

            foreach (var prop in seed.Properties())
            {
                if (string.Equals(prop.Name, "configRevision", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (ArrayMergeKeys.Contains(prop.Name))
                {
                    MergeArrayAppend(seed, user, prop.Name);
                }
                else if (ObjectMergeKeys.Contains(prop.Name))
                {
                    MergeObjectAddIfMissing(seed, user, prop.Name);
                }
                else
                {
                    MergeScalarIfMissing(user, prop);
                }
            }

            // Migrations run after the seed merge, so they see and can rewrite values the merge
            // has just filled in. The revision is written only afterwards, which keeps a failed
            // run retryable.
            ApplyRevisionMigrations(user, userRevision, seedRevision);
            user["configRevision"] = seedRevision;
            SaveJsonObject(userPath, user);
            Logger.Info("SimpleFlatography: merged settings from seed (revision {0} -> {1})", userRevision, seedRevision);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "SimpleFlatography: MergeFromSeedIfNewer failed for {0}", relativePath);
            return false;
        }
    }

    /// <summary>
    /// Each block runs once for every revision boundary crossed by fromRevision → toRevision, in
    /// ascending order, so later steps see the output of earlier ones. For example, a user file at
    /// 5 with ExportCsvDelimiter ";" and a seed at 7 becomes tab at step 6, then "," at step 7, and
    /// a "," decimal separator becomes ".".
    /// </summary>
    private static void ApplyRevisionMigrations(JObject user, int fromRevision, int toRevision)
    {
        if (fromRevision < 6 && toRevision >= 6)
        {
            var d = user["ExportCsvDelimiter"]?.Value<string>();
            if (d == ";")
            {
                user["ExportCsvDelimiter"] = "\t";
            }
        }

        if (fromRevision < 7 && toRevision >= 7)
        {
            var d = user["ExportCsvDelimiter"]?.Value<string>();
            // The decimal separator is changed only when the delimiter is switched to ",", so the
            // two never clash.
            if (d == "\t" || string.Equals(d, "tab", StringComparison.OrdinalIgnoreCase))
            {
                user["ExportCsvDelimiter"] = ",";
                var s = user["ExportDecimalSeparator"]?.Value<string>();
                if (s == ",")
                {
                    user["ExportDecimalSeparator"] = ".";
                }
            }
        }

        if (fromRevision < 8 && toRevision >= 8)
        {
            ApplyRevision8ExportLevelParameter(user);
        }

        if (fromRevision < 9 && toRevision >= 9)
        {
            ApplyRevision9ExportApartmentTypeProperty(user);
        }

        if (fromRevision < 10 && toRevision >= 10)
        {
            ApplyRevision10ExportRemoveOptionalBaseColumns(user);
        }

        if (fromRevision < 11 && toRevision >= 11)
        {
            // The key is dropped outright, and the scalar merge cannot restore it from the seed
            // unless the seed still contains it.
            user.Remove("ApartmentTypeStudioNameTokens");
        }

        if (fromRevision < 12 && toRevision >= 12)
        {
            ApplyRevision12FilterMode(user);
        }
    }

    private static void ApplyRevision12FilterMode(JObject user)
    {
        // FilterMode is replaced when it is absent or a blank string. SkipRoomsWithoutFilterValue
        // is set only when the key is absent, so an explicit value is kept.
        if (user["FilterMode"] == null || string.IsNullOrWhiteSpace(user["FilterMode"]?.Value<string>()))
        {
            user["FilterMode"] = "filter";
        }

        if (user["SkipRoomsWithoutFilterValue"] == null)
        {
            user["SkipRoomsWithoutFilterValue"] = false;
        }
    }

    /// <summary>Revision 10: apartmentType and usageSummary are marked as removed base columns.</summary>
    private static void ApplyRevision10ExportRemoveOptionalBaseColumns(JObject user)
    {
        MergeArrayAppendValue(user, "ExportRemovedBaseColumns", "apartmentType");
        MergeArrayAppendValue(user, "ExportRemovedBaseColumns", "usageSummary");
    }

    /// <summary>
    /// Every step only adds what is absent or blank, so running it on a file that already has the
    /// column leaves the file unchanged. Any of the three column maps that is absent or is not an
    /// object is replaced with an empty object first.
    /// </summary>
    private static void ApplyRevision8ExportLevelParameter(JObject user)
    {
        var pid = "param:8cdf2e5b-03f7-4101-9b43-93b9da18f411";
        MergeArrayAppendValue(user, "ExportRemovedBaseColumns", "level");
        MergeArrayAppendValue(user, "ExportPropertyIds", pid);
        MergeArrayAppendValue(user, "ExportColumnOrder", pid);
        var names = user["ExportColumnNames"] as JObject;
        if (names == null)
        {
            user["ExportColumnNames"] = new JObject();
            names = (JObject)user["ExportColumnNames"]!;
        }

        // The name and aggregation are overwritten when blank. The enabled flag below is set only
        // when absent, so a user-disabled column stays disabled.
        if (names[pid] == null || string.IsNullOrWhiteSpace(names[pid]?.Value<string>()))
        {
            names[pid] = "Этаж";
        }

        var enabled = user["ExportColumnEnabled"] as JObject;
        if (enabled == null)
        {
            user["ExportColumnEnabled"] = new JObject();
            enabled = (JObject)user["ExportColumnEnabled"]!;
        }

        if (enabled[pid] == null)
        {
            enabled[pid] = true;
        }

        var agg = user["ExportColumnAggregation"] as JObject;
        if (agg == null)
        {
            user["ExportColumnAggregation"] = new JObject();
            agg = (JObject)user["ExportColumnAggregation"]!;
        }

        if (agg[pid] == null || string.IsNullOrWhiteSpace(agg[pid]?.Value<string>()))
        {
            agg[pid] = "list";
        }
    }

    /// <summary>Revision 9: добавить колонку количества жилых помещений в экспорт.</summary>
    private static void ApplyRevision9ExportApartmentTypeProperty(JObject user)
    {
        // Follows the same add-if-missing pattern as revision 8, keyed by a bare id without the
        // "param:" prefix used there.
        var pid = "3d0e310b-a683-4add-8570-13472a4beb88";
        MergeArrayAppendValue(user, "ExportRemovedBaseColumns", "residentialRoomCount");
        MergeArrayAppendValue(user, "ExportPropertyIds", pid);
        MergeArrayAppendValue(user, "ExportColumnOrder", pid);
        var names = user["ExportColumnNames"] as JObject;
        if (names == null)
        {
            user["ExportColumnNames"] = new JObject();
            names = (JObject)user["ExportColumnNames"]!;
        }

        if (names[pid] == null || string.IsNullOrWhiteSpace(names[pid]?.Value<string>()))
        {
            names[pid] = "Количество жилых помещений";
        }

        var enabled = user["ExportColumnEnabled"] as JObject;
        if (enabled == null)
        {
            user["ExportColumnEnabled"] = new JObject();
            enabled = (JObject)user["ExportColumnEnabled"]!;
        }

        if (enabled[pid] == null)
        {
            enabled[pid] = true;
        }

        var agg = user["ExportColumnAggregation"] as JObject;
        if (agg == null)
        {
            user["ExportColumnAggregation"] = new JObject();
            agg = (JObject)user["ExportColumnAggregation"]!;
        }

        if (agg[pid] == null || string.IsNullOrWhiteSpace(agg[pid]?.Value<string>()))
        {
            agg[pid] = "list";
        }
    }

    /// <summary>
    /// Appends a single value unless a trimmed, case-insensitive match already exists. If the key
    /// is absent or does not hold an array, it is replaced by a new one-element array holding the
    /// value as given.
    /// </summary>
    private static void MergeArrayAppendValue(JObject user, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (user[key] is not JArray arr)
        {
            user[key] = new JArray(value);
            return;
        }

        var v = value.Trim();
        foreach (var t in arr)
        {
            if (string.Equals(t?.ToString()?.Trim(), v, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        arr.Add(v);
    }

    /// <summary>
    /// Used for all seed keys outside the two merge sets, including arrays and objects. For
    /// example, a user "" or [] takes the seed value, while false or 0 is kept because numbers and
    /// booleans never count as empty.
    /// </summary>
    private static void MergeScalarIfMissing(JObject user, JProperty seedProp)
    {
        if (!IsMissingOrEmpty(user[seedProp.Name]))
        {
            return;
        }

        user[seedProp.Name] = seedProp.Value.DeepClone();
    }

    /// <summary>
    /// A seed value that is not an array is ignored. A user value that is not an array is replaced
    /// by a copy of the seed array.
    /// </summary>
    private static void MergeArrayAppend(JObject seed, JObject user, string key)
    {
        if (seed[key] is not JArray seedArr)
        {
            return;
        }

        if (user[key] is not JArray userArr)
        {
            user[key] = (JArray)seedArr.DeepClone();
            return;
        }

        // Items are compared by their trimmed string form, so "A " and "a" count as the same item.
        // Blank items are neither tracked nor appended.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in userArr)
        {
            var s = t?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(s))
            {
                existing.Add(s);
            }
        }

        foreach (var t in seedArr)
        {
            var s = t?.ToString()?.Trim();
            if (string.IsNullOrEmpty(s) || existing.Contains(s))
            {
                continue;
            }

            // Adding each appended item to the set also stops duplicates inside the seed array
            // itself. The appended token is a deep clone of the original, untrimmed item.
            existing.Add(s);
            userArr.Add(t!.DeepClone());
        }
    }

    private static void MergeObjectAddIfMissing(JObject seed, JObject user, string key)
    {
        if (seed[key] is not JObject seedObj)
        {
            return;
        }

        // A user value that is not an object is replaced by a full copy of the seed object.
        // Otherwise, existing user entries are never overwritten, whatever they hold.
        if (user[key] is not JObject userObj)
        {
            user[key] = (JObject)seedObj.DeepClone();
            return;
        }

        foreach (var p in seedObj.Properties())
        {
            if (userObj[p.Name] != null)
            {
                continue;
            }

            userObj[p.Name] = p.Value.DeepClone();
        }
    }

    /// <summary>
    /// Treats absent, JSON null, blank strings, empty arrays and empty objects as missing. Every
    /// other token type counts as present.
    /// </summary>
    private static bool IsMissingOrEmpty(JToken? token)
    {
        if (token == null || token.Type == JTokenType.Null)
        {
            return true;
        }

        if (token.Type == JTokenType.String)
        {
            return string.IsNullOrWhiteSpace(token.Value<string>());
        }

        if (token.Type == JTokenType.Array)
        {
            return !((JArray)token).Any();
        }

        return token.Type == JTokenType.Object && !token.Children().Any();
    }

    private static JObject? LoadJsonObject(string path)
    {
        // Comments in the file are skipped while parsing, so they are not written back on save. A
        // root that is an array or a scalar yields null.
        using var jr = new JsonTextReader(new StringReader(File.ReadAllText(path)));
        return JToken.ReadFrom(jr, new JsonLoadSettings
        {
            CommentHandling = CommentHandling.Ignore,
            LineInfoHandling = LineInfoHandling.Load
        }) as JObject;
    }

    private static void SaveJsonObject(string path, JObject root)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Writes indented JSON with a trailing newline, replacing the whole file.
        File.WriteAllText(path, root.ToString(Formatting.Indented) + Environment.NewLine);
    }
}
