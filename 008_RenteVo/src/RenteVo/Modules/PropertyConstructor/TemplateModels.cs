/*
 * Plain data classes that Newtonsoft.Json maps to camelCase JSON keys through their JsonProperty
 * attributes. They hold a saved collection of templates with a version and save time, the outcome
 * of running a template against one object with a result per row, and a source choice with path,
 * display name, type, group and depth. They carry no logic of their own. Their list properties
 * start as empty lists, so callers can add to a freshly built instance without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using NLog;

namespace RenteVo.Modules.PropertyConstructor
{
    /// <summary>
    /// Wrapper for a collection of templates (for JSON serialization)
    /// </summary>
    public class TemplateCollection
    {
        /// <summary>
        /// Defaults to "1.0" on construction; a file that omits the key keeps this default when
        /// deserialized.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0";

        /// <summary>
        /// DateTime.Now is local time and is taken when the object is built; TemplateStorage
        /// overwrites it on each save.
        /// </summary>
        [JsonProperty("savedAt")]
        public DateTime SavedAt { get; set; } = DateTime.Now;

        [JsonProperty("templates")]
        public List<PropertyTemplate> Templates { get; set; } = new List<PropertyTemplate>();
    }

    /// <summary>
    /// Result of template execution
    /// </summary>
    public class TemplateExecutionResult
    {
        [JsonProperty("objectId")]
        public int ObjectId { get; set; }

        [JsonProperty("objectName")]
        public string ObjectName { get; set; }

        [JsonProperty("resultValue")]
        public string ResultValue { get; set; }

        [JsonProperty("formulaValue")]
        public string FormulaValue { get; set; }

        /// <summary>
        /// Read together with ErrorMessage, which carries the reason when the run did not succeed.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Holds per-row details in addition to the combined ResultValue and FormulaValue above.
        /// </summary>
        [JsonProperty("rowResults")]
        public List<TemplateRowResult> RowResults { get; set; } = new List<TemplateRowResult>();
    }

    /// <summary>
    /// Result of one element from construction line
    /// </summary>
    public class TemplateRowResult
    {
        [JsonProperty("rowId")]
        public string RowId { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("sourcePath")]
        public string SourcePath { get; set; }

        [JsonProperty("rawValue")]
        public string RawValue { get; set; }

        [JsonProperty("formattedValue")]
        public string FormattedValue { get; set; }

        [JsonProperty("guidPath")]
        public string GuidPath { get; set; }

        [JsonProperty("found")]
        public bool Found { get; set; }

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonProperty("warning")]
        public string Warning { get; set; }
    }

    /// <summary>
    /// Option of source for combobox in editor (shared between templates)
    /// </summary>
    public class SourceOption
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("sourceType")]
        public string SourceType { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }

        /// <summary>
        /// An integer with no range enforced here; 0 is the default when the key is absent.
        /// </summary>
        [JsonProperty("depth")]
        public int Depth { get; set; }
    }
}
