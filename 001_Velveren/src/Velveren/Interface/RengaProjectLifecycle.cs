/*
 * Connects a listener to the project opened, before-close and closed broker topics, and runs work
 * on a form's thread. Subscribe registers one handler per topic. Each handler wraps its listener
 * call in Run, so an exception is logged and not passed back to the broker. Subscribe returns a
 * handle whose Dispose removes exactly those handlers. RunOnForm helps listeners that must touch
 * WinForms controls from whatever thread delivers the message.
 */
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace Velveren.Interface
{
    /// <summary>
    /// Слушатель открытия и закрытия проекта (топики renga/event/project/*, их публикует InitApp)
    /// </summary>
    public interface IRengaProjectLifecycleListener
    {
        void OnProjectOpened(string filePath);
        void OnProjectBeforeClose();
        void OnProjectClosed();
    }

    public static class RengaProjectLifecycle
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Подписывает слушателя на события проекта; Dispose отписывает
        /// </summary>
        public static IDisposable Subscribe(IMessageBroker broker, IRengaProjectLifecycleListener listener, string name)
        {
            // The delegates are kept in this list so that Unsubscribe later receives the very
            // instances that were passed to Subscribe.
            var handlers = new List<(string Topic, Action<Message> Handler)>
            {
                ("renga/event/project/opened", m => Run(name, () => listener.OnProjectOpened(ReadFilePath(m.Payload)))),
                ("renga/event/project/before_close", m => Run(name, listener.OnProjectBeforeClose)),
                ("renga/event/project/closed", m => Run(name, listener.OnProjectClosed)),
            };
            foreach (var (topic, handler) in handlers) broker.Subscribe(topic, handler);
            return new Subscription(() =>
            {
                foreach (var (topic, handler) in handlers) broker.Unsubscribe(topic, handler);
            });
        }

        /// <summary>
        /// Выполняет действие над открытой формой в ее потоке; ошибка пишется в лог с errorMessage
        /// </summary>
        public static void RunOnForm<T>(T form, Action<T> action, string errorMessage) where T : Form
        {
            if (form == null || form.IsDisposed) return;
            void Invoke()
            {
                try { action(form); }
                catch (Exception ex) { logger.Error(ex, errorMessage); }
            }
            // BeginInvoke is used only when the handle exists and another thread is calling; the
            // action then runs later and this method returns at once. Otherwise the action runs
            // synchronously here, on the caller's thread.
            if (form.IsHandleCreated && form.InvokeRequired) form.BeginInvoke((Action)Invoke);
            else Invoke();
        }

        private static string ReadFilePath(string payload)
        {
            // A null payload is parsed as an empty object, which gives a null path; malformed JSON
            // also yields null instead of throwing.
            try { return JObject.Parse(payload ?? "{}")["filePath"]?.ToString(); }
            catch { return null; }
        }

        private static void Run(string name, Action action)
        {
            try { action(); }
            catch (Exception ex) { logger.Error(ex, "{0}: ошибка обработки события проекта", name); }
        }

        private sealed class Subscription : IDisposable
        {
            private Action _dispose;
            public Subscription(Action dispose) => _dispose = dispose;
            public void Dispose()
            {
                // The action is cleared after the first call, so disposing twice unsubscribes only
                // once.
                _dispose?.Invoke();
                _dispose = null;
            }
        }
    }
}
