// Stand-in for the host application: IFC export of chosen objects and the host's own IFC mapping
// files. The file is IFC text (STEP): a project entity and one entity per exported object; the
// entity name comes from the entity type mapping file ({"<object type name>": "IfcWall", ...},
// IfcBuildingElementProxy for types it does not name), the object's layer from the layer mapping
// file ({"<object type name>": "<layer>"}). The host's own mapping files are written beside
// Renga.dll (ifc/) on first use, and new export settings point at them.
using System.Text;
using Newtonsoft.Json.Linq;

namespace Renga
{
    public partial class IfcExportSettings
    {
        private static readonly string HostIfcDir = Path.Combine(Path.GetDirectoryName(typeof(IfcExportSettings).Assembly.Location), "RengaIfc");

        public IfcExportSettings()
        {
            EntityTypeMappingFilePath = HostFile("EntityTypeMapping.json", new JObject
            {
                ["Wall"] = "IfcWall", ["Column"] = "IfcColumn", ["Beam"] = "IfcBeam", ["Floor"] = "IfcSlab", ["Roof"] = "IfcRoof",
                ["Door"] = "IfcDoor", ["Window"] = "IfcWindow", ["Room"] = "IfcSpace", ["Level"] = "IfcBuildingStorey",
            });
            LayerMappingFilePath = HostFile("LayerMapping.json", new JObject());
            ValueMappingFilePath = HostFile("ValueMapping.json", new JObject());
        }

        private static string HostFile(string name, JObject content)
        {
            var path = Path.Combine(HostIfcDir, name);
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(HostIfcDir);
                File.WriteAllText(path, content.ToString());
            }
            return path;
        }
    }

    public partial class Project
    {
        public int ExportObjectsToIfc(string fileName, bool overwrite, IIfcExportSettings settings, Array objectIds)
        {
            if (File.Exists(fileName) && !overwrite) return 1;
            JObject Read(string path) => File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            JObject entities, layers;
            try
            {
                entities = Read(settings.EntityTypeMappingFilePath);
                layers = Read(settings.LayerMappingFilePath);
            }
            catch (Exception)
            {
                return 2;
            }
            string Text(string s) => s == null ? "$" : "'" + s.Replace("'", "''") + "'";
            var ids = objectIds?.Cast<object>().Select(Convert.ToInt32).ToList();
            var text = new StringBuilder();
            text.AppendLine("ISO-10303-21;");
            text.AppendLine("HEADER;");
            text.AppendLine($"FILE_NAME({Text(Path.GetFileName(fileName))},{Text(DateTime.UtcNow.ToString("s"))},(''),(''),'RengaHost','RengaHost','');");
            text.AppendLine("FILE_SCHEMA(('IFC4'));");
            text.AppendLine("ENDSEC;");
            text.AppendLine("DATA;");
            text.AppendLine($"#1=IFCPROJECT({Text(Id.ToString())},$,{Text(Path.GetFileNameWithoutExtension(FilePath))},$,$,$,$,$,$);");
            int n = 1;
            foreach (var o in Objects.Where(o => ids == null || ids.Contains(o.Id)))
            {
                var entity = ((string)entities[o.Type] ?? "IfcBuildingElementProxy").ToUpperInvariant();
                text.AppendLine($"#{++n}={entity}({Text(o.UniqueId.ToString())},$,{Text(o.Name)},$,{Text((string)layers[o.Type])},$,$,{Text(o.Id.ToString())});");
            }
            text.AppendLine("ENDSEC;");
            text.AppendLine("END-ISO-10303-21;");
            File.WriteAllText(fileName, text.ToString());
            return 0;
        }
    }
}
