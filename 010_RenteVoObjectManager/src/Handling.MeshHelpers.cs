using Velveren.Common;
using Velveren.Geometry;
using Newtonsoft.Json.Linq;
using Property = Velveren.Geometry.Property;

namespace RenteVo.ObjectManager
{
    // Члены Handling, которые вызывает код части, но которых нет ни в одном файле: написаны по вызовам
    public partial class Handling
    {
        /// <summary>Расстояние (мм), на котором ищется пара устройству или контролу без пары</summary>
        private const float GridCheckDistance = 1000f;

        /// <summary>Целое значение свойства с одним из имён names; null - нет или не число</summary>
        private int? GetMeshInt(Mesh mesh, string[] names)
        {
            var p = mesh?.properties?.FirstOrDefault(x => names.Contains(x.Name));
            return p?.Value != null && int.TryParse(p.Value.Value.ToString(), out int v) ? v : (int?)null;
        }

        private string GetMeshContype(Mesh mesh)
        {
            var p = mesh?.properties?.FirstOrDefault(x => sinonims.similary["contype"].Contains(x.Name));
            return p?.Value?.ToString();
        }

        private Mesh GetMeshById(int id) =>
            import.GetMeshesWithParamById(new List<int> { id }, true).FirstOrDefault();

        private string GetMeshAddrById(int id) { var m = GetMeshById(id); return m == null ? "" : GetMeshAddrForDisplay(m); }

        private string GetMeshNameById(int id) => GetMeshById(id)?.name ?? id.ToString();

        /// <summary>Ключ группы предупреждений: тип подключения и номера шкаф/линия/устройство</summary>
        private string GetGeomNumericGroupKey(Mesh mesh, int id) =>
            mesh == null ? id.ToString()
                : $"{GetMeshContype(mesh) ?? ""}|{GetMeshInt(mesh, sinonims.similary["cab"])}|{GetMeshInt(mesh, sinonims.similary["lin"])}|{GetMeshInt(mesh, sinonims.similary["dev"])}";

        /// <summary>
        /// Ближайший к объекту контрол (для устройства) или устройство DALI (для контрола) в пределах
        /// GridCheckDistance; null - такого нет
        /// </summary>
        private int? FindNearestPartnerWithinGridCheckDistance(int id, bool isDeviceSide)
        {
            var all = import.GetMeshesWithParamById(null, true);
            var geometry = import.GetMeshGeometryByIds(all.Select(m => m.id).ToList());
            foreach (var g in geometry) g.AddGeometryInMeshes(all);
            var self = all.FirstOrDefault(m => m.id == id)?.CenterVertice();
            if (self == null) return null;
            return all.Where(m => m.id != id && (isDeviceSide ? MeshIsControl(m) : MeshIsDaliDevice(m)))
                .Select(m => (m.id, c: m.CenterVertice()))
                .Where(x => x.c != null && (x.c.Value - self.Value).Length <= GridCheckDistance)
                .OrderBy(x => (x.c.Value - self.Value).Length)
                .Select(x => (int?)x.id).FirstOrDefault();
        }

        /// <summary>Свойство номера щита (номер шкафа)</summary>
        private bool isNumberProp(Property p) => sinonims.similary["cab"].Contains(p.Name);

        /// <summary>Значения колонок таблицы (по их заголовкам из настроек) для объекта</summary>
        private List<string> GetHeaderData(Mesh mesh)
        {
            var header = new List<string> { "ID", "NAME", "TYPE" };
            try
            {
                var json = Configuration<Config>.Instance.GetElementJson("Forms.ObjectManagerWeb.Columns");
                if (!string.IsNullOrEmpty(json))
                    header = JArray.Parse(json).Select(c => (string)c["Name"] ?? (string)c["title"]).Where(n => n != null).ToList();
            }
            catch (Exception ex) { logger.Debug(ex, "GetHeaderData: колонки по умолчанию"); }
            return header.Select(h => h switch
            {
                "ID" => mesh.id.ToString(),
                "NAME" => mesh.name,
                "TYPE" => mesh.type,
                _ => mesh.properties?.FirstOrDefault(p => p.Name == h || (sinonims.SynonymToArray(h)?.Contains(p.Name) ?? false)).Value?.ToString() ?? ""
            }).ToList();
        }
    }

    /// <summary>Заголовок колонки дерева устройств</summary>
    public class ColumnHeaderData
    {
        public ColumnHeaderData(string name) { Name = name; }
        public string Name { get; }
    }
}
