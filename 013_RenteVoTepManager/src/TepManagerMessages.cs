/*
 * Gathers the fixed values the tool shares across its code. These include message names, toast
 * status tokens, default property and parameter IDs, labels, grouping keys, preset storage names
 * and two small sets of tokens plus one enum. Every member is a compile-time const or an enum
 * member, so nothing here holds state and no call order applies. Some values are built from others
 * with const expressions, so editing the base constant also changes the value built from it. All
 * types are internal, so only this assembly reads them.
 */
using Newtonsoft.Json.Linq;

namespace RenteVo.TepManager
{
    /// <summary>
    /// Tool-level names and toast statuses. PLUGIN_NAME, TOOL_ID and MSG_PAGE_LOADED carry no
    /// "SFG." prefix, unlike the message names in the next class.
    /// </summary>
    internal static class TepManagerConstants
    {
        public const string PLUGIN_NAME = "Менеджер ТЭП";
        public const string TOOL_ID = "TepManager";

        public const string MSG_PAGE_LOADED = "PageLoaded";

        /// <summary>
        /// The three toast values differ in kind: warning and error are plain words, while the
        /// success value is the token "gray-100", so a literal "success" would not equal it.
        /// </summary>
        public const string TOAST_STATUS_WARNING = "warning";
        public const string TOAST_STATUS_SUCCESS = "gray-100";
        public const string TOAST_STATUS_ERROR = "error";
    }

    /// <summary>
    /// Message names and defaults for the SFG feature. Each message name carries the "SFG." prefix,
    /// which keeps it distinct from MSG_PAGE_LOADED.
    /// </summary>
    internal static class SimpleFlatographyConstants
    {
        /// <summary>
        /// Names in this run are verb forms such as Get, Write, Select or Save, while the block
        /// starting at MSG_INITIAL_DATA holds noun or past-tense forms. Many names pair up across
        /// the two blocks, for example GetInitialData with InitialData and SavePreset with
        /// PresetSaved.
        /// </summary>
        public const string MSG_GET_INITIAL_DATA = "SFG.GetInitialData";
        public const string MSG_CALCULATE_GROUPS = "SFG.CalculateGroups";
        public const string MSG_WRITE_GROUP_SUMS = "SFG.WriteGroupSums";
        public const string MSG_SELECT_GROUP_ROOMS = "SFG.SelectGroupRooms";
        public const string MSG_SELECT_ROOM = "SFG.SelectRoom";
        public const string MSG_SAVE_SETTINGS = "SFG.SaveSettings";
        public const string MSG_GET_PRESETS = "SFG.GetPresets";
        public const string MSG_SAVE_PRESET = "SFG.SavePreset";
        public const string MSG_APPLY_PRESET = "SFG.ApplyPreset";
        public const string MSG_APPLY_CLOUD_PRESET = "SFG.ApplyCloudPreset";
        public const string MSG_DELETE_PRESET = "SFG.DeletePreset";
        public const string MSG_EXPORT_PRESET = "SFG.ExportPreset";
        public const string MSG_IMPORT_PRESET = "SFG.ImportPreset";
        public const string MSG_GET_ZIGGURAT_SESSION = "SFG.GetZigguratSession";
        public const string MSG_LIST_CLOUD_PRESETS = "SFG.ListCloudPresets";
        public const string MSG_PULL_CLOUD_PRESET = "SFG.PullCloudPreset";
        public const string MSG_PUSH_PRESET_TO_CLOUD = "SFG.PushPresetToCloud";
        public const string MSG_PROMOTE_CLOUD_PRESET = "SFG.PromoteCloudPreset";
        public const string MSG_WRITE_LEVEL_TOTALS_TO_SELECTION = "SFG.WriteLevelTotalsToSelection";
        public const string MSG_WRITE_SELECTED_GROUPS_TO_SELECTION = "SFG.WriteSelectedGroupsToSelection";
        public const string MSG_START_SELECTION_WATCH = "SFG.StartSelectionWatch";
        public const string MSG_STOP_SELECTION_WATCH = "SFG.StopSelectionWatch";
        public const string MSG_SELECT_CUBE = "SFG.SelectCube";
        public const string MSG_REMEMBER_CUBE_STYLE = "SFG.RememberCubeStyle";
        public const string MSG_WRITE_CUBE_LEVEL_TOTALS = "SFG.WriteCubeLevelTotals";
        public const string MSG_CREATE_MISSING_PRESET_PROPERTIES = "SFG.CreateMissingPresetProperties";
        public const string MSG_VALIDATE_PRESET_PROPERTIES = "SFG.ValidatePresetProperties";
        public const string MSG_CREATE_CUBE_ELEMENT_STYLE = "SFG.CreateCubeElementStyle";
        public const string MSG_RESET_USER_CONFIG = "SFG.ResetUserConfig";

