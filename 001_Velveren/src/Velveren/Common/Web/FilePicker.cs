using System.Threading;
using System.Windows.Forms;

namespace Velveren.Common
{
    /// <summary>
    /// Диалоги выбора файла для окон со страницей: диалог открывается в контексте UI, путь
    /// (null при отмене) передается обратному вызову
    /// </summary>
    public class FilePicker
    {
        /// <summary>
        /// With a context, the dialog runs on that context's thread; without one, it runs on the
        /// caller's thread.
        /// </summary>
        private readonly SynchronizationContext _context;

        public FilePicker(SynchronizationContext context)
        {
            _context = context;
        }

        public void ShowSaveFilePicker(Action<string> callback, string defaultExt, string filter, string fileName) =>
            Show(new SaveFileDialog { DefaultExt = defaultExt, Filter = filter, FileName = fileName ?? "", AddExtension = true }, callback);

        public void ShowOpenFilePicker(Action<string> callback, string defaultExt, string filter) =>
            Show(new OpenFileDialog { DefaultExt = defaultExt, Filter = filter, CheckFileExists = true }, callback);

        private void Show(FileDialog dialog, Action<string> callback)
        {
            void Run(object _)
            {
                // Show owns the dialog and disposes it once it closes, so each call builds a new
                // one. Cancel or close passes null to the callback.
                using (dialog)
                    callback(dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null);
            }

            // Post returns at once and the callback fires later on the context thread. With no
            // context, the dialog blocks the calling thread until it closes.
            if (_context != null) _context.Post(Run, null);
            else Run(null);
        }
    }
}
