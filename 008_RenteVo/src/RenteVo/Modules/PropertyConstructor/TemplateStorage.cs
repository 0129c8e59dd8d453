/*
 * Keeps property templates in memory and persists them as one indented JSON file in a Modules
 * folder under the plugin's writable data directory. LoadTemplates reads the file once and caches
 * the collection, and every other operation goes through it, so lookups hand back and mutate the
 * cached instances directly. Mutations change memory only and raise HasUnsavedChanges; nothing
 * reaches disk until SaveTemplates runs and clears the flag. Templates and rows are matched by
 * their string Id, and names for new, duplicated or imported templates are made unique by
 * appending a counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Velveren.Common;
using Newtonsoft.Json;
using NLog;

namespace RenteVo.Modules.PropertyConstructor
{
    /// <summary>
    /// Storage for property templates.
    /// Saves data in [PluginDataDir]/Modules/property-constructor-templates.json
    /// </summary>
    internal class TemplateStorage
    {
        #region Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        
        private const string TEMPLATES_FILENAME = "property-constructor-templates.json";
        private const string MODULES_DATA_FOLDER = "Modules";

        /// <summary>
        /// Null until a load succeeds or finds no file; every lookup and mutation shares this one
        /// instance, and SaveTemplates writes nothing while it is null.
        /// </summary>
        private TemplateCollection _cachedTemplates;

        #endregion

        #region Public Properties

        /// <summary>
        /// Set true by each add, delete, update, rename, duplicate, import and row change; cleared
        /// only by a successful load or save, so it stays true when a save fails.
        /// </summary>
        public bool HasUnsavedChanges { get; private set; }

        #endregion

        #region Storage Path

        /// <summary>
        /// Return the path to the file with templates
        /// </summary>
        private string GetTemplatesFilePath()
        {
            // Failures are logged and rethrown, so LoadTemplates and SaveTemplates turn them into
            // their own fallbacks inside their catch blocks.
            try
            {
                var dataDir = PluginPaths.GetWritableDataDirectory();
                var moduleDataDir = Path.Combine(dataDir, MODULES_DATA_FOLDER);

                // The folder is created on demand, so a save succeeds even when the folder does
                // not exist yet.
                if (!Directory.Exists(moduleDataDir))
                {
                    Directory.CreateDirectory(moduleDataDir);
                    _logger.Info($"Created modules data directory: {moduleDataDir}");
                }

                return Path.Combine(moduleDataDir, TEMPLATES_FILENAME);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get templates file path");
                throw;
            }
        }

        #endregion

        #region Load/Save

        /// <summary>
        /// Load all templates
        /// </summary>
        public TemplateCollection LoadTemplates(bool forceReload = false)
        {
            // Without forceReload the cached instance comes back as is, unsaved edits included;
            // forceReload rereads the file and discards those edits.
            if (!forceReload && _cachedTemplates != null)
            {
                return _cachedTemplates;
            }

            try
            {
                var filePath = GetTemplatesFilePath();

                // A missing file is cached as an empty collection, so later additions can be saved
                // and the save creates the file.
                if (!File.Exists(filePath))
                {
                    _logger.Info($"Templates file not found, creating new collection: {filePath}");
                    _cachedTemplates = CreateDefaultCollection();
                    HasUnsavedChanges = false;
                    return _cachedTemplates;
                }

                var json = File.ReadAllText(filePath);
                _cachedTemplates = JsonConvert.DeserializeObject<TemplateCollection>(json);

                // DeserializeObject returns null when the file holds the JSON literal null; the
                // cache is then set to an empty collection instead of staying null.
                if (_cachedTemplates == null)
                {
                    _logger.Warn("Deserialized templates collection is null, creating new");
                    _cachedTemplates = CreateDefaultCollection();
                }

                _logger.Info($"Loaded {_cachedTemplates.Templates.Count} templates from {filePath}");
                HasUnsavedChanges = false;
                return _cachedTemplates;
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable file yields an empty collection that is not cached, so
                // saves are refused and the file is left as it is until a load succeeds.
                _logger.Error(ex, "Failed to load templates, creating new collection");
                _cachedTemplates = null;
                HasUnsavedChanges = false;
                return CreateDefaultCollection();
            }
        }

        /// <summary>
        /// Save all templates
        /// </summary>
        public bool SaveTemplates()
        {
            if (_cachedTemplates == null)
            {
                _logger.Warn("No templates to save (cache is null)");
                return false;
            }

            try
            {
                var filePath = GetTemplatesFilePath();
                // Stamped in local time before serializing so the file records this save; the new
                // value stays in memory even if the write below fails.
                _cachedTemplates.SavedAt = DateTime.Now;

                var json = JsonConvert.SerializeObject(_cachedTemplates, Formatting.Indented);
                // The whole collection is serialized and the file is replaced in full on each
                // save, not just the templates that changed.
                File.WriteAllText(filePath, json);

                HasUnsavedChanges = false;
                _logger.Info($"Saved {_cachedTemplates.Templates.Count} templates to {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save templates");
                return false;
            }
        }

        #endregion

        #region Template Operations

        /// <summary>
        /// Get all templates
        /// </summary>
        public List<PropertyTemplate> GetAllTemplates()
        {
            // Returns the live cached list, so adding or removing through it changes what gets
            // saved without setting HasUnsavedChanges.
            return LoadTemplates().Templates ?? new List<PropertyTemplate>();
        }

        /// <summary>
        /// Find template by ID
        /// </summary>
        public PropertyTemplate GetTemplateById(string templateId)
        {
            // Null or empty ids return null without triggering a load.
            if (string.IsNullOrEmpty(templateId))
                return null;

            var templates = LoadTemplates().Templates;
            // The first match wins if two templates share an Id; the result is the cached object
            // itself, so edits to it appear in the next save.
            return templates?.FirstOrDefault(t => t.Id == templateId);
        }

        /// <summary>
        /// Add new template
        /// </summary>
        public PropertyTemplate AddTemplate(string name = null)
        {
            var collection = LoadTemplates();
            // Only a null name triggers GenerateUniqueName; an empty or duplicate name passed in
            // is kept as given. Id is not assigned here.
            var newTemplate = new PropertyTemplate
            {
                Name = name ?? GenerateUniqueName(collection.Templates),
                CreatedAt = DateTime.Now,
                ModifiedAt = DateTime.Now
            };

            collection.Templates.Add(newTemplate);
            HasUnsavedChanges = true;

            _logger.Info($"Added new template: {newTemplate.Id} ({newTemplate.Name})");
            return newTemplate;
        }

        /// <summary>
        /// Delete template by ID
        /// </summary>
        public bool DeleteTemplate(string templateId)
        {
            if (string.IsNullOrEmpty(templateId))
                return false;

            var collection = LoadTemplates();
            var template = collection.Templates?.FirstOrDefault(t => t.Id == templateId);

            if (template == null)
            {
                _logger.Warn($"Template not found for deletion: {templateId}");
                return false;
            }

            collection.Templates.Remove(template);
            HasUnsavedChanges = true;

            _logger.Info($"Deleted template: {templateId} ({template.Name})");
            return true;
        }

        /// <summary>
        /// Update the template (on the basis of changes)
        /// </summary>
        public bool UpdateTemplate(PropertyTemplate template)
        {
            if (template == null || string.IsNullOrEmpty(template.Id))
                return false;

            var collection = LoadTemplates();
            // A null list makes FindIndex unreachable, and the ?? turns that into -1 so it takes
            // the not-found branch.
            var index = collection.Templates?.FindIndex(t => t.Id == template.Id) ?? -1;

            if (index < 0)
            {
                _logger.Warn($"Template not found for update: {template.Id}");
                return false;
            }

            // The caller's object replaces the stored one at the same index rather than having its
            // fields copied, so after this call the caller holds the cached instance.
            template.ModifiedAt = DateTime.Now;
            template.NormalizeRowOrder();
            collection.Templates[index] = template;
            HasUnsavedChanges = true;

            _logger.Info($"Updated template: {template.Id} ({template.Name})");
            return true;
        }

        /// <summary>
        /// Rename the template
        /// </summary>
        public bool RenameTemplate(string templateId, string newName)
        {
            if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(newName))
                return false;

            var template = GetTemplateById(templateId);
            if (template == null)
                return false;

            // A name made only of spaces passes the check above and is stored as an empty string
            // once trimmed; unlike add, duplicate and import, renaming does not make the name
            // unique.
            template.Name = newName.Trim();
            template.ModifiedAt = DateTime.Now;
            HasUnsavedChanges = true;

            _logger.Info($"Renamed template {templateId}: {newName}");
            return true;
        }

        /// <summary>
        /// Duplicate the template
        /// </summary>
        public PropertyTemplate DuplicateTemplate(string templateId)
        {
            var original = GetTemplateById(templateId);
            if (original == null)
                return null;

            var collection = LoadTemplates();
            var clone = original.Clone();

            // Generate a unique name
            var existingNames = collection.Templates.Select(t => t.Name).ToHashSet();
            // Example: original "A" is already in the set, so the loop yields "A (копия 1)", then
            // "A (копия 2)" if that is taken; an original "A (копия)" strips to base "A" the same
            // way.
            var baseName = clone.Name.Replace(" (копия)", "");
            var counter = 1;
            while (existingNames.Contains(clone.Name))
            {
                clone.Name = $"{baseName} (копия {counter++})";
            }

            collection.Templates.Add(clone);
            HasUnsavedChanges = true;

            _logger.Info($"Duplicated template: {templateId} -> {clone.Id}");
            return clone;
        }

        #endregion

        #region Row Operations

        /// <summary>
        /// Add an empty row to the template
        /// </summary>
        public TemplateRow AddRowToTemplate(string templateId)
        {
            // A call with only templateId binds to this overload, because C# prefers the candidate
            // that needs no omitted optional arguments; it forwards explicit nulls so every
            // default below applies.
            return AddRowToTemplate(templateId, null, null, null, null, null);
        }

        /// <summary>
        /// Add a row to the template with specified values
        /// </summary>
        public TemplateRow AddRowToTemplate(string templateId, string label = null, string sourcePath = null, string sourceType = null, string prefix = null, string postfix = null)
        {
            var template = GetTemplateById(templateId);
            if (template == null)
                return null;

            // Order equals the zero-based position at the end of the list. Example: with 2 rows
            // the new row gets Order 2 and label "Элемент 3"; a null type becomes "Property" and
            // null text fields become empty strings.
            var newRow = new TemplateRow
            {
                Order = template.Rows.Count,
                Label = !string.IsNullOrEmpty(label) ? label : $"Элемент {template.Rows.Count + 1}",
                SourcePath = sourcePath ?? string.Empty,
                SourceType = sourceType ?? "Property",
                Prefix = prefix ?? string.Empty,
                Postfix = postfix ?? string.Empty
            };

            template.Rows.Add(newRow);
            template.ModifiedAt = DateTime.Now;
            HasUnsavedChanges = true;

            _logger.Debug($"Added row {newRow.Id} to template {templateId} (label: {newRow.Label}, path: {newRow.SourcePath})");
            return newRow;
        }

        /// <summary>
        /// Delete a row from the template
        /// </summary>
        public bool DeleteRowFromTemplate(string templateId, string rowId)
        {
            var template = GetTemplateById(templateId);
            if (template == null)
                return false;

            // A null or unknown rowId matches nothing and returns false without any change.
            var row = template.Rows.FirstOrDefault(r => r.Id == rowId);
            if (row == null)
                return false;

            template.Rows.Remove(row);
            template.NormalizeRowOrder();
            template.ModifiedAt = DateTime.Now;
            HasUnsavedChanges = true;

            _logger.Debug($"Deleted row {rowId} from template {templateId}");
            return true;
        }

        /// <summary>
        /// Update a row
        /// </summary>
        public bool UpdateRow(string templateId, TemplateRow updatedRow)
        {
            if (updatedRow == null || string.IsNullOrEmpty(updatedRow.Id))
                return false;

            var template = GetTemplateById(templateId);
            if (template == null)
                return false;

            var index = template.Rows.FindIndex(r => r.Id == updatedRow.Id);
            if (index < 0)
                return false;

            // The row is swapped in at the same index with its Order taken as supplied; unlike
            // delete and move, order is not normalized here.
            template.Rows[index] = updatedRow;
            template.ModifiedAt = DateTime.Now;
            HasUnsavedChanges = true;

            _logger.Debug($"Updated row {updatedRow.Id} in template {templateId}");
            return true;
        }

        /// <summary>
        /// Move the row to a new position
        /// </summary>
        public bool MoveRow(string templateId, string rowId, int newIndex)
        {
            var template = GetTemplateById(templateId);
            if (template == null)
                return false;

            var row = template.Rows.FirstOrDefault(r => r.Id == rowId);
            if (row == null)
                return false;

            template.Rows.Remove(row);
            // The index is clamped after removal, against the shortened list. Example: with 3
            // rows, newIndex 10 becomes 2 (the end) and -1 becomes 0.
            newIndex = Math.Max(0, Math.Min(newIndex, template.Rows.Count));
            template.Rows.Insert(newIndex, row);
            template.NormalizeRowOrder();
            template.ModifiedAt = DateTime.Now;
            HasUnsavedChanges = true;

            _logger.Debug($"Moved row {rowId} to index {newIndex} in template {templateId}");
            return true;
        }

        #endregion

        #region Import/Export

        /// <summary>
        /// Export one template to JSON
        /// </summary>
        public string ExportTemplate(string templateId)
        {
            var template = GetTemplateById(templateId);
            if (template == null)
                return null;

            // The stored Id and row ids are included in the output; ImportTemplate replaces them,
            // so export followed by import yields a separate copy.
            return JsonConvert.SerializeObject(template, Formatting.Indented);
        }

        /// <summary>
        /// Import template from JSON
        /// </summary>
        public PropertyTemplate ImportTemplate(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            try
            {
                // Malformed JSON throws and is caught below, returning null; nothing is added in
                // that case.
                var imported = JsonConvert.DeserializeObject<PropertyTemplate>(json);
                if (imported == null)
                    return null;

                // Generate a new ID
                imported.Id = Guid.NewGuid().ToString();
                // Both timestamps are reset, so values carried in the imported JSON are discarded.
                imported.CreatedAt = DateTime.Now;
                imported.ModifiedAt = DateTime.Now;

                // We generate new IDs for rows as well
                foreach (var row in imported.Rows)
                {
                    // Fresh row ids keep rows of the imported copy distinct from rows of the
                    // template it was exported from.
                    row.Id = Guid.NewGuid().ToString();
                }

                // Check unique name
                var collection = LoadTemplates();
                var existingNames = collection.Templates.Select(t => t.Name).ToHashSet();
                // Example: if "A" and "A (1)" both exist, the import is named "A (2)"; counting
                // restarts from the original name each time.
                if (existingNames.Contains(imported.Name))
                {
                    var baseName = imported.Name;
                    var counter = 1;
                    while (existingNames.Contains(imported.Name))
                    {
                        imported.Name = $"{baseName} ({counter++})";
                    }
                }

                collection.Templates.Add(imported);
                HasUnsavedChanges = true;

                _logger.Info($"Imported template: {imported.Id} ({imported.Name})");
                return imported;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to import template from JSON");
                return null;
            }
        }

        #endregion

        #region Helpers

        private TemplateCollection CreateDefaultCollection()
        {
            return new TemplateCollection
            {
                Version = "1.0",
                SavedAt = DateTime.Now,
                Templates = new List<PropertyTemplate>()
            };
        }

        private string GenerateUniqueName(List<PropertyTemplate> templates)
        {
            // A null list gives an empty set, so the plain base name is returned.
            var existingNames = templates?.Select(t => t.Name).ToHashSet() ?? new HashSet<string>();
            var baseName = "Новый шаблон";

            if (!existingNames.Contains(baseName))
                return baseName;

            var counter = 1;
            // Example: with "Новый шаблон" and "Новый шаблон 1" taken, counter stops at 2 and
            // "Новый шаблон 2" is returned.
            while (existingNames.Contains($"{baseName} {counter}"))
            {
                counter++;
            }

            return $"{baseName} {counter}";
        }

        #endregion
    }
}