        /// <summary>
        /// GetLevelPlan pairs with MSG_LEVEL_PLAN further down, while PlanProfile has no same-stem
        /// name in the result-form block.
        /// </summary>
        public const string MSG_GET_LEVEL_PLAN = "SFG.GetLevelPlan";
        public const string MSG_PLAN_PROFILE = "SFG.PlanProfile";

        /// <summary>
        /// None of these four group path and numbering names has a same-stem counterpart in the
        /// result-form block below.
        /// </summary>
        public const string MSG_REMEMBER_GROUP_PATH = "SFG.RememberGroupPath";
        public const string MSG_PREVIEW_GROUP_NUMBERS = "SFG.PreviewGroupNumbers";
        public const string MSG_WRITE_GROUP_NUMBERS = "SFG.WriteGroupNumbers";
        public const string MSG_STAMP_FILTER_VALUE = "SFG.StampFilterValue";

        /// <summary>
        /// Result-form names. Some of them have no same-stem request name above, for instance
        /// MSG_ERROR, MSG_PROJECT_CLOSED and MSG_PROJECT_OPENING.
        /// </summary>
        public const string MSG_INITIAL_DATA = "SFG.InitialData";
        public const string MSG_GROUPS_RESULT = "SFG.GroupsResult";
        public const string MSG_WRITE_RESULT = "SFG.WriteResult";
        public const string MSG_SELECTION_CONTEXT = "SFG.SelectionContext";
        public const string MSG_PROJECT_CLOSED = "SFG.ProjectClosed";
        public const string MSG_PROJECT_OPENING = "SFG.ProjectOpening";
        public const string MSG_CUBE_STYLE_REMEMBERED = "SFG.CubeStyleRemembered";
        public const string MSG_ERROR = "SFG.Error";
        public const string MSG_PRESETS_LIST = "SFG.PresetsList";
        public const string MSG_PRESET_SAVED = "SFG.PresetSaved";
        public const string MSG_PRESET_APPLIED = "SFG.PresetApplied";
        public const string MSG_PRESET_DELETED = "SFG.PresetDeleted";
        public const string MSG_PRESET_EXPORTED = "SFG.PresetExported";
        public const string MSG_PRESET_IMPORTED = "SFG.PresetImported";
        public const string MSG_ZIGGURAT_SESSION = "SFG.ZigguratSession";
        public const string MSG_CLOUD_PRESETS_LIST = "SFG.CloudPresetsList";
        public const string MSG_CLOUD_PRESET_PULLED = "SFG.CloudPresetPulled";
        public const string MSG_CLOUD_PRESET_PUSHED = "SFG.CloudPresetPushed";
        public const string MSG_CLOUD_PRESET_PROMOTED = "SFG.CloudPresetPromoted";
        public const string MSG_PRESET_PROPERTY_HEALTH = "SFG.PresetPropertyHealth";
        public const string MSG_PROPERTIES_PROVISIONED = "SFG.PropertiesProvisioned";
        public const string MSG_USER_CONFIG_RESET = "SFG.UserConfigReset";
        public const string MSG_CUBE_ELEMENT_STYLE_CREATED = "SFG.CubeElementStyleCreated";
        public const string MSG_LEVEL_PLAN = "SFG.LevelPlan";

        /// <summary>
        /// Filter defaults and tokens. The default value and the two labels are Russian text, while
        /// the mode and match values are camelCase identifiers.
        /// </summary>
        public const string DEFAULT_FILTER_VALUE = "Квартира";
        public const string FILTER_MODE_FILTER = "filter";
        public const string FILTER_MODE_GROUP_BY_VALUE = "groupByValue";
        public const string FILTER_MATCH_EQUALS = "equals";
        public const string FILTER_MATCH_CONTAINS = "contains";
        public const string FILTER_MATCH_STARTS_WITH = "startsWith";
        public const string FILTER_MATCH_ENDS_WITH = "endsWith";
        /// <summary>
        /// Bound to FILTER_MATCH_EQUALS by a const expression, so it follows any edit of that
        /// token.
        /// </summary>
        public const string DEFAULT_FILTER_MATCH = FILTER_MATCH_EQUALS;
        public const string FILTER_VALUE_NONE_LABEL = "Без значения";
        public const string EMPTY_GROUP_LABEL = "Без номера группы";
        /// <summary>
        /// The double-underscore keys are separate constants from the labels beside them, so a
        /// label can be reworded without changing a key. EMPTY_GROUP_GROUPING_KEY sits next to
        /// EMPTY_GROUP_LABEL, and SECTION_KEY_NONE sits next to EMPTY_SECTION_LABEL.
        /// </summary>
        public const string EMPTY_GROUP_GROUPING_KEY = "__empty__";
        public const string EMPTY_FILTER_PARTITION_GROUPING_KEY = "__filter_empty__";
        public const string UNKNOWN_LEVEL_LABEL = "Без уровня";
        public const string SECTION_KEY_NONE = "__none__";
        public const string EMPTY_SECTION_LABEL = "Без секции";
        /// <summary>
        /// Default IDs are kept as strings rather than System.Guid values. The group path ID comes
        /// with its display name in DEFAULT_GROUP_PATH_PROPERTY_NAME.
        /// </summary>
        public const string DEFAULT_FILTER_PROPERTY_ID = "905d0a4f-1e57-4c8f-a276-4b1bf18e6388";
        public const string DEFAULT_GROUP_PROPERTY_ID = "a0971aee-1482-4858-a81b-21d6dc7a5bd2";
        public const string DEFAULT_GROUP_PATH_PROPERTY_ID = "7d2a1c8e-4b59-4f6e-a3c1-9e8b7d5f2a14";
        public const string DEFAULT_GROUP_PATH_PROPERTY_NAME = "Путь групп помещений";

