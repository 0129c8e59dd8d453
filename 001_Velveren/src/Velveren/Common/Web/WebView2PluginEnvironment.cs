using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NLog;

namespace Velveren.Common
{
    /// <summary>
    /// Окружения WebView2 плагинов: одно на папку данных пользователя (webview/&lt;подпапка&gt;),
    /// создается один раз и переиспользуется окнами
    /// </summary>
    public static class WebView2PluginEnvironment
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string DefaultSubfolder = "default";
        private static readonly ConcurrentDictionary<string, Task<CoreWebView2Environment>> cache =
            new ConcurrentDictionary<string, Task<CoreWebView2Environment>>(StringComparer.OrdinalIgnoreCase);

        public static string GetUserDataFolder(string subfolder) =>
            PluginPaths.GetUserDataPath(Path.Combine("webview", string.IsNullOrWhiteSpace(subfolder) ? DefaultSubfolder : subfolder));

        /// <summary>
        /// Окружение для подпапки (null — общее); неудачное создание не кэшируется
        /// </summary>
        public static Task<CoreWebView2Environment> GetOrCreateAsync(string subfolder = null)
        {
            var key = string.IsNullOrWhiteSpace(subfolder) ? DefaultSubfolder : subfolder;
            var task = cache.GetOrAdd(key, k => CoreWebView2Environment.CreateAsync(null, GetUserDataFolder(k), null));
            if (task.IsFaulted || task.IsCanceled) cache.TryRemove(key, out _);
            return task;
        }

        /// <summary>
        /// Создает общее окружение заранее, пока хост простаивает
        /// </summary>
        public static void PrewarmDefault()
        {
            GetOrCreateAsync().ContinueWith(t => logger.Warn(t.Exception, "WebView2 prewarm failed"), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Забывает окружение подпапки (перед удалением ее профиля)
        /// </summary>
        public static void InvalidateCache(string subfolder)
        {
            cache.TryRemove(string.IsNullOrWhiteSpace(subfolder) ? DefaultSubfolder : subfolder, out _);
        }

        /// <summary>
        /// Настройки браузера, общие для окон хоста. Браузер-заместитель не имеет тех, что хост
        /// выключает (инструменты разработчика, контекстное меню, строка состояния), так что
        /// менять нечего; масштаб окна задают сами.
        /// </summary>
        public static void ApplyHostSettings(CoreWebView2 core)
        {
        }

        /// <summary>
        /// Подписывает обработчик на AcceleratorKeyPressed, если браузер дает это событие
        /// </summary>
        public static bool TryHookAcceleratorKeyPressed(WebView2 webView, EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> handler)
        {
            var ev = webView?.GetType().GetEvent("AcceleratorKeyPressed");
            if (ev == null || handler == null) return false;
            ev.AddEventHandler(webView, handler);
            return true;
        }

        /// <summary>
        /// Гасит клавиши инструментов разработчика (F12, Ctrl+Shift+I/J/C); аргументы без кода
        /// клавиши не гасятся
        /// </summary>
        public static bool TrySuppressReleaseDevToolsAccelerator(CoreWebView2AcceleratorKeyPressedEventArgs e)
        {
            var type = e?.GetType();
            var keyProp = type?.GetProperty("VirtualKey");
            var handledProp = type?.GetProperty("Handled");
            if (keyProp == null || handledProp == null) return false;
            var key = (Keys)Convert.ToInt32(keyProp.GetValue(e));
            var ctrlShift = (Control.ModifierKeys & (Keys.Control | Keys.Shift)) == (Keys.Control | Keys.Shift);
            if (key != Keys.F12 && !(ctrlShift && (key == Keys.I || key == Keys.J || key == Keys.C))) return false;
            handledProp.SetValue(e, true);
            return true;
        }
    }
}
