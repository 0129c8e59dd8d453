/*
 * Checks and rewrites the Renga IFC geometry export settings JSON kept under the local application
 * data folder. Settings files are found by looking first in the folder of the running Renga
 * product, then in the two standard product folders, then in other folders whose names start with
 * Renga. If none exists, a single default write path is used. AllPathsCompliant reads each path
 * and tests it strictly, and WriteRecommendedToAll backs up each file, then rewrites it by merging
 * the recommended flags into its current contents. The class holds no mutable state; its name sets
 * are fixed and only read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLogger = NLog.Logger;
using NLogManager = NLog.LogManager;

namespace RenteVo.Export
{
    /// <summary>
    /// Проверка и подготовка настроек IFC-геометрии Renga (ifc_geometry_type_settings.json).
    /// При проблемах плагин может записать рекомендуемые значения в файл.
    /// Если активный продукт неизвестен и видны обе папки продуктов, запись по умолчанию идёт в Renga Professional.
    /// </summary>
    public static class RengaIfcGeometrySettingsChecker
    {
        /// <summary>
        /// One logger shared by all the static methods; messages are written at debug, info or
        /// warning level.
        /// </summary>
        private static readonly NLogger Logger = NLogManager.GetCurrentClassLogger();

        /// <summary>
        /// The file name is joined under each candidate product folder, both when searching and
        /// when building the default write path.
        /// </summary>
        public const string SettingsFileName = "ifc_geometry_type_settings.json";

        /// <summary>
        /// Верхнеуровневые bool-настройки, которые должны быть true.
        /// Остальные булевы корня при синхронизации принудительно false.
        /// </summary>
        private static readonly HashSet<string> RootBoolTrueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "IfcSplitObjectsWithLayeredMaterialIntoParts",
            "IfcVoidsAsReference"
        };

        /// <summary>
        /// Варианты геометрии, которые должны быть включены (FootPrint, TriangulatedFaceSet).
        /// </summary>
        private static readonly HashSet<string> EnabledItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FootPrint",
            "TriangulatedFaceSet"
        };

        /// <summary>Папки продуктов Renga, известные плагину (как у Renga по умолчанию).</summary>
        private static readonly string[] KnownProductFoldersForWriteProbe =
        {
            "Renga Standard",
            "Renga Professional"
        };

        /// <summary>
        /// Полный JSON рекомендуемых настроек для записи в файл.
        /// </summary>
        public static string BuildRecommendedJson()
        {
            // This never reads any file, so it always yields the two root flags and two enabled
            // entries, whatever is on disk.
            return CreateMinimalDefaultDocument().ToString(Formatting.Indented);
        }

        /// <summary>
        /// Минимальный объект настроек по умолчанию (в т.ч. при отсутствии файла).
        /// </summary>
        private static JObject CreateMinimalDefaultDocument()
        {
            // The values here match RootBoolTrueNames and EnabledItemNames, so this document
            // already passes IsCompliant; every entry's profileClassName is left empty.
            return new JObject
            {
                ["IfcSplitObjectsWithLayeredMaterialIntoParts"] = true,
                ["IfcVoidsAsReference"] = true,
                ["ifcGeometryTypesExportSettings"] = new JArray
                {
                    new JObject
                    {
                        ["enable"] = true,
                        ["itemName"] = "FootPrint",
                        ["profileClassName"] = ""
                    },
                    new JObject
                    {
                        ["enable"] = true,
                        ["itemName"] = "TriangulatedFaceSet",
                        ["profileClassName"] = ""
                    }
                }
            };
        }
        
        /// <summary>
        /// Приводит документ: корневые настройки к рекомендуемым, отключены все варианты, кроме FootPrint/TriangulatedFaceSet;
        /// FootPrint и TriangulatedFaceSet — enable true.
        /// </summary>
        public static void ApplyRecommendedFlags(JObject doc)
        {
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            // These two are set first so they become real JSON booleans even if the file held them
            // as strings or left them out; the loop below then skips them by name.
            doc["IfcSplitObjectsWithLayeredMaterialIntoParts"] = true;
            doc["IfcVoidsAsReference"] = true;

            // Only root values of JSON boolean type are forced to false; strings, numbers and
            // objects at the root are left as they are, which IsCompliant also ignores.
            foreach (JProperty prop in doc.Properties())
            {
                if (prop.Value != null && prop.Value.Type == JTokenType.Boolean && !RootBoolTrueNames.Contains(prop.Name))
                {
                    prop.Value.Replace(new JValue(false));
                }
            }

            // A missing or non-array list is replaced by a fresh copy of the default two-entry
            // array, and the early return is correct because that copy already holds both required
            // variants.
            if (!(doc["ifcGeometryTypesExportSettings"] is JArray exportArr))
            {
                doc["ifcGeometryTypesExportSettings"] = CreateMinimalDefaultDocument()["ifcGeometryTypesExportSettings"].DeepClone();
                return;
            }

            foreach (JToken token in exportArr)
            {
                // Entries that are not objects, or that have no itemName or an empty one, are left
                // untouched; IsCompliant skips the same entries, so they never block compliance.
                if (token is JObject o)
                {
                    string name = o["itemName"]?.Value<string>();
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Name matching ignores case and applies to every duplicate. For example,
                        // [{Swept, enable true}, {footprint, enable false}] becomes Swept false
                        // and footprint true, and TriangulatedFaceSet is then appended below.
                        bool want = EnabledItemNames.Contains(name);
                        o["enable"] = want;
                    }
                }
            }

            // Required variants absent from the list are appended as enabled entries.
            foreach (string required in EnabledItemNames)
            {
                // The presence check also ignores case, so an entry named "footprint" counts as
                // FootPrint and no second entry is added.
                if (!exportArr.OfType<JObject>().Any(e => string.Equals(e["itemName"]?.Value<string>(), required, StringComparison.OrdinalIgnoreCase)))
                {
                    exportArr.Add(new JObject
                    {
                        ["enable"] = true,
                        ["itemName"] = required,
                        ["profileClassName"] = ""
                    });
                }
            }
        }

        /// <summary>
        /// Загрузить файл с диска, применить рекомендуемые значения,
        /// отключить все варианты экспорта, кроме FootPrint и TriangulatedFaceSet (enabled true), сериализовать для записи.
        /// </summary>
        public static string BuildMergedJsonForPath(string path)
        {
            // TryLoad returns null for a missing or unreadable file, for invalid JSON and for a
            // root that is not an object, and all of these fall back to the default document.
            // Otherwise unknown properties in the file are kept in the output.
            JObject merged = TryLoad(path);
            if (merged != null)
            {
                merged = (JObject)merged.DeepClone();
            }
            else
            {
                merged = (JObject)CreateMinimalDefaultDocument().DeepClone();
            }

            ApplyRecommendedFlags(merged);
            return merged.ToString(Formatting.Indented);
        }

        /// <summary>
        /// <c>%LOCALAPPDATA%\Renga Software</c> (как у стандартных настроек Renga).
        /// </summary>
        public static string GetRengaSoftwareRoot()
        {
            // The result depends only on the current user's LocalApplicationData; the folder is
            // not checked for existence here.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Renga Software");
        }

        /// <summary>
        /// Определяет имя активного продукта Renga по загруженному процессу (имя папки на два уровня выше Renga.exe).
        /// </summary>
        public static string DetectActiveProductName()
        {
            Process[] processes = null;
            try
            {
                // Only the first process returned is examined, so with several Renga instances the
                // chosen product depends on enumeration order.
                processes = Process.GetProcessesByName("Renga");
                if (processes.Length == 0)
                {
                    Logger.Debug("Renga не запущен — не удалось определить активный продукт");
                    return null;
                }

                // Reading MainModule can throw, for example when access is denied; the catch below
                // turns that into a null result.
                string exePath = processes[0].MainModule?.FileName;
                if (exePath == null)
                {
                    Logger.Debug("Не удалось получить путь к exe Renga");
                    return null;
                }

                Logger.Debug("Путь к Renga.exe: {ExePath}", exePath);

                // Two GetDirectoryName steps go from the exe to its grandparent folder. For
                // example, X\Renga Professional\Bin\Renga.exe gives X\Renga Professional, and its
                // leaf name "Renga Professional" is returned.
                string productFolderPath = Path.GetDirectoryName(Path.GetDirectoryName(exePath));
                if (productFolderPath == null)
                {
                    return null;
                }

                string detected = Path.GetFileName(productFolderPath);
                Logger.Info("Определён активный продукт Renga: {ProductName}", detected);
                return detected;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Ошибка при определении активного продукта Renga");
                return null;
            }
            finally
            {
                // Every Process returned is disposed, not only the one that was read, including
                // when an exception was caught.
                if (processes != null)
                {
                    foreach (Process p in processes)
                    {
                        p.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// При записи без процесса Renga: если есть две папки продуктов — Renga Professional; если ровно одна — она;
        /// если нет ни одной — единственная папка Renga*, иначе Professional.
        /// </summary>
        private static string ResolveProductFolderForWriteWhenUnknown()
        {
            // With no root folder at all, the fallback is Renga Professional; WriteRecommended
            // later creates the missing directories.
            string root = GetRengaSoftwareRoot();
            if (!Directory.Exists(root))
            {
                return "Renga Professional";
            }

            var present = new List<string>(2);
            foreach (string p in KnownProductFoldersForWriteProbe)
            {
                if (Directory.Exists(Path.Combine(root, p)))
                {
                    present.Add(p);
                }
            }

            // The probe order here (Standard, Professional) does not matter, because one hit is
            // returned as it is and two hits always pick Professional.
            if (present.Count == 1)
            {
                return present[0];
            }

            if (present.Count >= 2)
            {
                Logger.Debug("Несколько папок продуктов Renga найдены без активного процесса — запись по умолчанию в Renga Professional");
                return "Renga Professional";
            }

            // This is reached only when neither known folder exists, so it finds only other Renga*
            // folders. Exactly one is chosen; zero or several fall back to Professional.
            var renga = Directory.GetDirectories(root)
                .Where(d => Path.GetFileName(d).StartsWith("Renga", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName)
                .ToList();
            if (renga.Count == 1)
            {
                Logger.Debug("Активный продукт не определён; единственная папка Renga*: {Product}", renga[0]);
                return renga[0];
            }

            return "Renga Professional";
        }

        /// <summary>
        /// Путь для записи: папка активного продукта, а если он неизвестен — папка, выбранная по имеющимся папкам Renga*.
        /// </summary>
        public static string GetDefaultSettingsPathForWrite()
        {
            // An empty or null detection result means no running Renga process was usable, so the
            // folder is chosen from disk instead.
            string product = DetectActiveProductName();
            string folder = !string.IsNullOrEmpty(product)
                ? product
                : ResolveProductFolderForWriteWhenUnknown();
            // The file at this path may not exist yet; callers use it as a target to create.
            string result = Path.Combine(GetRengaSoftwareRoot(), folder, SettingsFileName);
            Logger.Debug("Путь для записи настроек IFC по умолчанию: {Path}", result);
            return result;
        }


        /// <summary>
        /// Файлы настроек для записи/проверки 
        /// </summary>
        public static IReadOnlyList<string> GetPathsToEvaluate()
        {
            IReadOnlyList<string> existing = FindExistingSettingsPaths();
            // The fallback path usually does not exist, so AllPathsCompliant reports it as bad and
            // a following write creates it. On this path, process detection runs a second time.
            return existing.Count > 0 ? existing : new[] { GetDefaultSettingsPathForWrite() };
        }

        /// <summary>
        /// Ищет все файлы настроек IFC в директории Renga Software.
        /// Приоритет: активный продукт → стандартные папки продуктов → остальные папки Renga*.
        /// </summary>
        public static IReadOnlyList<string> FindExistingSettingsPaths()
        {
            string root = GetRengaSoftwareRoot();
            Logger.Debug("Поиск настроек IFC в: {Root}", root);

            // A missing root yields an empty list rather than an exception, which makes
            // GetPathsToEvaluate use the default write path.
            if (!Directory.Exists(root))
            {
                Logger.Debug("Директория Renga Software не найдена: {Root}", root);
                return Array.Empty<string>();
            }

            var paths = new List<string>();
            // Paths are compared ignoring case, so no file is listed twice across the three
            // passes.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // This local order (Professional before Standard) sets the priority of the standard
            // folders in the result and differs from the write-probe array.
            string[] standardRengaProductFolders =
            {
                "Renga Professional",
                "Renga Standard"
            };

            string detected = DetectActiveProductName();
            // The detected folder is checked even if its name does not start with Renga, and it is
            // always listed first when its file exists.
            if (!string.IsNullOrEmpty(detected))
            {
                string path = Path.Combine(root, detected, SettingsFileName);
                if (File.Exists(path) && seen.Add(path))
                {
                    paths.Add(path);
                    Logger.Debug("Найден файл настроек активного продукта: {Path}", path);
                }
            }

            foreach (string product in standardRengaProductFolders)
            {
                // The active product was already handled above, so it is skipped here to keep it
                // in first place.
                if (string.Equals(product, detected, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string path = Path.Combine(root, product, SettingsFileName);
                if (File.Exists(path) && seen.Add(path))
                {
                    paths.Add(path);
                    Logger.Debug("Найден файл настроек стандартного продукта: {Path}", path);
                }
            }

            // The remaining Renga* folders are visited in case-insensitive name order, which gives
            // a stable result order; the standard and active folders are skipped because earlier
            // passes covered them.
            foreach (string sub in Directory.GetDirectories(root)
                         .Where(d => Path.GetFileName(d).StartsWith("Renga", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                string leaf = Path.GetFileName(sub);
                if (standardRengaProductFolders.Any(p => p.Equals(leaf, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (string.Equals(leaf, detected, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string path = Path.Combine(sub, SettingsFileName);
                if (File.Exists(path) && seen.Add(path))
                {
                    paths.Add(path);
                    Logger.Debug("Найден файл настроек в папке Renga*: {Path}", path);
                }
            }

            Logger.Info(
                "Найдено {Count} файлов настроек IFC: {Paths}",
                paths.Count,
                paths.Count > 0 ? string.Join(", ", paths) : "(нет)");
            return paths;
        }

        /// <summary>
        /// Проверяет все переданные пути; при любом несоответствии возвращает false и первый проблемный путь.
        /// </summary>
        public static bool AllPathsCompliant(IReadOnlyList<string> paths, out string firstBadPath)
        {
            // An empty list returns true, and firstBadPath stays null.
            firstBadPath = null;
            foreach (string p in paths)
            {
                // A missing file counts as non-compliant, so a default write path that has never
                // been created is reported here.
                if (!File.Exists(p))
                {
                    firstBadPath = p;
                    return false;
                }

                // Unreadable or invalid JSON loads as null, which IsCompliant rejects.
                var doc = TryLoad(p);
                if (!IsCompliant(doc))
                {
                    firstBadPath = p;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Соответствуют ли загруженные настройки рекомендациям: корневые IFC-флаги true, остальные корневые bool false,
        /// нужные варианты включены (FootPrint, TriangulatedFaceSet), все остальные выключены.
        /// </summary>
        public static bool IsCompliant(JObject doc)
        {
            if (doc == null)
            {
                return false;
            }

            // The strict read means a string such as "true" fails here, although
            // ApplyRecommendedFlags would fix it.
            if (!TryGetStrictBool(doc, "IfcSplitObjectsWithLayeredMaterialIntoParts", out bool splitVal) || !splitVal)
            {
                return false;
            }

            if (!TryGetStrictBool(doc, "IfcVoidsAsReference", out bool voidsVal) || !voidsVal)
            {
                return false;
            }

            foreach (JProperty prop in doc.Properties())
            {
                if (prop.Value == null || prop.Value.Type != JTokenType.Boolean || RootBoolTrueNames.Contains(prop.Name))
                {
                    continue;
                }

                // Any other root value that is a true JSON boolean fails the check; non-boolean
                // root values are ignored.
                if (prop.Value.Value<bool>())
                {
                    return false;
                }
            }

            if (!(doc["ifcGeometryTypesExportSettings"] is JArray exportArr))
            {
                return false;
            }

            bool seenFootPrint = false;
            bool seenTri = false;
            foreach (JToken token in exportArr)
            {
                if (!(token is JObject o))
                {
                    continue;
                }

                string name = o["itemName"]?.Value<string>();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // Only a literal JSON true counts as enabled, so a required entry whose enable is
                // "true" as a string fails. An extra variant with such a string passes, because it
                // is not treated as enabled.
                bool hasStrictEnable = TryGetStrictBool(o, "enable", out bool enableVal);
                bool enabled = hasStrictEnable && enableVal;

                // Every duplicate of a required name must be enabled, because one disabled copy
                // returns false.
                if (EnabledItemNames.Contains(name))
                {
                    if (!enabled)
                    {
                        return false;
                    }

                    if (name.Equals("FootPrint", StringComparison.OrdinalIgnoreCase))
                    {
                        seenFootPrint = true;
                    }
                    else if (name.Equals("TriangulatedFaceSet", StringComparison.OrdinalIgnoreCase))
                    {
                        seenTri = true;
                    }
                }
                else if (enabled)
                {
                    return false;
                }
            }

            // Both required variants must appear at least once; an array with only FootPrint
            // enabled is non-compliant.
            if (!seenFootPrint || !seenTri)
            {
                return false;
            }

            return true;
        }

        /// <summary>Читает bool только из JSON-примитива, не из строк и чисел.</summary>
        private static bool TryGetStrictBool(JObject obj, string prop, out bool value)
        {
            // value is always false whenever the method returns false, so callers can use it
            // directly with a short-circuit check.
            value = false;
            JToken tok = obj[prop];
            if (tok == null || tok.Type == JTokenType.Null)
            {
                return false;
            }

            if (tok.Type != JTokenType.Boolean)
            {
                return false;
            }

            value = tok.Value<bool>();
            return true;
        }

        /// <summary>
        /// Returns the parsed root object, or null for an empty path or a missing file. Read
        /// errors, invalid JSON and a root that is not an object are caught, logged as warnings and
        /// also give null.
        /// </summary>
        public static JObject TryLoad(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }

                return JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Не удалось прочитать {Path}", path);
                return null;
            }
        }

        /// <summary>
        /// Записывает рекомендованный JSON в путь (создаёт папку при необходимости).
        /// </summary>
        public static void WriteRecommended(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException(nameof(path));
            }

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                // Creating the directory first lets a default path under a product folder that
                // does not exist yet be written.
                Directory.CreateDirectory(dir);
            }

            if (File.Exists(path))
            {
                // The backup name adds a timestamp to the second. A second write to the same file
                // within that second makes the copy fail because overwrite is false; the failure
                // is logged and the write still proceeds.
                string backup = path + ".bak." + DateTime.Now.ToString("yyyyMMddHHmmss");
                try
                {
                    File.Copy(path, backup, overwrite: false);
                    Logger.Info("Резервная копия настроек IFC: {Backup}", backup);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Не удалось создать бэкап для {Path}", path);
                }
            }

            // The merge reads the current file after the backup is made, so its other settings are
            // kept; errors while writing the file are not caught and reach the caller.
            string json = BuildMergedJsonForPath(path);
            File.WriteAllText(path, json);
            Logger.Info("Записаны рекомендуемые настройки IFC геометрии (merge): {Path}", path);
        }

        /// <summary>
        /// Записывает рекомендуемые настройки во все указанные пути.
        /// </summary>
        public static void WriteRecommendedToAll(IReadOnlyList<string> paths)
        {
            // Paths are written in list order, and an exception from one write stops the remaining
            // ones.
            foreach (string path in paths)
            {
                WriteRecommended(path);
            }
        }
    }
}
