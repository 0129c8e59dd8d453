/*
 * Decides which tool assemblies load and which menu items show, using a fixed catalog keyed by dll
 * name or "dll#item". ListPluginFiles finds installed tool dlls, ShouldLoad and AllowAction filter
 * by the disabled list and by service codes from ReadServiceCodesAsync, VisibleRows builds the
 * settings page rows, and MergeDisabled folds that page's choices back into the stored disabled
 * list. All id lookups ignore case.
 */
namespace Velveren.Common
{
    /// <summary>
    /// Строка списка инструментов (окно настроек)
    /// </summary>
    public class PluginToolRow
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public int Group { get; set; }
        public string Icon { get; set; }
        public string IconSrc { get; set; }
    }

    /// <summary>
    /// Каталог инструментов: место в меню, значок и код услуги, без которой инструмент не
    /// загружается (null - инструмент доступен без услуги). Ключ - имя dll или "dll#пункт".
    /// </summary>
    public static class PluginToolCatalog
    {
        /// <summary>
        /// Slot and Group give the menu position read by MenuSlot; a null ServiceCode means no
        /// service is needed.
        /// </summary>
        private sealed record Entry(string Id, string Name, int Slot, int Group, string Icon, string ServiceCode);

        /// <summary>
        /// Every entry here has a null service code, so IsEntitled passes for each of them; this
        /// order is also the order of VisibleRows.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>
        {
            new Entry("RenteVo.ObjectManager.dll", "Менеджер объектов", 1, 1, "ObjectManager.png", null),
            new Entry("RenteVo.Navigator.dll", "Навигатор", 1, 1, "Navigator.png", null),
            new Entry("RenteVo.Modules.dll", "Модули", 1, 2, "Modules.png", null),
            new Entry("RenteVo.TepManager.dll", "Менеджер ТЭП", 1, 2, "TepManager.png", null),
            new Entry("RenteVo.Generator.dll", "Генератор", 2, 1, "Generator.png", null),
            new Entry("RenteVo.Sculptor.dll", "Скульптор", 2, 1, "Sculptor.png", null),
            new Entry("RenteVo.Flight.dll", "Полет", 2, 2, "Flight.png", null),
            new Entry("RenteVo.Library.dll", "Библиотека", 3, 1, "Library.png", null),
            new Entry("RenteVo.Warehouse.dll", "Склад", 3, 1, "Warehouse.png", null),
            new Entry("RenteVo.ControlPanel.dll", "Конфигуратор", 3, 2, "ControlPanel.png", null),
            new Entry("RenteVo.Export.dll", "Экспорт", 4, 1, "Export.png", null),
            new Entry("RenteVo.Export.dll#Загрузка", "Загрузка", 4, 2, "Export.png", null),
            new Entry("RenteVo.HoverInspector.dll", "Подсказка свойств", 5, 1, null, null),
            new Entry("RenteVo.ViewportOverlay.dll", "Панели вида", 5, 1, null, null),
        };

        /// <summary>
        /// Case-insensitive match on the whole id; a path or a different item suffix finds nothing.
        /// </summary>
        private static Entry Find(string id) =>
            Entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A null disabled list disables nothing.
        /// </summary>
        private static bool IsDisabled(string id, IEnumerable<string> disabled) =>
            disabled != null && disabled.Any(d => string.Equals(d, id, StringComparison.OrdinalIgnoreCase));

        private static bool IsEntitled(string id, IReadOnlyCollection<string> serviceCodes)
        {
            var code = Find(id)?.ServiceCode;
            // An id missing from the catalog also passes, since its code comes out null.
            return code == null || (serviceCodes != null && serviceCodes.Contains(code, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Коды услуг вошедшего пользователя; без входа - пустой набор
        /// </summary>
        public static async Task<IReadOnlyCollection<string>> ReadServiceCodesAsync()
        {
            var session = ZigguratDesktopSession.Instance;
            // Without a login no server call is made and an empty set comes back, which still
            // satisfies entries without a code.
            if (!session.IsLoggedIn) return Array.Empty<string>();
            return await session.GetServiceCodesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Dll инструментов в папках tools/*/ (и оставшиеся в корне) папки установки
        /// </summary>
        public static List<string> ListPluginFiles(string hostDir)
        {
            var files = new List<string>();
            if (string.IsNullOrEmpty(hostDir) || !Directory.Exists(hostDir)) return files;
            // Root matches exclude RenteVo.Renga.dll; a dll present both in the root and under
            // tools is listed twice.
            files.AddRange(Directory.GetFiles(hostDir, "RenteVo.*.dll", SearchOption.TopDirectoryOnly)
                .Where(f => !string.Equals(Path.GetFileName(f), "RenteVo.Renga.dll", StringComparison.OrdinalIgnoreCase)));
            var toolsDir = Path.Combine(hostDir, "tools");
            if (Directory.Exists(toolsDir))
            {
                foreach (var toolDir in Directory.GetDirectories(toolsDir))
                {
                    // Only the dll named after its folder counts: tools/Navigator contributes
                    // RenteVo.Navigator.dll and nothing else.
                    files.AddRange(Directory.GetFiles(toolDir, "RenteVo." + Path.GetFileName(toolDir) + ".dll"));
                }
            }
            return files;
        }

        /// <summary>
        /// The name is compared whole against catalog ids and disabled entries, so pass the bare
        /// file name, not a path.
        /// </summary>
        public static bool ShouldLoad(string fileName, IReadOnlyCollection<string> serviceCodes, IEnumerable<string> disabled) =>
            !IsDisabled(fileName, disabled) && IsEntitled(fileName, serviceCodes);

        /// <summary>
        /// Пункт меню: проверяется его собственная строка каталога ("dll#пункт"), если она есть
        /// </summary>
        public static bool AllowAction(string assemblyFile, string title, IReadOnlyCollection<string> serviceCodes, IEnumerable<string> disabled)
        {
            var file = Path.GetFileName(assemblyFile ?? "");
            // Example: RenteVo.Export.dll with title "Загрузка" uses its own entry, so that item
            // can be disabled alone, while disabling the dll blocks every item of it; any other
            // title falls back to the dll's entry.
            var itemId = file + "#" + title;
            var id = Find(itemId) != null ? itemId : file;
            return ShouldLoad(file, serviceCodes, disabled) && !IsDisabled(id, disabled) && IsEntitled(id, serviceCodes);
        }

        /// <summary>
        /// Строки настроек: установленные инструменты, доступные по услугам
        /// </summary>
        public static List<PluginToolRow> VisibleRows(IEnumerable<string> files, IReadOnlyCollection<string> serviceCodes, IEnumerable<string> disabled)
        {
            // Paths are reduced to file names; a "#" entry shows when its dll is installed.
            // IconSrc is left unset.
            var installed = new HashSet<string>(files.Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            return Entries
                .Where(e => installed.Contains(e.Id.Split('#')[0]) && IsEntitled(e.Id, serviceCodes))
                .Select(e => new PluginToolRow { Id = e.Id, Name = e.Name, Enabled = !IsDisabled(e.Id, disabled), Group = e.Group, Icon = e.Icon })
                .ToList();
        }

        /// <summary>
        /// Новый список отключенных: для показанных на странице решает страница, остальные сохраняются
        /// </summary>
        public static List<string> MergeDisabled(IEnumerable<string> current, IEnumerable<string> visibleIds, IEnumerable<string> disabledIds)
        {
            // Example: current [X, A], visible [A, B], disabled [B] gives [X, B]: X stays because
            // the page did not show it, A is cleared, B is added. Null arguments count as empty.
            var visible = new HashSet<string>(visibleIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return (current ?? Enumerable.Empty<string>()).Where(id => !visible.Contains(id))
                .Concat((disabledIds ?? Enumerable.Empty<string>()).Where(visible.Contains))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Место в меню (раздел, группа); неизвестный инструмент - в конец
        /// </summary>
        public static (int Slot, int Group) MenuSlot(string id)
        {
            var entry = Find(id);
            // Unknown ids get slot 9, after every catalog slot (1 to 5).
            return entry == null ? (9, 0) : (entry.Slot, entry.Group);
        }
    }
}
