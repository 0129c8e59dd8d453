/*
 * These helpers record the server and project a saved project is linked to, in a JSON file next to
 * the project. They narrow id lists to visible or non-room objects, export selected objects to
 * IFC, and start a shell script that restarts the host after it exits. Failures come back as a
 * false result with a log entry or an error message.
 */
using Newtonsoft.Json.Linq;
using Renga;
using Velveren.Geometry;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Члены App для инструмента «Экспорт» (003): связь проекта с сервером, видимые объекты и
    /// помещения, экспорт IFC выбранных объектов, перезапуск хоста с отложенной записью настроек
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Связь проекта с сервером (id сервера и проекта) лежит рядом с файлом проекта: &lt;файл&gt;.zq.json
        /// </summary>
        private string ZqLinkPath() => string.IsNullOrEmpty(GetProject()?.FilePath) ? null : GetProject().FilePath + ".zq.json";

        public bool TryReadZqLink(out int serverId, out int projectId)
        {
            // Both ids are zeroed first, so every false return leaves them at 0.
            serverId = projectId = 0;
            var path = ZqLinkPath();
            if (path == null || !File.Exists(path)) return false;
            try
            {
                var link = JObject.Parse(File.ReadAllText(path));
                serverId = (int?)link["serverId"] ?? 0;
                projectId = (int?)link["projectId"] ?? 0;
                // Missing keys read as 0, so the link counts only when both ids are positive.
                return serverId > 0 && projectId > 0;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Связь проекта с сервером не прочитана: {0}", path);
                return false;
            }
        }

        public bool TryWriteZqLink(int serverId, int projectId, ref string errorMessage)
        {
            var path = ZqLinkPath();
            if (path == null)
            {
                errorMessage = "Проект Renga не открыт или не сохранен.";
                return false;
            }
            try
            {
                // This writes the same two keys that TryReadZqLink reads and replaces any earlier
                // link. errorMessage is left unchanged on success.
                File.WriteAllText(path, new JObject { ["serverId"] = serverId, ["projectId"] = projectId }.ToString());
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        public List<int> IsVisibleObjects(List<int> ids)
        {
            var view = GetActiveView() as IModelView;
            // The order of ids is kept. When the active view is not a model view, the result is
            // empty rather than the input.
            return view == null || ids == null ? new List<int>() : ids.Where(view.IsObjectVisible).ToList();
        }

        public List<int> FilterOutRooms(List<int> ids)
        {
            var objects = GetProject()?.Model?.GetObjects();
            // An id whose lookup returns null is kept, because a null object is not a room.
            // Without an object collection, the input list itself is returned.
            return objects == null ? ids : ids.Where(id => objects.GetById(id)?.ObjectType != ObjectTypes.Room).ToList();
        }

        /// <summary>
        /// IFC с объектами ids (null - весь проект); пустой путь сопоставления - файл хоста
        /// </summary>
        public bool ExportIfc(string fileName, string entityTypeMappingFilePath, string layerMappingFilePath, string valueMappingFilePath, List<int> ids)
        {
            try
            {
                var settings = renga.CreateIfcExportSettings();
                // An empty path leaves the host's own mapping in place.
                if (entityTypeMappingFilePath != "") settings.EntityTypeMappingFilePath = entityTypeMappingFilePath;
                if (layerMappingFilePath != "") settings.LayerMappingFilePath = layerMappingFilePath;
                if (valueMappingFilePath != "") settings.ValueMappingFilePath = valueMappingFilePath;
                // Success means the host export call returned zero.
                return renga.Project.ExportObjectsToIfc(fileName, true, settings, ids?.ToArray()) == 0;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка экспорта IFC объектов");
                return false;
            }
        }

        /// <summary>
        /// Меши объектов ids (null - всех) с типом из filteredTypes (null - любым); getProperties -
        /// со свойствами и параметрами. Геометрию, матрицу размещения, внешние id, выбранные
        /// параметры и трассы не читает (их никто не запрашивает).
        /// </summary>
        public List<Mesh> GetMeshesWithParamById(List<int> ids, bool getProperties, bool getGeometry, bool getPlacementMatrix,
            List<Guid> paramIds, List<Route> routes, bool getExternalId, ICollection<string> filteredTypes)
        {
            var objects = GetProject()?.Model?.GetObjects();
            if (objects == null) return new List<Mesh>();
            var all = ids ?? GetObjectIdsInModel();
            // Without a type filter every id passes. With a filter, ids that do not resolve to a
            // model object are dropped.
            var typed = filteredTypes == null ? all
                : all.Where(id => objects.GetById(id) is IModelObject o && filteredTypes.Contains(Helper.GetTypeOfModelObject(o))).ToList();
            // Only ids, getProperties and filteredTypes are used. The other parameters are
            // accepted and ignored.
            return GetMeshesWithParamById(typed, getProperties);
        }

        public bool TryScheduleRengaRestartAfterExit(ref string errorMessage) => TryScheduleRengaRestartAfterExit(null, ref errorMessage);

        /// <summary>
        /// Запускает ожидающий процесс: после выхода хоста он копирует patches/N.json из
        /// deferredCacheDir в путь строки N файла targets.txt (если папка задана) и запускает хост снова
        /// </summary>
        public bool TryScheduleRengaRestartAfterExit(string deferredCacheDir, ref string errorMessage)
        {
            try
            {
                var dir = Path.Combine(Path.GetTempPath(), "Ziqqurat");
                Directory.CreateDirectory(dir);
                var self = System.Diagnostics.Process.GetCurrentProcess();
                // /proc/self/cmdline holds the arguments separated by NUL characters. Empty pieces
                // are dropped, and each argument goes through Quote before the pieces are rejoined
                // with spaces.
                var commandLine = string.Join(" ", File.ReadAllText("/proc/self/cmdline").Split('\0').Where(a => a.Length > 0).Select(Quote));
                // The script checks once a second with kill -0 and waits until this process id no
                // longer exists.
                var lines = new List<string> { "#!/bin/sh", $"while kill -0 {self.Id} 2>/dev/null; do sleep 1; done" };
                // Line N of targets.txt receives patches/N.json. With lines a/x.json and b/y.json,
                // patches/0.json goes to a/x.json and patches/1.json goes to b/y.json. The counter
                // advances even when a copy fails, so later lines stay matched to their numbers.
                if (deferredCacheDir != null)
                    lines.AddRange(new[]
                    {
                        $"cd {Quote(deferredCacheDir)} && i=0 && while IFS= read -r target; do",
                        "  mkdir -p \"$(dirname \"$target\")\" && cp \"patches/$i.json\" \"$target\"; i=$((i+1))",
                        "done < targets.txt",
                    });
                // exec relaunches the host from the current working directory with its original
                // arguments, replacing the shell.
                lines.Add($"cd {Quote(Environment.CurrentDirectory)} && exec {commandLine}");
                var script = Path.Combine(dir, "restart-" + self.Id + ".sh");
                File.WriteAllText(script, string.Join("\n", lines) + "\n");
                // True means only that the script started. The restart itself happens after the
                // host exits.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh", Quote(script)) { UseShellExecute = false });
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                logger.Error(ex, "Не удалось запланировать перезапуск Renga");
                return false;
            }
        }
    }
}