        /// <summary>
        /// Living, full, total and summer areas each have separate read and write ID constants, so
        /// the property read and the property written are set independently.
        /// </summary>
        public const string DEFAULT_READ_LIVING_AREA_PROPERTY_ID = "160273c6-f46a-4a33-bb4b-f41f00303c87";
        public const string DEFAULT_READ_FULL_AREA_PROPERTY_ID = "a76e03cc-8a35-4fc4-a0c9-89dede878355";
        public const string DEFAULT_READ_TOTAL_AREA_PROPERTY_ID = "75f34760-e21f-4394-804f-50d72c026cff";
        public const string DEFAULT_WRITE_LIVING_AREA_PROPERTY_ID = "c3714967-89b3-4623-a0c3-347e610148be";
        public const string DEFAULT_WRITE_FULL_AREA_PROPERTY_ID = "99f6e6f4-caee-4f4f-84cc-a9f85a441999";
        public const string DEFAULT_WRITE_TOTAL_AREA_PROPERTY_ID = "d4327e0c-d3c2-4df5-8a31-8153f2cbb269";
        public const string DEFAULT_SECTION_PROPERTY_ID = "cde06f0e-b983-4037-a816-06e471d6c5b0";
        public const string DEFAULT_READ_SUMMER_AREA_PROPERTY_ID = "b8b33f17-fcda-48d6-b400-4955c611e1b4";
        public const string DEFAULT_READ_SUMMER_AREA_WITH_COEFF_PROPERTY_ID = "75f34760-e21f-4394-804f-50d72c026cff";
        public const string DEFAULT_WRITE_SUMMER_AREA_PROPERTY_ID = "79f402b5-c6f7-4bc9-8e08-f944505ce2c8";
        public const string DEFAULT_WRITE_SUMMER_AREA_WITH_COEFF_PROPERTY_ID = "cc7e1cdd-ba63-4341-a8b7-29cc6ba3b9fc";
        /// <summary>
        /// The corpus and level export IDs each have a matching default name constant next to them.
        /// </summary>
        public const string DEFAULT_EXPORT_PROPERTY_CORPUS_ID = "2a5c1ffd-fa4f-4ef9-b05b-b53b746fa188";
        public const string DEFAULT_EXPORT_PROPERTY_LEVEL_ID = "45d7b7e4-2f78-4201-ac61-e9c8dda64fce";
        public const string DEFAULT_EXPORT_PROPERTY_CORPUS_NAME = "№ Корпуса";
        public const string DEFAULT_EXPORT_PROPERTY_LEVEL_NAME = "Этаж";
        public const string DEFAULT_WRITE_LEVEL_LIVING_AREA_PROPERTY_ID = "92e93e9b-7d95-4237-8025-82b85bde5be9";
        public const string DEFAULT_WRITE_LEVEL_TOTAL_AREA_PROPERTY_ID = "b7226403-bec8-4c9e-ae9b-0e6afcf38977";
        public const string DEFAULT_WRITE_LEVEL_FULL_AREA_PROPERTY_ID = "a61b8533-5315-420b-bc42-ccbe035cb7ff";
        /// <summary>
        /// These two parameter GUIDs are used raw here. The level one is also used in the prefixed
        /// DEFAULT_EXPORT_LEVEL_PARAMETER_ID just below.
        /// </summary>
        public const string RENGA_LEVEL_ID_PARAMETER_GUID = "8cdf2e5b-03f7-4101-9b43-93b9da18f411";
        public const string RENGA_ROOM_NUMBER_PARAMETER_GUID = "b44d9acd-bd51-4ca4-96a8-2a3f92a685b5";
        /// <summary>
        /// Built by a const expression as "param:" followed by RENGA_LEVEL_ID_PARAMETER_GUID, so
        /// changing that GUID changes this ID as well.
        /// </summary>
        public const string DEFAULT_EXPORT_LEVEL_PARAMETER_ID = "param:" + RENGA_LEVEL_ID_PARAMETER_GUID;
        public const string ELEMENT_STYLE_ID_PARAMETER_GUID = "3b962fce-2ad8-4c53-a077-c84439463ffd";
        public const string DEFAULT_CUBE_OBJECT_TYPE = "element";
        public const string DEFAULT_CUBE_STYLE_NAME = "Этаж квартиры";
        /// <summary>
        /// Holds the same text as TOOL_ID, but it is its own literal, so editing one leaves the
        /// other unchanged.
        /// </summary>
        public const string MODULE_USER_SETTINGS_KEY = "TepManager";

