using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenteVo.HoverInspector
{
    /// <summary>
    /// Опрос курсора и кнопок мыши (каждые 50 мс): MovedAway - курсор ушел от точки Arm дальше
    /// порога, ButtonDown - нажата кнопка мыши; время последнего нажатия правой кнопки
    /// </summary>
    internal sealed class CursorMoveWatcher : IDisposable
    {
        private const int PollMs = 50;
        private const int MoveAwayPx = 24;
        /// <summary>
        /// Win32 virtual-key codes for the left, right and middle mouse buttons.
        /// </summary>
        private static readonly int[] Buttons = { 0x01, 0x02, 0x04 };

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        private readonly object _sync = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly bool[] _down = new bool[Buttons.Length];
        private System.Threading.Timer _timer;
        private Point? _anchor;
        private long _lastRightDownMs = -1;

        public event EventHandler MovedAway;
        public event EventHandler ButtonDown;

        public CursorMoveWatcher()
        {
            // Poll runs on thread-pool threads, so both events are raised off the UI thread.
            _timer = new System.Threading.Timer(_ => Poll(), null, PollMs, PollMs);
        }

        /// <summary>
        /// Сколько мс прошло с последнего нажатия правой кнопки (int.MaxValue - не нажималась)
        /// </summary>
        public int MsSinceLastRightDown
        {
            get
            {
                var last = Interlocked.Read(ref _lastRightDownMs);
                // -1 means never pressed. The elapsed time is capped so the cast to int cannot
                // overflow.
                return last < 0 ? int.MaxValue : (int)Math.Min(int.MaxValue, _clock.ElapsedMilliseconds - last);
            }
        }

        /// <summary>
        /// Falls back to Cursor.Position when GetCursorPos fails.
        /// </summary>
        public static Point GetCursor() => GetCursorPos(out var p) ? new Point(p.X, p.Y) : Cursor.Position;

        public void Arm(Point anchor)
        {
            lock (_sync) _anchor = anchor;
        }

        public void Disarm()
        {
            lock (_sync) _anchor = null;
        }

        private void Poll()
        {
            var pressed = false;
            for (var i = 0; i < Buttons.Length; i++)
            {
                // The high bit is set while the button is down right now.
                var down = (GetAsyncKeyState(Buttons[i]) & 0x8000) != 0;
                // Only an up-to-down change counts, so a held button fires once.
                if (down && !_down[i])
                {
                    pressed = true;
                    if (Buttons[i] == 0x02) Interlocked.Exchange(ref _lastRightDownMs, _clock.ElapsedMilliseconds);
                }
                _down[i] = down;
            }
            if (pressed) ButtonDown?.Invoke(this, EventArgs.Empty);

            Point? anchor;
            lock (_sync) anchor = _anchor;
            if (anchor == null) return;
            var p = GetCursor();
            var dx = p.X - anchor.Value.X;
            var dy = p.Y - anchor.Value.Y;
            // Squared distances are compared, and moves up to 24 px inclusive are ignored. With dx
            // 20 and dy 15, 625 > 576, so the cursor has moved away.
            if (dx * dx + dy * dy <= MoveAwayPx * MoveAwayPx) return;
            // The watcher disarms before raising the event, so MovedAway fires once per Arm.
            Disarm();
            MovedAway?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            Stop();
            MovedAway = null;
            ButtonDown = null;
        }
    }
}
