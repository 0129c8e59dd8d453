using System.Windows.Forms;

namespace Velveren.Common
{
    /// <summary>
    /// Отложенный запуск: Arm перезапускает ожидание, действие выполняется один раз через ms после
    /// последнего Arm - в потоке control (если у него есть окно), иначе в потоке таймера
    /// </summary>
    public sealed class RengaSelectionDebounce : IDisposable
    {
        private readonly object _sync = new object();
        private System.Threading.Timer _timer;
        private int _generation;
        private bool _disposed;

        public void Arm(int ms, Action action, Control control)
        {
            lock (_sync)
            {
                if (_disposed) return;
                var generation = ++_generation;
                _timer?.Dispose();
                _timer = new System.Threading.Timer(_ => Fire(generation, action, control), null, Math.Max(0, ms), Timeout.Infinite);
            }
        }

        private void Fire(int generation, Action action, Control control)
        {
            lock (_sync)
            {
                if (_disposed || generation != _generation) return;
            }
            if (control != null && !control.IsDisposed && control.IsHandleCreated)
                control.BeginInvoke(action);
            else
                action();
        }

        public void Cancel()
        {
            lock (_sync)
            {
                _generation++;
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Cancel();
            lock (_sync) _disposed = true;
        }
    }
}