        public const string DEFAULT_WRITE_ROOM_USAGE_PROPERTY_ID = "36b7de87-3136-4de2-91c3-831de3c9c270";
        public const string DEFAULT_WRITE_APARTMENT_TYPE_PROPERTY_ID = "3d0e310b-a683-4add-8570-13472a4beb88";
        /// <summary>
        /// Aliased to DEFAULT_WRITE_APARTMENT_TYPE_PROPERTY_ID, so the default export and write IDs
        /// stay equal unless the alias is replaced.
        /// </summary>
        public const string DEFAULT_EXPORT_APARTMENT_TYPE_PROPERTY_ID = DEFAULT_WRITE_APARTMENT_TYPE_PROPERTY_ID;
        public const string DEFAULT_EXPORT_APARTMENT_TYPE_COLUMN_NAME = "Количество жилых помещений";
        public const string DEFAULT_RESIDENTIAL_USAGE_LABEL = "Жилое";
        public const string DEFAULT_NON_RESIDENTIAL_USAGE_LABEL = "Нежилое";
        public const string DEFAULT_APARTMENT_TYPE_OVERFLOW_FALLBACK = "-";
        public const int DEFAULT_CONFIG_REVISION = 14;
        public const string DEFAULT_SHIPPED_PRESET_ID = "696f4b2b-23c4-4b70-a189-5297bcf3b4d4";
        /// <summary>
        /// Export formatting defaults are a comma separator and two decimal places. Under both
        /// settings, 12.5 would read "12,50".
        /// </summary>
        public const string DEFAULT_EXPORT_DECIMAL_SEPARATOR = ",";
        public const int DEFAULT_EXPORT_DECIMAL_PLACES = 2;
    }

    /// <summary>
    /// Preset source tokens, export format markers and the location of the presets file.
    /// </summary>
    internal static class SimpleFlatographyPresetConstants
    {
        public const string SOURCE_LOCAL = "local";
        public const string SOURCE_PERSONAL = "personal";
        public const string SOURCE_ORG = "org";
        public const string SOURCE_COMMUNITY = "community";

        /// <summary>
        /// Both version strings, 1.0 and 1.1, are kept as separate constants next to the format
        /// name.
        /// </summary>
        public const string EXPORT_FORMAT = "SimpleFlatographyPreset";
        public const string EXPORT_FORMAT_VERSION_1_0 = "1.0";
        public const string EXPORT_FORMAT_VERSION_1_1 = "1.1";
        public const string PRESETS_FILENAME = "simple-flatography-presets.json";
        /// <summary>
        /// Composed at compile time to "tools/TepManager/simple-flatography-presets.json" with
        /// forward slashes, so renaming PRESETS_FILENAME changes this path too.
        /// </summary>
        public const string PRESETS_RELATIVE_PATH = "tools/TepManager/" + PRESETS_FILENAME;
    }

    /// <summary>
    /// The explicit values 0 and 1 keep each member's integer fixed, so reordering the members or
    /// adding new ones does not change the numbers of Property and Parameter.
    /// </summary>
    internal enum SimpleFlatographyFieldKind
    {
        Property = 0,
        Parameter = 1
    }

    /// <summary>
    /// Lowercase target names. Element uses the same text "element" as DEFAULT_CUBE_OBJECT_TYPE,
    /// but the two are separate literals, so editing one leaves the other.
    /// </summary>
    internal static class SimpleFlatographyPropertyAssignTargets
    {
        public const string Room = "room";
        public const string Element = "element";
        public const string Level = "level";
    }

    /// <summary>
    /// Six camelCase status tokens: Ok plus five names for distinct problem states.
    /// </summary>
    internal static class SimpleFlatographyPropertyHealthStatuses
    {
        public const string Ok = "ok";
        public const string MissingRegistration = "missingRegistration";
        public const string MissingAssignment = "missingAssignment";
        public const string UnsupportedParameter = "unsupportedParameter";
        public const string NoMetadata = "noMetadata";
        public const string NameMismatch = "nameMismatch";
    }
}
