/*
 * Holds the host's shared settings as a tree of plain objects whose initializers supply the
 * defaults used when a value is absent. PropertyStampSettingsHelper turns the stamp slot list into
 * a clean form: trimmed, de-duplicated and capped at two slots, falling back to the single legacy
 * property fields when no slot is usable. BuildLegacySyncValues writes the slots back together
 * with a copy of the first slot in those legacy fields, so both forms stay in step. The Normalize
 * helpers map free text to the known renderer and placement constants.
 */
namespace Velveren.Common
{
    /// <summary>
    /// Общие настройки хоста (файл ToolPackageConventions.GetHostSharedSettingsRelativePath()):
    /// экспериментальные функции, тема интерфейса и отключенные плагины
    /// </summary>
    public class HostSharedSettings
    {
        /// <summary>
        /// Each nested object and list starts non-null, so readers can dereference Experimental,
        /// UiTheme and DisabledPlugins without null checks unless a caller assigns null.
        /// </summary>
        public ExperimentalSettings Experimental { get; set; } = new ExperimentalSettings();
        public UiThemeSettings UiTheme { get; set; } = new UiThemeSettings();
        public List<string> DisabledPlugins { get; set; } = new List<string>();
    }

    public class ExperimentalSettings
    {
        public bool DebugLogging { get; set; }
        public bool ViewCubeEnabled { get; set; }
        public bool UseFakeViewCubeBackground { get; set; }
        /// <summary>
        /// Defaults come from the constants below; stored text is not checked here, and the
        /// Normalize helpers are what map it to a known value.
        /// </summary>
        public string ViewCubeRenderer { get; set; } = ViewCubeRenderers.WebView2;
        public bool VisualStyleBarEnabled { get; set; }
        public string VisualStyleBarPlacement { get; set; } = VisualStyleBarPlacements.Bottom;
        public int VisualStyleBarEdgeGapPx { get; set; } = 45;
        public bool ViewportToolbarEnabled { get; set; }
        /// <summary>
        /// The slot list can hold blanks, duplicates or more than MaxSlots entries;
        /// GetNormalizedSlots filters it on read.
        /// </summary>
        public List<PropertyStampSlotSettings> PropertyStampSlots { get; set; } = new List<PropertyStampSlotSettings>();
        /// <summary>
        /// Legacy single-slot fields, read only when no slot in PropertyStampSlots is usable and
        /// rewritten from the first slot by BuildLegacySyncValues.
        /// </summary>
        public string PropertyStampPropertyId { get; set; } = "";
        public string PropertyStampSelectedValue { get; set; } = "";
        public bool PropertyStampShowPropertyNames { get; set; }
        public bool HoverTooltipEnabled { get; set; }
        public List<string> HoverTooltipPropertyIds { get; set; } = new List<string>();
        public int HoverDwellMs { get; set; } = 2000;
        public bool HoverShowPropertyNames { get; set; } = true;
        public int HoverOpacityPercent { get; set; } = 95;
        public int HoverEdgeGapPx { get; set; } = 16;
        public int HoverInnerPaddingPx { get; set; } = 12;
    }

    /// <summary>
    /// Тема: выбранная заготовка (или облачная тема) и ее цвета для светлого и темного режимов
    /// </summary>
    public class UiThemeSettings
    {
        public string SelectedId { get; set; } = UiThemePresets.DefaultId;
        /// <summary>
        /// Unlike SelectedId, the cloud id and the four colour fields have no default and stay null
        /// until set.
        /// </summary>
        public string SelectedCloudId { get; set; }
        public string AccentLight { get; set; }
        public string AccentDark { get; set; }
        public string BgLight { get; set; }
        public string BgDark { get; set; }
        public List<UiThemeSavedTheme> Saved { get; set; } = new List<UiThemeSavedTheme>();
    }

