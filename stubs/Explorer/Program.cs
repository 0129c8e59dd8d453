// Stand-in for the Windows file manager (explorer.exe): shows a folder's files in a window, with
// the file of "/select,<path>" selected. Usage: explorer.exe <folder> | /select,"<file>"
using System.Windows.Forms;

namespace Explorer
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var arg = string.Join(" ", args).Trim();
            var select = arg.StartsWith("/select,", StringComparison.OrdinalIgnoreCase) ? Path.GetFullPath(arg.Substring(8).Trim('"')) : null;
            var folder = select != null ? Path.GetDirectoryName(select) : Path.GetFullPath(arg.Trim('"'));
            var list = new ListView { Dock = DockStyle.Fill, View = View.List, HideSelection = false };
            foreach (var entry in Directory.GetFileSystemEntries(folder).OrderBy(e => e))
                list.Items.Add(Path.GetFileName(entry)).Selected = string.Equals(entry, select, StringComparison.Ordinal);
            var form = new Form { Text = folder, Width = 500, Height = 300 };
            form.Controls.Add(list);
            Application.Run(form);
        }
    }
}
