/*
 * Serves the launcher in two ways: it makes sure the project has the built-in enumeration property
 * used by the stamp, and it hands an update off to a shell script that outlives the host. The
 * property is looked up by name first, and only when it is absent is it registered and assigned to
 * object types inside one project operation. The restart path writes the script into a temp
 * folder, starts it through /bin/sh and can then quit the host. The script's wait loop is what
 * makes extraction happen after the host exits.
 */
using Renga;
using System.Diagnostics;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Члены App, которые вызывает модуль запуска (011): встроенное свойство "Набор" и
    /// перезапуск хоста после обновления
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Встроенное свойство-перечисление "ZRT-Утилиты-Набор" для штампа
        /// </summary>
        public static readonly string BuiltInWorksetPropertyId = "5a0c2f1e-7d43-4f4e-9c1b-2e6f0d8a3b71";
        public const string BuiltInWorksetPropertyName = "ZRT-Утилиты-Набор";
        public static readonly string[] BuiltInWorksetDefaultLabels = { "Общий" };

        /// <summary>
        /// Matches by id only, ignoring case, and a null manager counts as not registered. A
        /// property with the same name under another id gives false here.
        /// </summary>
        public static bool IsBuiltInWorksetPropertyRegistered(IPropertyManager pm)
        {
            if (pm == null) return false;
            for (int i = 0; i < pm.PropertyCount; i++)
            {
                if (string.Equals(pm.GetPropertyIdS(i), BuiltInWorksetPropertyId, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Регистрирует свойство (если его нет) и назначает его всем типам объектов. Если свойство
        /// с таким именем уже есть под другим id, в propertyId возвращается его id.
        /// </summary>
        public bool TryEnsureBuiltInWorksetProperty(ref string propertyId)
        {
            try
            {
                var pm = renga.Project.PropertyManager;
                // Lookup is by exact, case-sensitive name, not by id. An existing property is
                // therefore reused under whatever id it has, and its type assignments are left as
                // they are.
                for (int i = 0; i < pm.PropertyCount; i++)
                {
                    var id = pm.GetPropertyIdS(i);
                    if (string.Equals(pm.GetPropertyNameS(id), BuiltInWorksetPropertyName, StringComparison.Ordinal))
                    {
                        propertyId = id;
                        return true;
                    }
                }
                // Registration and type assignment share one operation so they are applied
                // together. The new property is registered under the id the caller passed in.
                var operation = renga.Project.CreateOperation();
                operation.Start();
                var description = pm.CreatePropertyDescription(BuiltInWorksetPropertyName, PropertyType.PropertyType_Enumeration);
                description.SetEnumerationItems(BuiltInWorksetDefaultLabels);
                pm.RegisterPropertyS2(propertyId, description);
                // Each public static field of ObjectTypes is read by reflection, and the string
                // form of its value is used as the type id. The property therefore reaches every
                // type listed there.
                foreach (var field in typeof(ObjectTypes).GetFields())
                {
                    pm.AssignPropertyToTypeS(propertyId, field.GetValue(null).ToString());
                }
                operation.Apply();
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Не удалось создать свойство " + BuiltInWorksetPropertyName);
                return false;
            }
        }

        /// <summary>
        /// Запускает ожидающий процесс: после выхода хоста он распаковывает пакет обновления (zip) в
        /// папку плагина, пишет флаг update-ok.flag (или update-fail.flag с причиной) и запускает
        /// хост снова. При arnCloseNoArnExit хост закрывается сразу.
        /// </summary>
        public bool TryScheduleRengaRestartAfterExit(string deferredCacheDir, string packagePath, string productVersion,
            out string error, bool arnCloseNoArnExit)
        {
            error = null;
            try
            {
                // A missing or empty package path fails before anything is written, so no script
                // is created.
                if (string.IsNullOrEmpty(packagePath) || !File.Exists(packagePath))
                {
                    error = "Файл обновления не найден";
                    return false;
                }
                // Flag and script files live in a fixed folder under the temp path, created if
                // needed, where update-ok.flag or update-fail.flag can be found after the restart.
                var flags = Path.Combine(Path.GetTempPath(), "Ziqqurat");
                Directory.CreateDirectory(flags);
                var self = System.Diagnostics.Process.GetCurrentProcess();
                // When /proc/self/cmdline exists, it holds the arguments separated by NUL
                // characters. Empty pieces are dropped and each argument is shell-quoted, so the
                // host restarts with the same arguments. Without that file only the executable
                // path is used, with no arguments.
                var commandLine = File.Exists("/proc/self/cmdline")
                    ? string.Join(" ", File.ReadAllText("/proc/self/cmdline").Split('\0').Where(a => a.Length > 0).Select(Quote))
                    : Quote(self.MainModule.FileName);
                var script = Path.Combine(flags, "update-waiter.sh");
                // The script polls the host's pid with kill -0 once a second until the process is
                // gone, so files are replaced only after exit. Extraction errors go to
                // update-error.txt, which is copied to update-fail.flag on failure. A null version
                // writes an empty ok flag.
                File.WriteAllText(script, string.Join("\n",
                    "#!/bin/sh",
                    $"while kill -0 {self.Id} 2>/dev/null; do sleep 1; done",
                    $"if python3 -m zipfile -e {Quote(packagePath)} {Quote(Common.PluginPaths.GetInstallDirectory())} 2>{Quote(Path.Combine(flags, "update-error.txt"))}; then",
                    $"  printf '%s' {Quote(productVersion ?? "")} > {Quote(Path.Combine(flags, "update-ok.flag"))}",
                    "else",
                    $"  cp {Quote(Path.Combine(flags, "update-error.txt"))} {Quote(Path.Combine(flags, "update-fail.flag"))}",
                    "fi",
                    $"cd {Quote(Environment.CurrentDirectory)} && exec {commandLine}",
                    ""));
                // The script path is wrapped in double quotes inside the argument string, so
                // spaces in the temp path do not split it.
                System.Diagnostics.Process.Start(new ProcessStartInfo("/bin/sh", $"\"{script}\"") { UseShellExecute = false });
                // Quitting right after the start lets the waiting loop end and the update proceed;
                // without the flag the host keeps running until the user closes it.
                if (arnCloseNoArnExit) renga.Quit();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                logger.Error(ex, "Не удалось запланировать перезапуск после обновления");
                return false;
            }
        }

        /// <summary>
        /// Wraps the text in single quotes and turns each inner quote into '\'' so the shell reads
        /// it literally: it's becomes 'it'\''s', and null becomes ''.
        /// </summary>
        private static string Quote(string s) => "'" + (s ?? "").Replace("'", "'\\''") + "'";
    }
}
