/*
 * Keeps the per-user TepManager settings file, which now holds only a session pointer
 * (configRevision, selectedPresetId, presetScope), and converts older layouts into that form.
 * Every public entry point first resolves the path through GetSettingsFilePath. Unless a path
 * override is set, that call creates the folder, copies the old module user.json, ensures the user
 * config and merges the seed. EnsureMigratedAndLoadSession also imports a standalone legacy file.
 * When the file still holds a flat settings body with an empty pointer, it hands the body to the
 * preset provider and rewrites the file down to the pointer keys. Writes go through a temp file
 * that is swapped into place, and failures are logged and answered with empty sessions or default
 * settings instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Velveren.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager
{
    internal class SimpleFlatographySettingsStorage
    {
        private const string LegacySettingsFileName = "simple-flatography-settings.json";
        private const string LegacyModuleSettingsKey = "SimpleFlatography";

        /// <summary>Single working preset migrated from legacy flat user.json body.</summary>
        private const string MigratedWorkingPresetName = "Рабочий";

        /// <summary>
        /// When this is non-blank the exact path is used and GetSettingsFilePath only creates its
        /// folder. Legacy copying, config ensuring, seed merging and the standalone import in
        /// ImportStandaloneLegacyFileIfNeeded are all skipped.
        /// </summary>
        private readonly string _settingsFilePathOverride;

        public SimpleFlatographySettingsStorage()
            : this(null)
        {
        }

        internal SimpleFlatographySettingsStorage(string settingsFilePathOverride)
        {
            _settingsFilePathOverride = settingsFilePathOverride;
        }

        /// <summary>Per-user settings file.</summary>
        private static string GetSettingsRelativePath()
        {
            return ToolPackageConventions.GetUserConfigRelativePath("TepManager");
        }

        /// <summary>
        /// Runs at the start of every load and save, so the legacy copy, EnsureUserConfig and the
        /// seed merge are invoked on each of those calls, not once per instance.
        /// </summary>
        private string GetSettingsFilePath()
        {
            if (!string.IsNullOrWhiteSpace(_settingsFilePathOverride))
            {
                var overrideDirectory = Path.GetDirectoryName(_settingsFilePathOverride);
                if (!string.IsNullOrEmpty(overrideDirectory))
                    Directory.CreateDirectory(overrideDirectory);
                return _settingsFilePathOverride;
            }

            var relativePath = GetSettingsRelativePath();
            var filePath = PluginPaths.GetUserDataPath(relativePath);
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // The legacy copy runs before the config steps because it does nothing once the target
            // file exists; a step that created the file ahead of it would make it skip.
            TryMigrateFromLegacyModuleUserJson(filePath);
            ToolPackageConventions.EnsureUserConfig(relativePath);
            SimpleFlatographySettingsMerge.MergeFromSeedIfNewer(relativePath);
            return filePath;
        }

        /// <summary>One-time copy from Modules/SimpleFlatography.user.json.</summary>
        private static void TryMigrateFromLegacyModuleUserJson(string targetPath)
        {
            // An existing target always wins, which keeps the copy one-time: after a successful
            // copy the target exists and later calls return here.
            if (File.Exists(targetPath))
                return;

            var legacyPath = ToolPackageConventions.GetModuleUserJsonAbsolutePath(LegacyModuleSettingsKey);
            if (!File.Exists(legacyPath))
                return;

            try
            {
                // The copy does not overwrite. A copy failure is only logged, and the caller goes
                // on with whatever is or is not at the target path.
                File.Copy(legacyPath, targetPath);
                Logger.Info("TepManager: migrated settings from {LegacyPath} to {TargetPath}", legacyPath, targetPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "TepManager: failed to migrate settings from Modules SimpleFlatography.user.json");
            }
        }

        private static string GetLegacySettingsFilePath()
        {
            return Path.Combine(PluginPaths.GetWritableDataDirectory(), "Modules", LegacySettingsFileName);
        }

        /// <summary>
        /// Returns an empty session both when the file is missing and when reading or parsing
        /// fails. Only the pointer keys are read and no legacy-body migration is attempted here.
        /// </summary>
        public SimpleFlatographySession LoadSession()
        {
            try
            {
                var filePath = GetSettingsFilePath();
                if (!File.Exists(filePath))
                    return new SimpleFlatographySession();

                var root = JObject.Parse(File.ReadAllText(filePath));
                return ParseSession(root);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SimpleFlatography: failed to load session");
                return new SimpleFlatographySession();
            }
        }

        /// <summary>
        /// Save minimal pointer info only: selectedPresetId + presetScope + configRevision.
        /// Body fields (properties, thematic, group defs, etc.) remain in the preset SoT.
        /// </summary>
        public void SaveSession(SimpleFlatographySession session)
        {
            // Declared outside the try so the finally block can delete a temp file left behind
            // when WriteMerged throws after creating it.
            string tempPath = null;
            try
            {
                var filePath = GetSettingsFilePath();
                // DEFAULT_CONFIG_REVISION is the default revision, used when there is no file, the key
                // is absent or the existing file fails to parse.
                var configRevision = SimpleFlatographyConstants.DEFAULT_CONFIG_REVISION;
                if (File.Exists(filePath))
                {
                    try
                    {
                        var existing = JObject.Parse(File.ReadAllText(filePath));
                        configRevision = existing["configRevision"]?.Value<int>() ?? SimpleFlatographyConstants.DEFAULT_CONFIG_REVISION;
                    }
                    catch
                    {
                        // ignore — default revision
                    }
                }

                // The written root holds only the three pointer keys, so every other key in the
                // existing file is dropped. For example, {configRevision: 3, FilterPropertyId: 7}
                // becomes {configRevision: 3, selectedPresetId: ..., presetScope: ...}.
                var merged = BuildSessionRoot(session, configRevision);
                WriteMerged(filePath, merged, ref tempPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SimpleFlatography: failed to save session");
            }
            finally
            {
                CleanupTemp(tempPath);
            }
        }

        /// <summary>
        /// Idempotent migration: if user.json contains flat legacy body and session pointer is empty,
        /// create preset "Рабочий" from body (non-destructive new-key fill) and reset user.json.
        /// </summary>
        public SimpleFlatographySession EnsureMigratedAndLoadSession(ISimpleFlatographyPresetProvider presetProvider)
        {
            // Checked outside the try, so a null provider throws instead of falling back to
            // LoadSession.
            if (presetProvider == null) throw new ArgumentNullException(nameof(presetProvider));

            try
            {
                var filePath = GetSettingsFilePath();
                // Runs before the existence check, so a standalone legacy file can become the
                // settings file on the same call.
                ImportStandaloneLegacyFileIfNeeded(filePath);

                if (!File.Exists(filePath))
                    return new SimpleFlatographySession();

                var root = JObject.Parse(File.ReadAllText(filePath));
                var session = ParseSession(root);

                // Returns early when the pointer is set or no body key exists. After a migration
                // the rewritten file has no body keys, so later calls stop here and the method can
                // be repeated.
                if (!NeedsLegacyBodyMigration(root))
                    return session;

                var legacySettings = ExtractLegacySettings(root, out var presentKeys, out var legacyDefinitions);
                // presentKeys tells ApplyMissingDefaults which keys the old file really had, as
                // opposed to properties left at their initial values by deserialization.
                SimpleFlatographySettings.ApplyMissingDefaults(legacySettings, presentKeys);

                // If Add returns null the pointer is written as an empty string, but the body keys
                // are still gone from the rewritten file, so no second migration follows.
                var migrated = presetProvider.Add(MigratedWorkingPresetName, legacySettings, legacyDefinitions);
                session.SelectedPresetId = migrated?.Id;
                session.PresetScope = "local";

                // The revision from the old file is carried over; BuildSessionRoot turns a zero or
                // negative value into DEFAULT_CONFIG_REVISION.
                var configRevision = root["configRevision"]?.Value<int>() ?? SimpleFlatographyConstants.DEFAULT_CONFIG_REVISION;
                var minimalRoot = BuildSessionRoot(session, configRevision);
                String tempPath = null;
                // A WriteMerged failure is rethrown to the outer catch after the temp file is
                // removed here.
                try
                {
                    WriteMerged(filePath, minimalRoot, ref tempPath);
                }
                finally
                {
                    CleanupTemp(tempPath);
                }

                Logger.Info("SimpleFlatography: migrated user.json body into preset {PresetId} ({Name})",
                    session.SelectedPresetId, MigratedWorkingPresetName);

                return session;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SimpleFlatography: legacy body migration failed");
                // The fallback resolves the path again and returns the pointer as it stands on
                // disk, or an empty session.
                return LoadSession();
            }
        }

        /// <summary>
        /// Settings come from the file only while it still holds an unmigrated flat body. A missing
        /// file, a pointer-only file or any read failure all yield fresh defaults.
        /// </summary>
        public SimpleFlatographySettings Load()
        {
            try
            {
                var filePath = GetSettingsFilePath();
                if (!File.Exists(filePath))
                {
                    var defaults = new SimpleFlatographySettings();
                    SimpleFlatographySettings.ApplyMissingDefaults(defaults);
                    return defaults;
                }

                var root = JObject.Parse(File.ReadAllText(filePath));
                if (!NeedsLegacyBodyMigration(root))
                {
                    var defaults = new SimpleFlatographySettings();
                    SimpleFlatographySettings.ApplyMissingDefaults(defaults);
                    return defaults;
                }

                // The legacy property definitions are discarded here; only the settings body is
                // returned.
                var settings = ExtractLegacySettings(root, out var presentKeys, out _);
                SimpleFlatographySettings.ApplyMissingDefaults(settings, presentKeys);
                return settings;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SimpleFlatography: failed to load settings");
                var defaults = new SimpleFlatographySettings();
                SimpleFlatographySettings.ApplyMissingDefaults(defaults);
                return defaults;
            }
        }

        /// <summary>No-op: preset records are the body SoT. Kept for API compatibility.</summary>
        public void Save(SimpleFlatographySettings settings)
        {
            Logger.Debug("SimpleFlatography: Save(settings) ignored — preset is SoT for body");
        }

        /// <summary>
        /// Reads the legacy definitions key directly without any migration; failures are logged at
        /// Debug level and give an empty list.
        /// </summary>
        public List<JObject> LoadActivePropertyDefinitions()
        {
            try
            {
                var filePath = GetSettingsFilePath();
                if (!File.Exists(filePath))
                    return new List<JObject>();

                var root = JObject.Parse(File.ReadAllText(filePath));
                return SimpleFlatographyPropertyProvision.ParseDefinitions(root["_activePropertyDefinitions"]);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "SimpleFlatography: failed to load active property definitions");
                return new List<JObject>();
            }
        }

        /// <summary>No-op: preset records are the definitions SoT. Kept for API compatibility.</summary>
        public void SaveActivePropertyDefinitions(IList<JObject> definitions)
        {
            Logger.Debug("SimpleFlatography: SaveActivePropertyDefinitions ignored — preset is SoT");
        }

        /// <summary>
        /// Only the pointer keys are read and configRevision is ignored. A missing selectedPresetId
        /// stays null, and a missing scope reaches NormalizeScope as null.
        /// </summary>
        internal static SimpleFlatographySession ParseSession(JObject root)
        {
            var session = new SimpleFlatographySession();
            if (root == null) return session;
            session.SelectedPresetId = root["selectedPresetId"]?.ToString();
            session.PresetScope = SimpleFlatographySession.NormalizeScope(root["presetScope"]?.ToString());
            return session;
        }

        /// <summary>
        /// A null session is treated as empty and a null id is written as an empty string. A
        /// configRevision of 0 or -1 becomes DEFAULT_CONFIG_REVISION, while 4 stays 4.
        /// </summary>
        internal static JObject BuildSessionRoot(SimpleFlatographySession session, int configRevision)
        {
            if (session == null) session = new SimpleFlatographySession();
            return new JObject
            {
                ["configRevision"] = configRevision > 0 ? configRevision : SimpleFlatographyConstants.DEFAULT_CONFIG_REVISION,
                ["selectedPresetId"] = session.SelectedPresetId ?? string.Empty,
                ["presetScope"] = SimpleFlatographySession.NormalizeScope(session.PresetScope)
            };
        }

        /// <summary>
        /// Treat as legacy body when body keys or catalog present and pointer empty.
        /// </summary>
        internal static bool NeedsLegacyBodyMigration(JObject root)
        {
            // The JObject indexer is case-sensitive, hence both spellings of the group key. For
            // example, {selectedPresetId: "", FilterPropertyId: 5} gives true, while a non-blank
            // selectedPresetId gives false whatever else is present.
            if (root == null) return false;

            var pointer = root["selectedPresetId"]?.ToString();
            if (!string.IsNullOrWhiteSpace(pointer))
                return false;

            return root["FilterPropertyId"] != null
                   || root["_activePropertyDefinitions"] != null
                   || root["GroupPropertyId"] != null
                   || root["groupPropertyId"] != null;
        }

        /// <summary>Extract classic flat settings body from old user.json (pre-preset era).</summary>
        internal static SimpleFlatographySettings ExtractLegacySettings(
            JObject root,
            out HashSet<string> presentKeys,
            out List<JObject> definitions)
        {
            // Key names are compared ignoring case, so "filterpropertyid" and "FilterPropertyId"
            // count as one present key. A null root yields empty sets and default settings.
            presentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            definitions = new List<JObject>();
            if (root == null)
                return new SimpleFlatographySettings();

            foreach (var prop in root.Properties())
                presentKeys.Add(prop.Name);

            definitions = SimpleFlatographyPropertyProvision.ParseDefinitions(root["_activePropertyDefinitions"]);

            // Json.NET maps the whole flat root onto the settings type; by its defaults, keys with
            // no matching member are ignored.
            var probe = root.ToObject<SimpleFlatographySettings>() ?? new SimpleFlatographySettings();
            // The revision is read separately and is 0 when the key is absent, not the session
            // default of DEFAULT_CONFIG_REVISION.
            probe.ConfigRevision = root["configRevision"]?.Value<int>() ?? 0;
            return probe;
        }

        /// <summary>
        /// Moves the standalone file from the Modules folder into the settings path; skipped when a
        /// path override is set.
        /// </summary>
        private void ImportStandaloneLegacyFileIfNeeded(string targetPath)
        {
            if (!string.IsNullOrWhiteSpace(_settingsFilePathOverride))
                return;

            var legacyPath = GetLegacySettingsFilePath();
            if (!File.Exists(legacyPath))
                return;

            try
            {
                // Three cases: a missing target receives a plain copy; a target with no legacy
                // body and a blank pointer is overwritten; a target with a pointer set or still
                // holding a body is left alone. The legacy file is then deleted in all three.
                if (!File.Exists(targetPath))
                {
                    File.Copy(legacyPath, targetPath);
                }
                else
                {
                    // A parse failure jumps to the outer catch, so the legacy file is neither
                    // copied nor deleted and the import is tried again on the next call.
                    var target = JObject.Parse(File.ReadAllText(targetPath));
                    if (!NeedsLegacyBodyMigration(target))
                    {
                        var pointer = target["selectedPresetId"]?.ToString();
                        if (string.IsNullOrWhiteSpace(pointer))
                            File.Copy(legacyPath, targetPath, true);
                    }
                }

                try
                {
                    // A failed delete is logged at Debug level only; the file stays, and the next
                    // call goes through the same cases again.
                    File.Delete(legacyPath);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "SimpleFlatography: не удалось удалить устаревший файл настроек {Path}", legacyPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SimpleFlatography: failed to import legacy settings file");
            }
        }

        /// <summary>
        /// Writes indented JSON without a BOM to "&lt;path&gt;.tmp", forces it to disk, then swaps
        /// it into place. tempPath is passed back by ref as soon as it is chosen, so the caller's
        /// CleanupTemp can remove it if anything later throws. It is reset to null only after the
        /// swap succeeds.
        /// </summary>
        private static void WriteMerged(string filePath, JObject merged, ref string tempPath)
        {
            var json = merged.ToString(Formatting.Indented);
            tempPath = filePath + ".tmp";
            var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, utf8NoBom))
            {
                writer.Write(json);
                writer.Flush();
                stream.Flush(true);
            }

            // File.Replace needs an existing destination, hence the Move branch for the first
            // write. No backup copy is kept, and metadata errors are ignored.
            if (File.Exists(filePath))
                File.Replace(tempPath, filePath, null, true);
            else
                File.Move(tempPath, filePath);

            tempPath = null;
        }

        private static void CleanupTemp(string tempPath)
        {
            // Null means nothing was created or the file was already moved into place. Deletion
            // errors are swallowed so that cleanup called from a finally block never throws.
            if (tempPath == null) return;
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // ignore
            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
