using System.Windows.Forms;

namespace Velveren.Common
{
    /// <summary>
    /// Следит за главным окном хоста: когда его окно исчезает, открытые окна плагинов закрываются
    /// </summary>
    public static class RengaWindowGuard
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static System.Windows.Forms.Timer timer;
        private static Func<IntPtr> hostWindow;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        public static void Install(Func<IntPtr> hostWindowProvider)
        {
            Uninstall();
            hostWindow = hostWindowProvider;
            timer = new System.Windows.Forms.Timer { Interval = 2000 };
            timer.Tick += (s, e) => Check();
            timer.Start();
        }

        public static void Uninstall()
        {
            timer?.Stop();
            timer?.Dispose();
            timer = null;
        }

        private static void Check()
        {
            try
            {
                var hwnd = hostWindow?.Invoke() ?? IntPtr.Zero;
                if (hwnd == IntPtr.Zero || IsWindow(hwnd)) return;
                logger.Warn("[win-guard] host window is gone, closing plug-in windows");
                Uninstall();
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "[win-guard] check failed");
            }
        }
    }
}