    public class UiThemeSavedTheme
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AccentLight { get; set; }
        public string AccentDark { get; set; }
        public string BgLight { get; set; }
        public string BgDark { get; set; }
    }

    /// <summary>
    /// Слот штампа свойства: свойство и выбранное значение
    /// </summary>
    public class PropertyStampSlotSettings
    {
        public string PropertyId { get; set; } = "";
        public string SelectedValue { get; set; } = "";
    }

    /// <summary>
    /// Слоты штампа (не больше двух) и их копия в прежних одиночных полях
    /// </summary>
    public static class PropertyStampSettingsHelper
    {
        /// <summary>
        /// Cap on slots returned by GetNormalizedSlots; further valid slots in the stored list are
        /// dropped.
        /// </summary>
        public const int MaxSlots = 2;

        /// <summary>
        /// Слоты с непустым свойством без повторов; без слотов - прежнее одиночное поле
        /// </summary>
        public static List<PropertyStampSlotSettings> GetNormalizedSlots(ExperimentalSettings experimental)
        {
            var result = new List<PropertyStampSlotSettings>();
            // A null settings object or a null slot list gives an empty loop, so only the legacy
            // fallback can add a slot.
            foreach (var s in experimental?.PropertyStampSlots ?? new List<PropertyStampSlotSettings>())
            {
                var pid = s?.PropertyId?.Trim();
                // Null slots and blank ids are skipped, and an id already taken (ignoring case)
                // keeps its first slot. Example: " A ", "a", "", "B", "C" yield A and B.
                if (string.IsNullOrEmpty(pid) || result.Any(r => string.Equals(r.PropertyId, pid, StringComparison.OrdinalIgnoreCase))) continue;
                // New slot objects are built, so changing the result leaves the stored settings
                // untouched; a null SelectedValue becomes empty.
                result.Add(new PropertyStampSlotSettings { PropertyId = pid, SelectedValue = s.SelectedValue ?? "" });
                if (result.Count == MaxSlots) break;
            }
            var legacy = experimental?.PropertyStampPropertyId?.Trim();
            // Fallback only when no slot survived; the legacy id is trimmed and its value kept as
            // stored, with null turned into empty.
            if (result.Count == 0 && !string.IsNullOrEmpty(legacy))
                result.Add(new PropertyStampSlotSettings { PropertyId = legacy, SelectedValue = experimental.PropertyStampSelectedValue ?? "" });
            return result;
        }

        /// <summary>
        /// Значения для Configuration.SetValues: слоты и первый слот в одиночных полях
        /// </summary>
        public static Dictionary<string, object> BuildLegacySyncValues(List<PropertyStampSlotSettings> slots)
        {
            // The first slot is mirrored into the legacy keys; null or empty slots write an empty
            // list and empty strings.
            var first = slots?.FirstOrDefault();
            return new Dictionary<string, object>
            {
                ["Experimental.PropertyStampSlots"] = slots ?? new List<PropertyStampSlotSettings>(),
                ["Experimental.PropertyStampPropertyId"] = first?.PropertyId ?? string.Empty,
                ["Experimental.PropertyStampSelectedValue"] = first?.SelectedValue ?? string.Empty,
            };
        }

        /// <summary>
        /// Меняет значение слота slotIndex, если в нем свойство propertyId
        /// </summary>
        public static bool TryUpdateSlotSelectedValue(ExperimentalSettings experimental, int slotIndex, string propertyId, string value,
            out List<PropertyStampSlotSettings> updatedSlots)
        {
            // slotIndex refers to the normalized list, not the raw stored one, and updatedSlots is
            // set to it even when false is returned.
            updatedSlots = GetNormalizedSlots(experimental);
            // An index out of range, or a slot whose property differs from propertyId (ignoring
            // case and its surrounding spaces), returns false, so a value is never written into a
            // slot now holding another property.
            if (slotIndex < 0 || slotIndex >= updatedSlots.Count
                || !string.Equals(updatedSlots[slotIndex].PropertyId, propertyId?.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            // Only the returned copy changes; the stored settings stay as they were until the
            // caller writes updatedSlots back.
            updatedSlots[slotIndex].SelectedValue = value ?? string.Empty;
            return true;
        }
    }

    /// <summary>
    /// Способ отрисовки куба вида; известен один - WebView2
    /// </summary>
    public static class ViewCubeRenderers
    {
        public const string WebView2 = "WebView2";

        /// <summary>
        /// Any input, null included, yields WebView2.
        /// </summary>
        public static string Normalize(string value) => WebView2;
    }

    public static class VisualStyleBarPlacements
    {
        public const string Bottom = "Bottom";
        public const string Left = "Left";

        /// <summary>
        /// Only "Left" after trimming, in any letter case, gives Left; null, empty and every other
        /// text give Bottom.
        /// </summary>
        public static string Normalize(string value) =>
            string.Equals(value?.Trim(), Left, StringComparison.OrdinalIgnoreCase) ? Left : Bottom;
    }
}
