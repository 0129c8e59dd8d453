/*
 * Widens a selection into a pair-lookup scope and pairs items with the devices or controls whose
 * outline contains them. BuildPairLookupScopeForSelection loads every mesh once, keys each
 * selected DALI device or control by group name and level elevation, and returns the level meshes
 * plus every device or control matching a key. FindObjControlLinks takes such a scope and
 * overwrites objects and grids on the caller's Mesh instances. It then buckets meshes by level
 * height, loads geometry only for the filtered ids, and records a pair when an item's bounding-box
 * centre lies inside a device outline. The helpers convert LevelId and Elevation values with
 * different rules: truncation, rounding, unboxing or parsing.
 */
using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Velveren.Import.Renga;
using Property = Velveren.Geometry.Property;
using Velveren.Interface;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using NLog;

namespace RenteVo.ObjectManager
{
    public partial class Handling : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        /// <summary>
        /// Returns level meshes first, then matching devices and controls, with each id kept once;
        /// an empty selection gives an empty list.
        /// </summary>
        private List<Mesh> BuildPairLookupScopeForSelection(IReadOnlyList<int> selectedIds)
        {
            // A missing import service is treated like an empty selection rather than an error.
            if (selectedIds == null || selectedIds.Count == 0 || import == null)
                return new List<Mesh>();

            // Non-positive ids are dropped, so a selection of [0, -1] returns an empty list here.
            HashSet<int> selectedSet = selectedIds.Where(id => id > 0).ToHashSet();
            if (selectedSet.Count == 0)
                return new List<Mesh>();

            // All meshes with parameters are fetched in one call, and every later step filters
            // this list in memory.
            List<Mesh> allMeshes = import.GetMeshesWithParamById(
                idFilter: null,
                v1: true,
                v2: false,
                v3: false,
                direction: null,
                idList: null,
                grids: false,
                objcts: null);

            if (allMeshes.Count == 0)
                return allMeshes;

            List<Mesh> levelMeshes = allMeshes
                .Where(m => m.type == "level" && m.properties != null && m.properties.Any(p => p.Name == "Elevation"))
                .ToList();
            // A level whose Elevation cannot be read as a float gets no entry, so meshes on it
            // never form or match a key. ToDictionary throws if two level meshes share an id.
            Dictionary<int, float> levelHeights = levelMeshes
                .Select(level =>
                {
                    Property elev = level.properties!.First(p => p.Name == "Elevation");
                    bool ok = TryReadFloat(elev.Value, out float h);
                    return new { level.id, Height = ok ? h : (float?)null };
                })
                .Where(x => x.Height.HasValue)
                .ToDictionary(x => x.id, x => x.Height!.Value);

            // Keys with a blank group or an unknown level height are discarded before Distinct.
            List<PairLookupKey> selectedKeys = allMeshes
                .Where(mesh => selectedSet.Contains(mesh.id) && (MeshIsDaliDevice(mesh) || MeshIsControl(mesh)))
                .Select(mesh => new PairLookupKey(GetMeshPropertyBySynonym(mesh, "grp"), GetMeshLevelHeight(mesh, levelHeights)))
                .Where(k => !string.IsNullOrWhiteSpace(k.GroupName) && k.LevelHeight.HasValue)
                .Distinct()
                .ToList();

            // With no usable key, only the selected meshes come back, without any levels.
            if (selectedKeys.Count == 0)
                return allMeshes.Where(m => selectedSet.Contains(m.id)).ToList();

            List<Mesh> combined = new List<Mesh>();
            // Levels are added before devices so the id de-duplication below keeps the level
            // entry.
            combined.AddRange(levelMeshes);
            combined.AddRange(allMeshes.Where(mesh =>
            {
                if (!MeshIsDaliDevice(mesh) && !MeshIsControl(mesh))
                    return false;
                string groupName = GetMeshPropertyBySynonym(mesh, "grp");
                if (string.IsNullOrWhiteSpace(groupName))
                    return false;
                float? levelHeight = GetMeshLevelHeight(mesh, levelHeights);
                if (!levelHeight.HasValue)
                    return false;
                // Group names must match exactly, while heights may differ by less than 0.001: 3.0
                // matches 3.0004 but not 3.002. Each selected device matches its own key and is
                // therefore included.
                return selectedKeys.Any(k =>
                    string.Equals(k.GroupName, groupName, StringComparison.Ordinal) &&
                    Math.Abs(k.LevelHeight!.Value - levelHeight.Value) < 0.001f);
            }));

            return combined.GroupBy(m => m.id).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Resolves a mesh's LevelId to an elevation through the map built from level meshes. It
        /// returns null if the id is absent, unreadable as an int, or not in the map.
        /// </summary>
        private static float? GetMeshLevelHeight(Mesh mesh, IReadOnlyDictionary<int, float> levelHeights)
        {
            if (mesh?.properties == null || levelHeights == null)
                return null;

            var levelProp = mesh.properties.FirstOrDefault(p => p.Name == "LevelId");
            if (levelProp.Name == null || levelProp.Value == null)
                return null;

            if (!TryReadInt(levelProp.Value, out int levelId))
                return null;

            return levelHeights.TryGetValue(levelId, out float h) ? h : null;
        }

        /// <summary>
        /// Converts loosely typed property values: ints pass through, doubles and floats are
        /// truncated toward zero (3.9 gives 3, -2.7 gives -2), and any other value is parsed from
        /// its string form.
        /// </summary>
        private static bool TryReadInt(object? value, out int result)
        {
            result = 0;
            if (value == null)
                return false;

            if (value is int i) { result = i; return true; }
            if (value is double d) { result = (int)d; return true; }
            if (value is float f) { result = (int)f; return true; }
            // The current-culture integer parse runs first. "12.5" fails there, then the invariant
            // double parse gives 12.5, truncated to 12.
            if (int.TryParse(value.ToString(), out int parsed)) { result = parsed; return true; }
            if (double.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double dd))
            {
                result = (int)dd;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same conversion order as TryReadInt but keeps fractions, narrowing doubles to float.
        /// </summary>
        private static bool TryReadFloat(object? value, out float result)
        {
            result = 0;
            if (value == null)
                return false;
            if (value is float f) { result = f; return true; }
            if (value is double d) { result = (float)d; return true; }
            if (value is int i) { result = i; return true; }
            if (float.TryParse(value.ToString(), out float ff)) { result = ff; return true; }
            // This last parse decides the result; when it fails, result is left at 0.
            return float.TryParse(value.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Each tuple holds the id of a mesh without a literal "grp" property and the id of a
        /// device or control whose outline contains that mesh's bounding-box centre.
        /// </summary>
        internal List<(int SourceObjId, int ControlObjId)> FindObjControlLinks(IReadOnlyList<Mesh> scopeMeshes)
        {
            List<(int SourceObjId, int ControlObjId)> pairs = new List<(int, int)>();
            if (scopeMeshes == null || scopeMeshes.Count == 0 || import == null)
                return pairs;

            // A List argument is used as is, so the assignments to objects and grids below change
            // the caller's meshes.
            List<Mesh> meshes = scopeMeshes as List<Mesh> ?? scopeMeshes.ToList();
            // Mesh.objects - группы: у объекта его группа, у уровня группы объектов модели
            foreach (var m in meshes.Where(m => m.type != "level"))
                m.objects = new[] { GetMeshPropertyBySynonym(m, "grp"), GetMeshPropertyBySynonym(m, "objgrp") }.Where(g => g != "").Take(1).Cast<object>().ToList();
            // This must follow the non-level loop, because it gathers their objects. Meshes tagged
            // "A", "B" and "A" give every level the objects ["A", "B"].
            foreach (var m in meshes.Where(m => m.type == "level"))
                m.objects = meshes.Where(o => o.type != "level").SelectMany(o => o.objects).Distinct().ToList();
            // Elevation is parsed from its string form with float.Parse in the current culture.
            List<Level> levels = meshes
                .Where(a => a.type == "level" && a.properties.Any(b => b.Name == "Elevation"))
                .Select(a => new Level
                {
                    Id = a.id,
                    Name = a.name,
                    H = float.Parse(a.properties.First(p => p.Name == "Elevation").Value.ToString())
                })
                .ToList();

            // Iterates the distinct group values collected on level meshes; null entries are
            // skipped below.
            foreach (var group in meshes
                .SelectMany(a => a.objects.Select(b => (a, b)))
                .Where(a => a.a.type == "level")
                .Select(a => a.b)
                .Distinct())
            {
                if (group != null)
                {
                    string groupName = group.ToString();

                    //Выбираем объекты в зависимости от уровня их отметки по высоте
                    var typelvl = meshes
                    .Where(mesh => mesh.properties.Any(p =>
                                   sinonims.similary["grp"].Contains(p.Name) ||
                                   sinonims.similary["objgrp"].Contains(p.Name)))
                    .SelectMany(mesh => mesh.objects.Select(obj => new
                    {
                        Mesh = mesh,
                        obj = obj,
                        H = GetLevelHeight(mesh, levels),
                    }))
                    .GroupBy(x => x.H);

                    //Выбираем объекты в зависимости от уровня их отметки по высоте
                    var typedict = typelvl.ToDictionary(g => g.Key, g => g.Select(x => x.Mesh).ToList());

                    // Buckets come from GetLevelHeight, so pairs form only between meshes at the
                    // same elevation. Meshes with no resolvable level all share bucket 0.
                    foreach (var kvp in typedict)
                    {
                        //Берем список объектов контроллеров и приборов автоматики
                        var devmesh = kvp.Value.Where(m =>
                        {
                            // Every "objtype" synonym is checked, compared
                            // case-insensitively against the property name.
                            string? objType = m.properties.FirstOrDefault(
                                p => sinonims.similary["objtype"].Any(s => string.Equals(
                                    p.Name,
                                    s,
                                    StringComparison.OrdinalIgnoreCase)))
                                .Name != null
                                ? m.properties.FirstOrDefault(
                                    p => sinonims.similary["objtype"].Any(s => string.Equals(
                                        p.Name,
                                        s,
                                        StringComparison.OrdinalIgnoreCase))).Value as string
                                : null;

                            // A mesh counts as DALI when its objtype value contains "устройство
                            // ДАЛИ", in any letter case.
                            bool IsDali =
                                !string.IsNullOrWhiteSpace(objType) &&
                                (objType.Contains("устройство ДАЛИ", StringComparison.OrdinalIgnoreCase));

                            // "Контроллер" qualifies only without "линии", so a value containing
                            // both is rejected unless it also contains "приборы автоматики".
                            bool IsControl =
                                !string.IsNullOrWhiteSpace(objType) &&
                                (
                                    (objType.Contains("Контроллер", StringComparison.OrdinalIgnoreCase) &&
                                     !objType.Contains("линии", StringComparison.OrdinalIgnoreCase)) ||
                                    objType.Contains("приборы автоматики", StringComparison.OrdinalIgnoreCase)
                                );

                            return IsDali || IsControl;

                        }).ToList();

                        //Берем список объектов помещений с полями объектов
                        var meshItem = kvp.Value.Where(mesh =>
                                        !mesh.properties.Any(p => p.Name == "grp") &&
                                        !mesh.properties.Any(p => p.Name == "grp"));

                        // A mesh that is both a device and lacks a "grp" property is listed twice.
                        List<int> ids = new List<int>();

                        foreach (var m in devmesh)
                        {
                            ids.Add(m.id);
                        }

                        foreach (var m in meshItem)
                        {
                            ids.Add(m.id);
                        }

                        // Geometry is requested only for this bucket's filtered ids, never for the
                        // whole scope.
                        if (ids.Count != 0)
                        {
                            
                            // Подгружаем геометрию только после фильтрации по параметру!
                            List<Mesh> meshgeom = import.GetMeshGeometryByIds(ids);

                            // Copies loaded grids onto the matching mesh in the given list, by id;
                            // loaded meshes with no counterpart are ignored.
                            void CopyGrid(IEnumerable<Mesh> list)
                            {
                                foreach (var m in meshgeom)
                                {
                                    var t = list.FirstOrDefault(mm => mm.id == m.id);
                                    if (t != null)
                                        t.grids = m.grids;
                                }
                            }

                            // Grids are copied before the containment loop so that its checks run
                            // on meshes carrying the loaded geometry.
                            CopyGrid(devmesh);
                            CopyGrid(meshItem);

                            

                            // Проверяем, что точка размещения объекта попадает в помещение
                            foreach (var mesh in meshItem)
                            {
                                // Items without a bounding-box centre cannot be placed and are
                                // skipped.
                                var p = mesh.BoundingBoxCenter();
                                if (p == null) continue;

                                foreach (var mesh1 in devmesh)
                                {
                                    // One item can pair with several devices if its centre falls
                                    // inside each of their outlines, and the same pair can repeat
                                    // across groups of the outer loop. A control holds its own centre
                                    // but is not its own pair.
                                    if (mesh1.id != mesh.id && mesh1.IsPointInRect(p.Value))
                                    {
                                        // The item id comes first and the device or control id
                                        // second, matching the tuple names.
                                        pairs.Add((mesh.id, mesh1.id));
                                    }
                                }
                            }

                        }
                    }
                }
            }
            // The list is not de-duplicated and may repeat pairs.
            return pairs;
        }

        /// <summary>
        /// Returns the value of the first property named by a "contype" synonym as a string, or an
        /// empty string when there are no properties or no matching value.
        /// </summary>
        private string GetContypeValue(Mesh mesh)
        {
            if (mesh.properties == null)
                return string.Empty;

            var contypeProp = mesh.properties.FirstOrDefault(p => sinonims.similary["contype"].Contains(p.Name));
            if (contypeProp.Name != null && contypeProp.Value != null)
                return contypeProp.Value.ToString();

            return string.Empty;
        }

        /// <summary>
        /// Returns the elevation of the mesh's level, with 0 for every failure case. A mesh on a
        /// level at elevation 0 therefore lands in the same bucket as a mesh with no level.
        /// </summary>
        private float GetLevelHeight(Mesh mesh, List<Level> levels)
        {
            if (mesh.properties == null)
                return 0;

            var levelProp = mesh.properties.FirstOrDefault(p => p.Name == "LevelId");
            if (levelProp.Name != null && levelProp.Value != null)
            {
                // This is an unboxing cast, so the LevelId value must be a boxed int.
                int levelId = (int)levelProp.Value;
                var level = levels.FirstOrDefault(l => l.Id == levelId);
                // A level whose Id is 0 is treated as not found.
                if (level.Id == 0)
                    return 0;
                else
                    return level.H;
            }
            return 0;
        }

        /// <summary>
        /// Unlike TryReadInt, Convert.ToInt32 rounds to even: 2.7 gives 3 here but 2 there, and 2.5
        /// gives 2. Any conversion failure gives 0.
        /// </summary>
        private int GetLevelId(Mesh mesh)
        {
            if (mesh.properties == null)
                return 0;

            var levelProp = mesh.properties.FirstOrDefault(p => p.Name == "LevelId");
            if (levelProp.Name == null || levelProp.Value == null)
                return 0;

            try
            {
                return Convert.ToInt32(levelProp.Value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Maps each level id to its elevation, widened from float to double; a null input gives an
        /// empty map.
        /// </summary>
        private static Dictionary<int, double> BuildLevelElevationMap(IEnumerable<Level>? levels)
        {
            Dictionary<int, double> map = new Dictionary<int, double>();
            if (levels == null)
                return map;

            foreach (Level level in levels)
            {
                // Ids of 0 or below are left out, and a repeated id keeps the last level's height.
                if (level.Id > 0)
                    map[level.Id] = level.H;
            }

            return map;
        }

        /// <summary>
        /// Meshes without properties are never on the same level. Otherwise both level ids come
        /// from GetLevelId, with 0 when missing, and the comparison is delegated with the elevation
        /// map and a 0.001 tolerance.
        /// </summary>
        private bool IsOnSameLevel(Mesh mesh1, Mesh mesh2, IReadOnlyDictionary<int, double> levelElevations)
        {
            if (mesh1.properties == null || mesh2.properties == null)
                return false;

            int levelId1 = GetLevelId(mesh1);
            int levelId2 = GetLevelId(mesh2);
            return Velveren.Transfer.TextNumberingTransferService.AreLevelsEquivalent(
                levelId1,
                levelId2,
                levelElevations,
                levelElevationTolerance: 0.001);
        }
    }
}
