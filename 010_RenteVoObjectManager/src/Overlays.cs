/*
 * Small WinForms helpers for the object manager, plus two text-parsing helpers. ShowProgress shows
 * a blocking "in progress" window while an action runs on the caller's thread. A single topmost
 * numerator window reads the current selection from Handling and shows cabinet, line and device
 * values, which it matches through synonym lists. EnsureFromConfig creates or hides that window,
 * PushFromHandling and SyncWithActiveView refresh it, and DisposeInstance frees it. A message
 * filter, installed once by NumeratorHotkeys.Ensure, turns configured key presses into numerator
 * actions for the ObjectManagerWeb form. The rest turns Cyrillic headers into field names and
 * reads journal delta JSON into id lists.
 */
using System.Windows.Forms;
using Velveren.Common;
using Velveren.Geometry;

namespace RenteVo.ObjectManager
{
    /// <summary>
    /// Окно «Выполняется…» поверх окна хоста на время долгого действия; действие выполняется в
    /// потоке вызова, ошибка пишется в журнал
    /// </summary>
    public static class FormProgressOverlay
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The window is modeless and is shown before the action runs. Any exception from the
        /// action is logged and swallowed, so the caller cannot tell whether it failed. The window
        /// is closed in finally and disposed by using.
        /// </summary>
        public static void ShowProgress(Action action, IntPtr owner)
        {
            using var form = new Form
            {
                Text = "Менеджер объектов", FormBorderStyle = FormBorderStyle.FixedToolWindow, TopMost = true,
                StartPosition = FormStartPosition.CenterScreen, Size = new System.Drawing.Size(260, 80), ShowInTaskbar = false
            };
            form.Controls.Add(new Label { Text = "Выполняется…", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
            form.Show();
            // The action runs on this thread and holds it, so no paint messages are pumped until
            // it returns; Refresh paints the label once beforehand.
            form.Refresh();
            try { action(); }
            catch (Exception ex) { logger.Error(ex, "Ошибка действия менеджера объектов"); }
            finally { form.Close(); }
        }
    }

    /// <summary>
    /// Нумератор: небольшое окно поверх всех, показывает шкаф/линию/устройство выделенных объектов.
    /// Виден, когда в настройках numeratorOverlayEnabled
    /// </summary>
    public class FormNumeratorOverlay : Form
    {
        /// <summary>
        /// The one shared window. It can point to a form that is already disposed, so readers go
        /// through GetInstanceIfExists rather than using it directly.
        /// </summary>
        private static FormNumeratorOverlay _instance;
        private readonly Label _label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

        private FormNumeratorOverlay()
        {
            Text = "Нумератор";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            var cfg = Configuration<Config>.Instance.ConfigObject;
            // Restores the saved position, falling back to (40, 40) when the config object or a
            // coordinate is null.
            Location = new System.Drawing.Point(cfg?.numeratorOverlayX ?? 40, cfg?.numeratorOverlayY ?? 40);
            Size = new System.Drawing.Size(280, 90);
            Controls.Add(_label);
        }

        /// <summary>
        /// Returns null both before the first creation and after the form is disposed, for example
        /// when the user closes it.
        /// </summary>
        public static FormNumeratorOverlay GetInstanceIfExists() => _instance is { IsDisposed: false } ? _instance : null;

        /// <summary>Окну нужны меши выделения: оно открыто и видно</summary>
        public static bool NeedsSelectionMeshes => GetInstanceIfExists()?.Visible ?? false;

        /// <summary>Показывает или прячет окно по настройке numeratorOverlayEnabled</summary>
        public static void EnsureFromConfig()
        {
            // A missing config object counts as disabled. When enabled, a live window is reused,
            // so its position and state survive repeated calls.
            if (Configuration<Config>.Instance.ConfigObject?.numeratorOverlayEnabled ?? false)
            {
                _instance = GetInstanceIfExists() ?? new FormNumeratorOverlay();
                if (!_instance.Visible) _instance.Show();
                PushFromHandling();
            }
            else Suspend();
        }

        /// <summary>Переносит в окно нумерацию текущего выделения</summary>
        public static void PushFromHandling()
        {
            var form = GetInstanceIfExists();
            var handling = Handling.GetInstance();
            if (form == null || handling == null) return;
            List<Mesh> meshes;
            // The selected meshes are copied while holding the lock on handling.currentIds. The
            // text is then built from that copy outside the lock.
            lock (handling.currentIds) meshes = handling.selectedMeshes.ToList();
            // Joins the distinct values of every property whose name is in the synonym list for
            // key, across all selected meshes. For example, two meshes with cab 3 and one with cab
            // 5 give "3, 5".
            string Values(string key) => string.Join(", ", meshes
                .SelectMany(m => m.properties ?? new List<Property>())
                .Where(p => handling.sinonims.similary[key].Contains(p.Name) && p.Value != null)
                .Select(p => p.Value.ToString()).Distinct());
            string text = meshes.Count == 0 ? "Нет выделения"
                : $"Объектов: {meshes.Count}\nCAB: {Values("cab")}  LIN: {Values("lin")}  DEV: {Values("dev")}";
            // This may be called from a non-UI thread. BeginInvoke posts the label update to the
            // window's thread and does not wait for it.
            if (form.InvokeRequired) form.BeginInvoke(new Action(() => form._label.Text = text));
            else form._label.Text = text;
        }

        /// <summary>Вид сменился: окно остаётся поверх и обновляется</summary>
        public static void SyncWithActiveView()
        {
            var form = GetInstanceIfExists();
            if (form == null || !form.Visible) return;
            // Always posted, so BringToFront and the refresh run later on the UI thread even when
            // the caller is already on it.
            form.BeginInvoke(new Action(() => { form.BringToFront(); PushFromHandling(); }));
        }

        /// <summary>
        /// Only hides the window; the instance is kept, so EnsureFromConfig can show it again in
        /// the same place.
        /// </summary>
        public static void Suspend() => GetInstanceIfExists()?.Hide();

        public static void DisposeInstance()
        {
            _instance?.Dispose();
            _instance = null;
        }
    }

    /// <summary>
    /// Горячие клавиши нумератора из настроек (Hotkeys: action SetDev/SetMemory, modifier, key):
    /// нажатие в окнах программы уходит окну менеджера как WM_HOTKEY
    /// </summary>
    public static class NumeratorHotkeys
    {
        /// <summary>
        /// Set on the first Ensure and never cleared here, so the filter is added to the message
        /// loop at most once.
        /// </summary>
        private static Filter _filter;

        public static void Ensure(bool activateNumerationOnCommands = false, bool allowAttach = false)
        {
            if (_filter != null) return;
            _filter = new Filter();
            Application.AddMessageFilter(_filter);
        }

        /// <summary>Действие для клавиши с модификаторами; Nothing - не назначено</summary>
        internal static HotKeysActions Match(Keys keyData)
        {
            // Hotkeys are checked in config order. Entries whose key text does not parse as a Keys
            // name are skipped, and a null config means no match.
            foreach (var hk in Configuration<Config>.Instance.ConfigObject?.Hotkeys ?? new Hotkey[0])
            {
                if (!Enum.TryParse(hk.key, true, out Keys key)) continue;
                Keys mods = Keys.None;
                // The modifier text is split on '+', ',' and spaces, with "Ctrl" mapped to
                // Control, and parts that do not parse are ignored. For example, modifier
                // "Ctrl+Shift" with key "D" gives Keys.D | Control | Shift.
                foreach (var m in (hk.modifier ?? "").Split(new[] { '+', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (Enum.TryParse(m == "Ctrl" ? "Control" : m, true, out Keys mk)) mods |= mk;
                // The first entry whose combination matches decides the result. If its action text
                // is neither SetDev nor SetMemory, Nothing is returned without checking later
                // entries.
                if (keyData == (key | mods))
                    return hk.action == "SetDev" ? HotKeysActions.SetDev : hk.action == "SetMemory" ? HotKeysActions.SetMemory : HotKeysActions.Nothing;
            }
            return HotKeysActions.Nothing;
        }

        private sealed class Filter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                const int WM_KEYDOWN = 0x0100;
                if (m.Msg != WM_KEYDOWN) return false;
                // For WM_KEYDOWN, WParam is the virtual key code. Adding the current modifier
                // state gives the same key-plus-modifiers form that Match compares against.
                var action = Match((Keys)(int)m.WParam | Control.ModifierKeys);
                if (action == HotKeysActions.Nothing) return false;
                var form = ObjectManagerWeb.GetInstanceIfExists();
                if (form == null) return false;
                form.DispatchNumeratorHotkey(action);
                // Returning true consumes the key so it does not reach the focused control. Keys
                // with no action, or pressed while there is no manager window, pass through.
                return true;
            }
        }
    }

    internal static class StringTransliteration
    {
        /// <summary>
        /// Indexed by position in the Cyrillic alphabet, with the sixth slot holding ё. Letters
        /// after е therefore sit one slot further than their offset from а.
        /// </summary>
        private static readonly string[] Latin =
        {
            "a","b","v","g","d","e","yo","zh","z","i","y","k","l","m","n","o","p","r","s","t","u","f","kh","ts","ch","sh","shch","","y","","e","yu","ya"
        };

        /// <summary>Имя поля из заголовка: кириллица латиницей, прочее кроме букв и цифр - "_"</summary>
        public static string Transliterate(this string text)
        {
            var sb = new System.Text.StringBuilder();
            // A null text gives an empty result. Digits and ASCII letters are kept, and every
            // other character becomes '_'. For example, "Ток, А" becomes "tok__a".
            foreach (char ch in text ?? "")
            {
                char c = char.ToLowerInvariant(ch);
                // Traced for ж: its offset from а is 6, and because it comes after е one is added,
                // so index 7 gives "zh".
                if (c >= 'а' && c <= 'я') sb.Append(Latin[c == 'ё' ? 6 : c - 'а' + (c > 'е' ? 1 : 0)]);
                else if (c == 'ё') sb.Append("yo");
                else if (char.IsLetterOrDigit(c) && c < 128) sb.Append(c);
                else sb.Append('_');
            }
            return sb.ToString();
        }
    }

    /// <summary>Разбор renga/event/navigator/journalRawDelta: добавленные, удалённые и изменённые объекты</summary>
    internal static class RengaJournalRawDelta
    {
        public static bool TryParse(string payload, out List<string> structAdd, out List<string> structRm, out List<string> edited)
        {
            // The outputs start as empty lists, so they are never null, even when false is
            // returned. A key missing from the JSON leaves its list empty.
            structAdd = new List<string>(); structRm = new List<string>(); edited = new List<string>();
            try
            {
                // A null payload is parsed as empty text. Text that is not valid JSON, or not a
                // JSON object, fails as a JsonException and returns false.
                var o = Newtonsoft.Json.Linq.JObject.Parse(payload ?? "");
                structAdd = o["createdUniqueIds"]?.ToObject<List<string>>() ?? structAdd;
                structRm = o["removedUniqueIds"]?.ToObject<List<string>>() ?? structRm;
                edited = o["editedUniqueIds"]?.ToObject<List<string>>() ?? edited;
                return true;
            }
            catch (Newtonsoft.Json.JsonException) { return false; }
        }
    }
}
