/*
 * Builds a StructuralSchema for one cabinet from all project meshes loaded with their properties.
 * It takes the cabinet's number, then collects every other non-route object with the same cabinet
 * number that also has line and device numbers. These are grouped by line in ascending order, and
 * within each line by object name in order, giving a count and a device number range per name.
 * Each number is read from the first property whose name is in that key's synonym list, and counts
 * only if its value parses as an int.
 */
using Velveren.Geometry;
using RenteVo.ObjectManager.Model;

namespace RenteVo.ObjectManager.Services
{
    /// <summary>
    /// Данные схемы шкафа для SchemaDrawingGenerator: объекты проекта с номером шкафа этого шкафа,
    /// по линиям, внутри линии - группы по имени устройства
    /// </summary>
    public class SchemaDataService
    {
        private readonly Handling _handling;

        public SchemaDataService(Handling handling) { _handling = handling; }

        public StructuralSchema GetSchemaData(int cabinetId)
        {
            var meshes = _handling.import.GetMeshesWithParamById(null, true);
            var cabinet = meshes.FirstOrDefault(m => m.id == cabinetId);
            // An id that is not in the project gives null rather than an empty schema.
            if (cabinet == null) return null;
            var sin = _handling.sinonims.similary;
            int? Num(Mesh m, string key)
            {
                var p = m.properties?.FirstOrDefault(x => sin[key].Contains(x.Name));
                return p?.Value != null && int.TryParse(p.Value.Value.ToString(), out int v) ? v : (int?)null;
            }
            // A cabinet without a numeric cab property is treated as number 0, so objects whose
            // cab number is 0 are then collected.
            int cab = Num(cabinet, "cab") ?? 0;
            var devices = meshes.Where(m => m.id != cabinetId && m.type != "route" && Num(m, "cab") == cab && Num(m, "lin") != null && Num(m, "dev") != null).ToList();
            var schema = new StructuralSchema { CabinetId = cabinetId, CabinetName = cabinet.name, CabinetNumber = cab };
            foreach (var line in devices.GroupBy(m => Num(m, "lin").Value).OrderBy(g => g.Key))
            {
                // The seed is the first device of the line in the order the meshes were loaded.
                var ls = new DaliLineSchema { LineNumber = line.Key, LineSeedDeviceId = line.First().id };
                foreach (var grp in line.GroupBy(m => m.name).OrderBy(g => g.Key))
                {
                    // Gaps inside a range are not shown: device numbers 3, 4 and 7 give "3-7", and
                    // a single number 3 gives "3".
                    int min = grp.Min(m => Num(m, "dev").Value), max = grp.Max(m => Num(m, "dev").Value);
                    ls.DeviceGroups.Add(new DeviceGroupSchema
                    {
                        DeviceType = grp.Key, DeviceTypeShort = grp.Key, Count = grp.Count(),
                        MinDevNumber = min, MaxDevNumber = max, NumberRange = min == max ? $"{min}" : $"{min}-{max}"
                    });
                }
                schema.Lines.Add(ls);
            }
            return schema;
        }
    }
}
