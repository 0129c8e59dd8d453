// Polyfills for APIs of newer .NET that the start uses and .NET Framework lacks (the Polyfill
// package does not supply them): Timer.DisposeAsync and the WinForms TaskDialog.
namespace RenteVo.Renga
{
    /// <summary>
    /// Lets await using work on a Timer: it disposes synchronously and returns an already completed
    /// ValueTask.
    /// </summary>
    internal static class ThreadingTimerPolyfill
    {
        extension(System.Threading.Timer timer)
        {
            public ValueTask DisposeAsync()
            {
                timer.Dispose();
                return default;
            }
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>
    /// CenterOwner maps to FormStartPosition.CenterParent in ShowDialog; CenterScreen maps
    /// directly.
    /// </summary>
    internal enum TaskDialogStartupLocation
    {
        CenterOwner,
        CenterScreen
    }

    internal sealed class TaskDialogIcon
    {
        public static TaskDialogIcon Information { get; } = new TaskDialogIcon(System.Drawing.SystemIcons.Information);

        internal TaskDialogIcon(System.Drawing.Icon icon) => Icon = icon;

        internal System.Drawing.Icon Icon { get; }
    }

    internal sealed class TaskDialogButton
    {
        /// <summary>
        /// Each read creates a new button. A caller should therefore compare the returned button
        /// with the instance it added to Buttons, not with another read of OK.
        /// </summary>
        public static TaskDialogButton OK => new TaskDialogButton("OK", true, true);

        /// <summary>
        /// With allowCloseDialog false, a click records the button as the result but leaves the
        /// window open.
        /// </summary>
        public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
        {
            Text = text;
            Enabled = enabled;
            AllowCloseDialog = allowCloseDialog;
        }

        public string Text { get; }
        public bool Enabled { get; }
        public bool AllowCloseDialog { get; }
    }

    internal sealed class TaskDialogPage
    {
        public string Caption { get; set; }
        public string Text { get; set; }
        public TaskDialogIcon Icon { get; set; }
        public bool AllowCancel { get; set; }
        public TaskDialogButton DefaultButton { get; set; }
        /// <summary>
        /// Buttons are shown left to right in list order.
        /// </summary>
        public List<TaskDialogButton> Buttons { get; } = new List<TaskDialogButton>();
    }

    /// <summary>
    /// Окно с текстом и кнопками страницы; возвращает нажатую кнопку (закрытие окна - кнопку Cancel)
    /// </summary>
    internal static class TaskDialog
    {
        public static TaskDialogButton ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
        {
            // The result starts as this Cancel button, which is not in page.Buttons. Closing the
            // window without a click returns it, and callers can recognise it by reference.
            var cancel = new TaskDialogButton("Cancel");
            TaskDialogButton result = cancel;
            using var form = new Form
            {
                Text = page.Caption,
                StartPosition = startupLocation == TaskDialogStartupLocation.CenterOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = page.AllowCancel,
            };
            if (page.Icon != null) form.Icon = page.Icon.Icon;
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
            panel.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new System.Drawing.Size(480, 0) });
            var buttons = new FlowLayoutPanel { AutoSize = true };
            foreach (var b in page.Buttons)
            {
                var button = new Button { Text = b.Text, Enabled = b.Enabled, AutoSize = true };
                button.Click += (s, e) =>
                {
                    result = b;
                    // The result is set before the close check, so a non-closing button still
                    // becomes the result if the window is closed later.
                    if (b.AllowCloseDialog) form.Close();
                };
                buttons.Controls.Add(button);
                // Pressing Enter clicks the default button.
                if (b == page.DefaultButton) form.AcceptButton = button;
            }
            panel.Controls.Add(buttons);
            form.Controls.Add(panel);
            form.ShowDialog();
            return result;
        }
    }
}
