// Stand-in for the WebView2 browser control (runs here without Edge): the WinForms control. In the
// page's place it shows the page address, a log of what the host sends to the page (messages,
// scripts, navigations) and an input line: text typed there and sent with Enter reaches the host
// exactly as the page's postMessage would (WebMessageReceived).
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _address = new() { Dock = DockStyle.Top, ReadOnly = true };
        private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        private readonly TextBox _input = new() { Dock = DockStyle.Bottom };
        // Actions posted before the window exists; they run once it is created.
        private readonly List<Action> _waiting = new();
        private Task _initialization;
        private Uri _source;
        private const int LogLineMax = 600;

        public WebView2()
        {
            // The filling control is added first, so it is docked last, between the other two.
            Controls.Add(_log);
            Controls.Add(_address);
            Controls.Add(_input);
            _input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                var text = _input.Text;
                _input.Clear();
                SendFromPage(text);
            };
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>Setting it before initialization starts initialization and navigates when it completes.</summary>
        public Uri Source
        {
            get => CoreWebView2 != null ? new Uri(CoreWebView2.Source) : _source;
            set
            {
                _source = value;
                if (CoreWebView2 != null) CoreWebView2.Navigate(value.AbsoluteUri);
                else _ = EnsureCoreWebView2Async();
            }
        }

        /// <summary>Completes on the UI thread once the window exists; the environment only matters to a real browser.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (_initialization != null) return _initialization;
            var done = new TaskCompletionSource<object>();
            _initialization = done.Task;
            Post(() =>
            {
                var core = new CoreWebView2(Post, Log);
                core.NavigationStarting += (_, _) => _address.Text = core.Source;
                core.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, e);
                CoreWebView2 = core;
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
                if (_source != null) core.Navigate(_source.AbsoluteUri);
                done.SetResult(null);
            });
            return _initialization;
        }

        public void Reload() => CoreWebView2?.Reload();

        /// <summary>Sends text to the host as the page would: the input line's Enter calls this.</summary>
        public void SendFromPage(string text)
        {
            Log("page: " + text);
            CoreWebView2?.ReceiveFromPage(text);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            lock (_waiting)
            {
                foreach (var action in _waiting) BeginInvoke(action);
                _waiting.Clear();
            }
        }

        /// <summary>Runs the action later on the control's UI thread.</summary>
        private void Post(Action action)
        {
            lock (_waiting)
            {
                if (!IsHandleCreated)
                {
                    _waiting.Add(action);
                    return;
                }
            }
            BeginInvoke(action);
        }

        private void Log(string line)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Log(line)));
                return;
            }
            // A text box measures a long line very slowly (a picture as a data URI takes minutes),
            // so the log shows the start and the end of a long line and its length.
            if (line.Length > LogLineMax) line = line.Substring(0, LogLineMax / 2) + "…" + line.Substring(line.Length - LogLineMax / 2) + $" ({line.Length} chars)";
            _log.AppendText(line + Environment.NewLine);
        }
    }
}
