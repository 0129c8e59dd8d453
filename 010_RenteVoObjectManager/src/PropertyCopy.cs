using Velveren.Geometry;
using Property = Velveren.Geometry.Property;

namespace RenteVo.ObjectManager
{
    /// <summary>
    /// Значения по именам свойств -> значения по id свойств объекта: имя совпадает с ключом или
    /// входит в его список синонимов (ключи "cab", "lin", "dev", "contype"...)
    /// </summary>
    internal static class NamedPropertyCopy
    {
        public static Dictionary<Guid, object> ToIds(List<Property> properties, Dictionary<string, object> namedValues)
        {
            var result = new Dictionary<Guid, object>();
            if (properties == null || namedValues == null) return result;
            var similary = Handling.GetInstance()?.sinonims?.similary;
            foreach (var kv in namedValues)
            {
                string[] synonyms = null;
                similary?.TryGet(kv.Key, out synonyms);
                foreach (var p in properties.Where(p => p.Name == kv.Key || (synonyms?.Contains(p.Name) ?? false)))
                    result[p.Id] = kv.Value;
            }
            return result;
        }
    }

    /// <summary>
    /// Свойства трассы из свойств объекта на её конце: i-е имя источника -> i-е имя трассы;
    /// namedValues - по именам трассы, props - по id этих свойств в проекте
    /// </summary>
    internal class PropertiesBuilder
    {
        public Dictionary<string, object> namedValues { get; } = new();
        public Dictionary<Guid, object> props { get; } = new();

        public void AddProperties(string[] sourceNames, string[] targetNames, Mesh source)
        {
            if (source?.properties == null) return;
            var manager = Handling.GetInstance()?.import?.GetProject()?.PropertyManager;
            for (int i = 0; i < Math.Min(sourceNames.Length, targetNames.Length); i++)
            {
                var p = source.properties.FirstOrDefault(x => x.Name == sourceNames[i]);
                if (p.Name == null || p.Value == null) continue;
                namedValues[targetNames[i]] = p.Value;
                for (int k = 0; manager != null && k < manager.PropertyCount; k++)
                {
                    string id = manager.GetPropertyIdS(k);
                    if (manager.GetPropertyNameS(id) == targetNames[i]) props[Guid.Parse(id)] = p.Value;
                }
            }
        }
    }
}
