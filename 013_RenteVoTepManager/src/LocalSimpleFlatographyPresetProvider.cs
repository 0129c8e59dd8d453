/*
 * Keeps simple-flatography presets in one JSON file in the user data folder, with an in-memory
 * cache in front of it. Every operation goes through Load. On first use, Load resolves the file
 * path, copies a legacy file if the current one is missing, then seeds or merges the shipped
 * defaults, and finally reads and normalizes the file. Later calls reuse the cached collection.
 * Mutating methods edit that cached collection in place and call Save, which writes through a
 * temporary file and then replaces the cache. Export and import wrap a single preset in an
 * envelope JSON. Static helpers reconcile shipped seed presets with the user's copy, matching by
 * id first and then by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Velveren.Common;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager
{
    internal sealed class LocalSimpleFlatographyPresetProvider : ISimpleFlatographyPresetProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Folder name under the writable data root that TryMigrateLegacyPresets checks first for
        /// an older presets file.
        /// </summary>
        private const string TepManagerDataFolder = "TepManager";
        /// <summary>Older layout before the module used its own folder; still read during migration.</summary>
        private const string LegacyModulesDataFolder = "Modules";
        /// <summary>
        /// Collection shared by all methods once Load has filled it. Edits are made to this same
        /// instance, and Save replaces it only after a write succeeds. Because it is never cleared,
        /// changes made to the file on disk by something else are not seen after the first load.
        /// </summary>
        private SimpleFlatographyPresetCollection _cached;

        /// <summary>
        /// Returns the cached list itself rather than a copy, with an empty list as the fallback
        /// when the collection has none.
        /// </summary>
        public IReadOnlyList<SimpleFlatographyPreset> GetAll()
        {
            return Load().Presets ?? new List<SimpleFlatographyPreset>();
        }

        /// <summary>
        /// A blank id gives null straight away. Otherwise the result is the first preset whose id
        /// matches, ignoring case, or null when none does.
        /// </summary>
        public SimpleFlatographyPreset GetById(string presetId)
        {
            if (string.IsNullOrWhiteSpace(presetId))
                return null;
            var presets = Load().Presets;
            return presets?.FirstOrDefault(p => string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Creates a preset with a fresh id, appends it to the cached collection and saves
        /// immediately. Save has no catch, so a write failure propagates to the caller.
        /// </summary>
        public SimpleFlatographyPreset Add(
            string name,
            SimpleFlatographySettings settings,
            IList<JObject> propertyDefinitions = null)
        {
            var collection = Load();
            var preset = CreatePreset(name, settings, propertyDefinitions);
            collection.Presets.Add(preset);
            Save(collection);
            return preset;
        }

        /// <summary>
        /// Edits the matching preset in place and saves. A blank name keeps the current name.
        /// Settings are always replaced with a clone of the argument. Definitions are replaced only
        /// when the argument is non-null. An unknown id returns null without writing anything.
        /// </summary>
        public SimpleFlatographyPreset Update(
            string presetId,
            string name,
            SimpleFlatographySettings settings,
            IList<JObject> propertyDefinitions = null)
        {
            var collection = Load();
            int index = collection.Presets?.FindIndex(p => string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (index < 0)
                return null;

            var preset = collection.Presets[index];
            preset.Name = string.IsNullOrWhiteSpace(name) ? preset.Name : name.Trim();
            preset.Settings = SimpleFlatographySettingsMapper.CloneSettings(settings);
            if (propertyDefinitions != null)
                preset.PropertyDefinitions = SimpleFlatographyPropertyProvision.CloneDefinitions(propertyDefinitions);
            preset.ModifiedAt = DateTime.Now;
            collection.Presets[index] = preset;
            Save(collection);
            return preset;
        }

        /// <summary>
        /// Copies only the cloud-sync fields (source, profile id, remote etag and remote timestamp)
        /// from the given object onto the stored preset with the same id, then saves. Name,
        /// settings and definitions stay as stored. A null preset, a blank id or an unknown id is
        /// ignored silently.
        /// </summary>
        internal void PersistCloudFields(SimpleFlatographyPreset preset)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.Id))
                return;
            var collection = Load();
            int index = collection.Presets?.FindIndex(p => string.Equals(p.Id, preset.Id, StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (index < 0)
                return;
            var current = collection.Presets[index];
            current.Source = preset.Source;
            current.CloudProfileId = preset.CloudProfileId;
            current.RemoteEtag = preset.RemoteEtag;
            current.RemoteUpdatedAt = preset.RemoteUpdatedAt;
            current.ModifiedAt = DateTime.Now;
            collection.Presets[index] = current;
            Save(collection);
        }

        /// <summary>
        /// Removes the first preset whose id matches, ignoring case, and saves. It returns false
        /// without writing when the id is blank or not found.
        /// </summary>
        public bool Delete(string presetId)
        {
            if (string.IsNullOrWhiteSpace(presetId))
                return false;
            var collection = Load();
            var preset = collection.Presets?.FirstOrDefault(p => string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase));
            if (preset == null)
                return false;
            collection.Presets.Remove(preset);
            Save(collection);
            return true;
        }

        /// <summary>
        /// Builds a portable JSON copy that carries the name, settings and definitions but not the
        /// id, timestamps or cloud fields. The format version depends on the content: a preset with
        /// two definitions exports as "1.1", and one with none exports as "1.0".
        /// </summary>
        public string ExportPreset(string presetId)
        {
            var preset = GetById(presetId);
            if (preset == null)
                return null;

            var properties = SimpleFlatographyPropertyProvision.CloneDefinitions(preset.PropertyDefinitions);
            var envelope = new SimpleFlatographyPresetExportEnvelope
            {
                FormatVersion = properties.Count > 0 ? "1.1" : "1.0",
                ExportedAt = DateTime.UtcNow,
                Preset = new SimpleFlatographyPresetExportBody
                {
                    Name = preset.Name,
                    Settings = SimpleFlatographySettingsMapper.CloneSettings(preset.Settings),
                    PropertyDefinitions = properties
                }
            };
            // The revision is reset only on the cloned settings, so the stored preset keeps its
            // own ConfigRevision.
            if (envelope.Preset.Settings != null)
                envelope.Preset.Settings.ConfigRevision = 0;

            return JsonConvert.SerializeObject(envelope, Formatting.Indented);
        }

        /// <summary>
        /// Parses an export envelope and adds its content as a new local preset. It returns null
        /// for blank input, for a missing settings body or for a Format other than the expected
        /// one. Any exception, including parse and save failures, is logged and also gives null.
        /// </summary>
        public SimpleFlatographyPreset ImportPreset(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                var envelope = JsonConvert.DeserializeObject<SimpleFlatographyPresetExportEnvelope>(json);
                if (envelope?.Preset?.Settings == null)
                    return null;

                // Export envelope uses Format="SimpleFlatographyPreset" per spec; reject anything else early to keep
                // local users from importing the wrong JSON kind (e.g. raw settings or backup files).
                if (!string.Equals(envelope.Format, "SimpleFlatographyPreset", StringComparison.OrdinalIgnoreCase))
                    return null;

                var settings = envelope.Preset.Settings;
                // Fills gaps in the imported settings before they are cloned into the new preset,
                // so older exports still load with full settings.
                SimpleFlatographySettings.ApplyMissingDefaults(settings);

                var collection = Load();
                // Imported names never collide with existing names. For example, importing "Walls"
                // when "Walls" and "Walls (2)" already exist produces "Walls (3)".
                string uniqueName = MakeUniqueName(collection.Presets, envelope.Preset.Name);
                var properties = SimpleFlatographyPropertyProvision.CloneDefinitions(envelope.Preset.PropertyDefinitions);
                var preset = CreatePreset(uniqueName, settings, properties);
                collection.Presets.Add(preset);
                Save(collection);
                return preset;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SimpleFlatography: preset import failed");
                return null;
            }
        }

        /// <summary>
        /// Every new preset gets a fresh GUID id, a local source and equal created and modified
        /// times. A blank name falls back to a fixed default name. Settings and definitions are
        /// cloned, so later changes to the caller's objects do not reach the stored preset.
        /// </summary>
        private SimpleFlatographyPreset CreatePreset(
            string name,
            SimpleFlatographySettings settings,
            IList<JObject> propertyDefinitions = null)
        {
            var now = DateTime.Now;
            return new SimpleFlatographyPreset
            {
                Id = Guid.NewGuid().ToString(),
                Name = string.IsNullOrWhiteSpace(name) ? "Новый шаблон" : name.Trim(),
                Source = "local",
                CreatedAt = now,
                ModifiedAt = now,
                Settings = SimpleFlatographySettingsMapper.CloneSettings(settings),
                PropertyDefinitions = SimpleFlatographyPropertyProvision.CloneDefinitions(propertyDefinitions)
            };
        }

        /// <summary>
        /// Comparison ignores case. The bare name is used when it is free. Otherwise the suffix
        /// starts at 2 and increases until a free "name (n)" is found. A blank desired name falls
        /// back to a fixed default.
        /// </summary>
        private static string MakeUniqueName(List<SimpleFlatographyPreset> presets, string desiredName)
        {
            string baseName = string.IsNullOrWhiteSpace(desiredName) ? "Импортированный шаблон" : desiredName.Trim();
            var existing = presets?.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName))
                return baseName;

            int suffix = 2;
            while (existing.Contains($"{baseName} ({suffix})"))
                suffix++;
            return $"{baseName} ({suffix})";
        }

        /// <summary>
        /// Runs the whole setup only while nothing is cached. If any step throws, the warning is
        /// logged and an empty collection is cached, so later calls return that empty collection
        /// without trying the read again.
        /// </summary>
        private SimpleFlatographyPresetCollection Load()
        {
            if (_cached != null)
                return _cached;

            try
            {
                // GetPresetsFilePath runs first because it may copy a legacy file into place. The
                // seeding step below copies the shipped seed only when no file exists after that,
                // so a migrated legacy file takes precedence over the seed.
                string filePath = GetPresetsFilePath();
                EnsurePresetsSeededAndMerged(filePath);

                if (!File.Exists(filePath))
                {
                    _cached = new SimpleFlatographyPresetCollection();
                    return _cached;
                }

                string json = File.ReadAllText(filePath);
                _cached = JsonConvert.DeserializeObject<SimpleFlatographyPresetCollection>(json)
                    ?? new SimpleFlatographyPresetCollection();
                // Normalizes what was read: a missing preset list becomes empty, and each preset
                // gets a non-null definitions list. The merge helpers and the clone calls can then
                // treat these lists as present.
                if (_cached.Presets == null)
                    _cached.Presets = new List<SimpleFlatographyPreset>();
                foreach (var preset in _cached.Presets)
                {
                    if (preset.PropertyDefinitions == null)
                        preset.PropertyDefinitions = new List<JObject>();
                    if (preset.Settings != null)
                        SimpleFlatographySettings.ApplyMissingDefaults(preset.Settings);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SimpleFlatography: failed to load presets");
                _cached = new SimpleFlatographyPresetCollection();
            }

            return _cached;
        }

        /// <summary>
        /// Writes the full collection and not a diff. The write goes to a sibling ".tmp" file, is
        /// flushed to disk, and then swaps into place, so an interrupted write leaves the previous
        /// file intact. Exceptions are not caught here.
        /// </summary>
        private void Save(SimpleFlatographyPresetCollection collection)
        {
            string tempPath = null;
            try
            {
                collection.SavedAt = DateTime.Now;
                string filePath = GetPresetsFilePath();
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                string json = JsonConvert.SerializeObject(collection, Formatting.Indented);
                tempPath = filePath + ".tmp";
                // UTF-8 without a byte-order mark, the same encoding the seed merge uses when it
                // rewrites the file.
                var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                using (var fileStream = new FileStream(
                    tempPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                using (var writer = new StreamWriter(fileStream, encoding))
                {
                    writer.Write(json);
                    writer.Flush();
                    fileStream.Flush(flushToDisk: true);
                }

                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(filePath))
                    File.Replace(tempPath, filePath, destinationBackupFileName: null, ignoreMetadataErrors: true);
                else
                    File.Move(tempPath, filePath);

                // Clearing the path marks success, so the finally block leaves the file alone. The
                // cache is replaced only after the swap has completed.
                tempPath = null;
                _cached = collection;
            }
            finally
            {
                // Reached with a path still set only when a step failed after the temporary path
                // was chosen. The leftover temporary file is then deleted.
                if (tempPath != null)
                {
                    try
                    {
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);
                    }
                    catch
                    {
                        // Best-effort cleanup: the original write exception must remain the diagnostic signal.
                    }
                }
            }
        }

        /// <summary>
        /// Has side effects on every call: it creates the directory and, while the presets file is
        /// missing, tries a legacy migration. Load and Save both call it.
        /// </summary>
        private static string GetPresetsFilePath()
        {
            string presetsFile = PluginPaths.GetUserDataPath("tools/TepManager/simple-flatography-presets.json");
            string dir = Path.GetDirectoryName(presetsFile);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            if (!File.Exists(presetsFile))
                TryMigrateLegacyPresets(presetsFile);

            return presetsFile;
        }

        /// <summary>
        /// First run: copies the shipped seed file into the user data folder. On later runs, presets from the seed
        /// are merged into the user's file.
        /// </summary>
        private static void EnsurePresetsSeededAndMerged(string userPath)
        {
            // Errors here are logged and swallowed, so Load still proceeds with whatever file
            // exists. When no seed file is shipped, nothing happens.
            try
            {
                string seedPath = PluginPaths.GetDefaultSeedPath("tools/TepManager/simple-flatography-presets.json");
                if (!File.Exists(seedPath))
                    return;

                // On first run the seed is copied verbatim and merging is skipped, because the
                // copy already matches the seed.
                if (!File.Exists(userPath))
                {
                    string dir = Path.GetDirectoryName(userPath);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    File.Copy(seedPath, userPath);
                    Logger.Info("TepManager: seeded presets from {SeedPath}", seedPath);
                    return;
                }

                var seedCollection = JsonConvert.DeserializeObject<SimpleFlatographyPresetCollection>(File.ReadAllText(seedPath));
                var userCollection = JsonConvert.DeserializeObject<SimpleFlatographyPresetCollection>(File.ReadAllText(userPath));
                // The user's file is rewritten only when the merge reports a change. If the user
                // file deserializes to null, the merge returns false and the file is left as it
                // is.
                if (!MergeSeedCollectionIntoUser(seedCollection, userCollection))
                    return;

                userCollection.SavedAt = DateTime.Now;
                string json = JsonConvert.SerializeObject(userCollection, Formatting.Indented);
                var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                // Unlike Save, this writes the file directly without a temporary file, and it does
                // not touch the in-memory cache. That is fine because it runs before Load fills
                // the cache.
                File.WriteAllText(userPath, json, encoding);
                Logger.Info("TepManager: merged default presets from seed into {UserPath}", userPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "TepManager: EnsurePresetsSeededAndMerged failed");
            }
        }

        /// <summary>
        /// When the shipped seed <c>configRevision</c> is higher than the user's copy, policy fields replace the user's
        /// preset body while keeping <c>id</c> and library sync metadata. Otherwise only missing definitions/presets
        /// are merged in (legacy behaviour).
        /// </summary>
        internal static bool MergeSeedCollectionIntoUser(SimpleFlatographyPresetCollection seed, SimpleFlatographyPresetCollection user)
        {
            // Returns whether the user collection changed. An empty seed or a null user collection
            // changes nothing. The user's preset list is created when it is missing, so the loops
            // below can add to it.
            if (seed?.Presets == null || seed.Presets.Count == 0 || user == null)
                return false;

            user.Presets ??= new List<SimpleFlatographyPreset>();
            bool any = false;
            // Example: seed revision 3 against user revision 2 turns on the policy update, which
            // replaces the bodies of presets matched by id. Equal revisions leave only the
            // additive merges.
            bool applyShippedPolicyUpdate = seed.ConfigRevision > user.ConfigRevision;

            foreach (var seedPreset in seed.Presets)
            {
                if (seedPreset == null || string.IsNullOrWhiteSpace(seedPreset.Id))
                    continue;
                // Matching by id, ignoring case, comes first. Skipped null entries and blank-id
                // seed presets are never added.
                var existing = user.Presets.FirstOrDefault(p => p != null && string.Equals(p.Id, seedPreset.Id, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    if (applyShippedPolicyUpdate)
                    {
                        ReplaceShippedPresetBody(existing, seedPreset);
                        any = true;
                    }
                    else if (MergeMissingPropertyDefinitions(existing, seedPreset))
                    {
                        any = true;
                    }
                    continue;
                }

                // A seed preset with a new id but the same name as a user preset is merged into
                // that user preset and never added. This avoids duplicate names, and the user
                // preset keeps its own id.
                var sameNamePreset = user.Presets.FirstOrDefault(
                    p => p != null && string.Equals(p.Name, seedPreset.Name, StringComparison.OrdinalIgnoreCase));
                if (sameNamePreset != null)
                {
                    if (MergeMissingPropertyDefinitions(sameNamePreset, seedPreset))
                        any = true;
                    // The formula refresh runs after the missing definitions are added.
                    // Definitions just copied from the seed already equal it, so only older
                    // definitions change.
                    if (applyShippedPolicyUpdate && RefreshPropertyDefinitionFormulasFromSeed(sameNamePreset, seedPreset))
                        any = true;
                    if (applyShippedPolicyUpdate && MergeMissingObjectTypeCategoriesFromSeed(sameNamePreset, seedPreset))
                        any = true;
                    continue;
                }

                // Seed presets with no match by id or name are added as deep clones, so the seed
                // collection is never shared with the user's collection.
                user.Presets.Add(ClonePreset(seedPreset));
                any = true;
            }

            // After a policy update, defaults are filled in for every user preset and the user
            // takes the seed's revision, so the same update does not run again. This branch always
            // reports a change.
            if (applyShippedPolicyUpdate)
            {
                foreach (var preset in user.Presets)
                {
                    if (preset?.Settings != null)
                        SimpleFlatographySettings.ApplyMissingDefaults(preset.Settings);
                }
                user.ConfigRevision = seed.ConfigRevision;
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Overwrites name, settings and definitions from the seed, and takes the seed's modified
        /// time. The target's id, source and cloud fields stay as they were.
        /// </summary>
        private static void ReplaceShippedPresetBody(SimpleFlatographyPreset target, SimpleFlatographyPreset seedPreset)
        {
            var clone = ClonePreset(seedPreset);
            target.Name = clone.Name;
            target.Settings = clone.Settings;
            target.PropertyDefinitions = clone.PropertyDefinitions;
            target.ModifiedAt = seedPreset.ModifiedAt;
        }

        /// <summary>
        /// Makes a deep copy by round-tripping through JSON. Definitions are never left null, and
        /// the source is forced to local whatever the seed says.
        /// </summary>
        private static SimpleFlatographyPreset ClonePreset(SimpleFlatographyPreset source)
        {
            var clone = JsonConvert.DeserializeObject<SimpleFlatographyPreset>(JsonConvert.SerializeObject(source))
                ?? new SimpleFlatographyPreset();
            clone.PropertyDefinitions ??= new List<JObject>();
            clone.Source = "local";
            return clone;
        }

        /// <summary>
        /// Adds seed definitions whose trimmed "guid" is not already in the target, comparing
        /// without case, and deep-clones each one. Definitions without a guid are ignored on both
        /// sides. Adding each new guid to the set keeps duplicates within the seed from being added
        /// twice.
        /// </summary>
        private static bool MergeMissingPropertyDefinitions(SimpleFlatographyPreset target, SimpleFlatographyPreset seed)
        {
            if (target == null || seed?.PropertyDefinitions == null || seed.PropertyDefinitions.Count == 0)
                return false;

            target.PropertyDefinitions ??= new List<JObject>();
            var existingGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in target.PropertyDefinitions)
            {
                string guid = def?["guid"]?.ToString();
                if (!string.IsNullOrWhiteSpace(guid))
                    existingGuids.Add(guid.Trim());
            }

            bool any = false;
            foreach (var def in seed.PropertyDefinitions)
            {
                if (def == null)
                    continue;
                string guid = def["guid"]?.ToString();
                if (string.IsNullOrWhiteSpace(guid) || existingGuids.Contains(guid.Trim()))
                    continue;
                target.PropertyDefinitions.Add((JObject)def.DeepClone());
                existingGuids.Add(guid.Trim());
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Adds object-type selections that exist in the seed definition with the same guid but are
        /// missing from the user's definition. The categories and ObjectTypes objects are created
        /// when absent. Existing keys keep the user's value, whatever it is.
        /// </summary>
        private static bool MergeMissingObjectTypeCategoriesFromSeed(SimpleFlatographyPreset target, SimpleFlatographyPreset seed)
        {
            if (target == null || seed?.PropertyDefinitions == null || seed.PropertyDefinitions.Count == 0)
                return false;

            target.PropertyDefinitions ??= new List<JObject>();
            var seedByGuid = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var definition in seed.PropertyDefinitions)
            {
                string guid = definition?["guid"]?.ToString();
                if (!string.IsNullOrWhiteSpace(guid))
                    seedByGuid[guid.Trim()] = definition;
            }

            bool any = false;
            foreach (var definition in target.PropertyDefinitions)
            {
                string guid = definition?["guid"]?.ToString();
                if (string.IsNullOrWhiteSpace(guid) ||
                    !seedByGuid.TryGetValue(guid.Trim(), out var seedDefinition))
                {
                    continue;
                }

                if (seedDefinition["categories"]?["ObjectTypes"] is not JObject seedObjectTypes)
                    continue;

                var categories = definition["categories"] as JObject;
                if (categories == null)
                {
                    categories = new JObject();
                    definition["categories"] = categories;
                }

                var objectTypes = categories["ObjectTypes"] as JObject;
                if (objectTypes == null)
                {
                    objectTypes = new JObject();
                    categories["ObjectTypes"] = objectTypes;
                }

                foreach (var selection in seedObjectTypes.Properties())
                {
                    if (objectTypes[selection.Name] != null)
                        continue;
                    // A null seed value falls back to the string "true".
                    objectTypes[selection.Name] = selection.Value?.DeepClone() ?? "true";
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Fills in seed formulas only where the user has none. An object-type entry takes the
        /// seed's expression when the seed value is a real expression, meaning neither blank nor
        /// "true", and the user's value is missing, blank or "true".
        /// </summary>
        private static bool RefreshPropertyDefinitionFormulasFromSeed(
            SimpleFlatographyPreset target,
            SimpleFlatographyPreset seed)
        {
            if (target == null || seed?.PropertyDefinitions == null || seed.PropertyDefinitions.Count == 0)
                return false;

            target.PropertyDefinitions ??= new List<JObject>();
            var seedByGuid = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var definition in seed.PropertyDefinitions)
            {
                string guid = definition?["guid"]?.ToString();
                if (!string.IsNullOrWhiteSpace(guid))
                    seedByGuid[guid.Trim()] = definition;
            }

            bool any = false;
            foreach (var definition in target.PropertyDefinitions)
            {
                string guid = definition?["guid"]?.ToString();
                if (string.IsNullOrWhiteSpace(guid) ||
                    !seedByGuid.TryGetValue(guid.Trim(), out var seedDefinition))
                {
                    continue;
                }

                if (seedDefinition["categories"]?["ObjectTypes"] is not JObject seedObjectTypes)
                    continue;

                var categories = definition["categories"] as JObject;
                if (categories == null)
                {
                    categories = new JObject();
                    definition["categories"] = categories;
                }

                var objectTypes = categories["ObjectTypes"] as JObject;
                if (objectTypes == null)
                {
                    objectTypes = new JObject();
                    categories["ObjectTypes"] = objectTypes;
                }

                foreach (var selection in seedObjectTypes.Properties())
                {
                    string seedExpression = selection.Value?.ToString();
                    // Seed entries that are blank or just "true" carry no formula, so there is
                    // nothing to copy from them.
                    if (string.IsNullOrWhiteSpace(seedExpression) ||
                        string.Equals(seedExpression.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string currentExpression = objectTypes[selection.Name]?.ToString();
                    // A user value that already holds its own expression wins. For example, seed
                    // "x > 0" against user "y < 1" is kept as "y < 1", while a user "true" becomes
                    // "x > 0".
                    if (!string.IsNullOrWhiteSpace(currentExpression) &&
                        !string.Equals(currentExpression.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A missing user entry also differs here, because a null current expression is
                    // never equal to the seed text, so such an entry gets the seed expression too.
                    if (!string.Equals(currentExpression?.Trim(), seedExpression.Trim(), StringComparison.Ordinal))
                    {
                        objectTypes[selection.Name] = seedExpression;
                        any = true;
                    }
                }
            }

            return any;
        }

        #region Наследование пользовательских данных
        /// <summary>
        /// Copies presets from an older data folder layout (<c>TepManager/</c>, then <c>Modules/</c>) when the current
        /// presets file does not exist yet.
        /// </summary>
        private static void TryMigrateLegacyPresets(string targetPath)
        {
            // Candidate sources are checked in order: the TepManager folder first, then the older
            // Modules folder.
            string dataRoot = Velveren.Common.PluginPaths.GetWritableDataDirectory();
            var legacySources = new[]
            {
                Path.Combine(dataRoot, TepManagerDataFolder, "simple-flatography-presets.json"),
                Path.Combine(dataRoot, LegacyModulesDataFolder, "simple-flatography-presets.json")
            };

            foreach (string legacy in legacySources)
            {
                if (!File.Exists(legacy))
                    continue;
                try
                {
                    // File.Copy does not overwrite, and the first successful copy ends the loop. A
                    // failed copy is logged, and the next candidate is tried.
                    File.Copy(legacy, targetPath);
                    Logger.Info("TepManager: migrated presets from {LegacyPath} to {TargetPath}", legacy, targetPath);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "TepManager: failed to migrate presets from {LegacyPath}", legacy);
                    continue;
                }

                break;
            }
        }
        #endregion
    }
}
