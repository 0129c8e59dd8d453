// Stand-in for the host application: the one short example that does the host's part. It opens a
// project file through the in-memory host (Renga.dll), loads RenteVo.Renga.dll from the plug-in
// folder, calls its IPlugin.Initialize and shows what the host would (see HostForm).
// Usage: RengaHost.exe <project.json> [pluginFolder]   (plug-in folder defaults to ../plugin)
using System.Reflection;
using System.Windows.Forms;

namespace RengaHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: RengaHost.exe <project.json> [pluginFolder]");
                return 2;
            }
            var pluginFolder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "plugin"));

            // A program the plug-ins start by name (explorer.exe) is looked for in the host's folder first, as Windows does
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            var app = new Renga.ApplicationClass();
            var status = app.OpenProject(Path.GetFullPath(args[0]));
            if (status != 0)
            {
                Console.Error.WriteLine($"cannot open project {args[0]} (status {status})");
                return 1;
            }

            // An exception in a plug-in's handler is written out, never shown as a modal dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Console.Error.WriteLine(e.Exception);

            var plugin = CreatePlugin(Path.Combine(pluginFolder, "RenteVo.Renga.dll"));
            if (!plugin.Initialize(pluginFolder))
                Console.Error.WriteLine("plug-in Initialize returned false");

            Application.Run(new HostForm(app));

            plugin.Stop();
            app.CloseProject(true);
            return 0;
        }

        private static Renga.IPlugin CreatePlugin(string path)
        {
            var assembly = Assembly.LoadFrom(path);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var type = types.First(t => typeof(Renga.IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            return (Renga.IPlugin)Activator.CreateInstance(type);
        }
    }
}
