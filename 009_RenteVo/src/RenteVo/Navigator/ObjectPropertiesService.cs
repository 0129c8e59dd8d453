/*
 * Reads a model object's properties into an ObjectInfo for the Navigator properties panel and
 * writes single values back. Objects are looked up first in the tree's object cache given through
 * SetModelObjectCache, then in the project model. Built ObjectInfo instances are kept per object
 * id. UpdateProperty writes inside one host operation, drops that object's cached info and
 * rebuilds it through GetObjectInfo, so the caller gets the values as stored after the write.
 */
using System.Globalization;
using Renga;
using Velveren.Import.Renga;

namespace RenteVo.Navigator
{
    /// <summary>
    /// Свойства объекта модели для панели свойств Навигатора: чтение (с кэшем по объекту) и
    /// запись одного значения одной операцией хоста. Объекты берутся из кэша дерева, если он есть.
    /// </summary>
    public class ObjectPropertiesService
    {
        private readonly Handling _handling;
        /// <summary>
        /// Supplied by the tree through SetModelObjectCache; while it is null, Find always goes to
        /// the project model.
        /// </summary>
        private Dictionary<int, object> _modelObjectCache;
        /// <summary>
        /// Built ObjectInfo per object id; an entry is returned unchanged until ClearPropertyCache
        /// or an UpdateProperty on the same id removes it.
        /// </summary>
        private readonly Dictionary<int, ObjectInfo> _infoCache = new Dictionary<int, ObjectInfo>();

        public ObjectPropertiesService(Handling handling) => _handling = handling;

        public void SetModelObjectCache(Dictionary<int, object> cache) => _modelObjectCache = cache;

        public void ClearPropertyCache() => _infoCache.Clear();

        private IModelObject Find(int id)
        {
            // A cache hit that is not an IModelObject is ignored, and the object is then looked up
            // in the model.
            if (_modelObjectCache != null && _modelObjectCache.TryGetValue(id, out var cached) && cached is IModelObject o) return o;
            // Any missing link in the host chain, or an unknown id, ends in
            // InvalidOperationException rather than a null result.
            return _handling?.Import?.GetProject()?.Model?.GetObjects()?.GetById(id)
                ?? throw new InvalidOperationException($"Объект {id} не найден");
        }

        public ObjectInfo GetObjectInfo(int id)
        {
            if (_infoCache.TryGetValue(id, out var info)) return info;
            var o = Find(id);
            // ObjectType is taken from the entity-type table: the first member whose key equals
            // the object's type GUID supplies the display value. ObjectTypeGuid keeps the raw GUID
            // in the "D" form.
            info = new ObjectInfo
            {
                Id = o.Id,
                UniqueId = o.UniqueId,
                Name = o.Name,
                ObjectType = Helper.GetDisplayName(Helper.EnumerateEntityTypeMembers().FirstOrDefault(t => t.Item1 == o.ObjectType).Item2),
                ObjectTypeGuid = o.ObjectType.ToString("D"),
            };
            var container = o.GetProperties();
            var ids = container.GetIds();
            for (var i = 0; i < ids.Count; i++)
            {
                // Each property is fetched by its id in string form, from the same container that
                // produced the id list.
                var property = container.GetS(ids.Get(i).ToString());
                var hasValue = property.HasValue();
                // Value stays null when the property has no value, so DisplayValue is built from
                // null as well.
                var value = hasValue ? Helper.GetValueByPropertyType(property) : null;
                // TypeName drops the enum prefix, e.g. PropertyType_Length becomes "Length"; only
                // Undefined properties are marked read-only.
                info.Properties.Add(new PropertyItem
                {
                    Id = ids.Get(i),
                    Name = property.Name,
                    TypeName = property.Type.ToString().Replace("PropertyType_", ""),
                    Value = value,
                    DisplayValue = Helper.PropertyValueToString(value),
                    HasValue = hasValue,
                    IsEditable = property.Type != PropertyType.PropertyType_Undefined,
                });
            }
            _infoCache[id] = info;
            return info;
        }

        /// <summary>
        /// Записывает значение (текст; числа в инвариантной культуре, длина - мм) одной операцией;
        /// пустой текст сбрасывает значение. Ошибка откатывает операцию.
        /// </summary>
        public ObjectInfo UpdateProperty(int objectId, Guid propertyId, string value)
        {
            var o = Find(objectId);
            var container = o.GetProperties();
            // Checked before the operation starts, so an unknown property id throws without
            // opening an operation.
            if (!container.Contains(propertyId)) throw new InvalidOperationException("У объекта нет этого свойства");
            var property = container.Get(propertyId);
            var operation = _handling.Import.GetProject().CreateOperation();
            // Any failure between Start and Apply, including a parse error in Write, rolls the
            // operation back and rethrows.
            operation.Start();
            try
            {
                // Null or empty text clears the value instead of writing an empty string.
                if (string.IsNullOrEmpty(value)) property.ResetValue();
                else Write(property, value);
                operation.Apply();
            }
            catch
            {
                operation.Rollback();
                throw;
            }
            // Dropped only after a successful Apply, so the following GetObjectInfo rereads the
            // object instead of returning the old values.
            _infoCache.Remove(objectId);
            return GetObjectInfo(objectId);
        }

        private static void Write(IProperty property, string value)
        {
            // Accepts a comma as the decimal separator: "2,5" becomes "2.5" and parses to 2.5
            // under the invariant culture.
            double Number() => double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
            switch (property.Type)
            {
                case PropertyType.PropertyType_Double: property.SetDoubleValue(Number()); break;
                // Integers are parsed as given, without the comma replacement.
                case PropertyType.PropertyType_Integer: property.SetIntegerValue(int.Parse(value, CultureInfo.InvariantCulture)); break;
                case PropertyType.PropertyType_Boolean:
                // bool.Parse takes only true or false in any letter case; other text throws and
                // rolls the operation back.
                case PropertyType.PropertyType_Logical: property.SetBooleanValue(bool.Parse(value)); break;
                // Numbers are taken in fixed units: millimetres, square metres, cubic metres,
                // kilograms and degrees; e.g. "1500" on a length property sets 1500 mm.
                case PropertyType.PropertyType_Length: property.SetLengthValue(Number(), LengthUnit.LengthUnit_Millimeters); break;
                case PropertyType.PropertyType_Area: property.SetAreaValue(Number(), AreaUnit.AreaUnit_Meters2); break;
                case PropertyType.PropertyType_Volume: property.SetVolumeValue(Number(), VolumeUnit.VolumeUnit_Meters3); break;
                case PropertyType.PropertyType_Mass: property.SetMassValue(Number(), MassUnit.MassUnit_Kilograms); break;
                case PropertyType.PropertyType_Angle: property.SetAngleValue(Number(), AngleUnit.AngleUnit_Degrees); break;
                // Any other type, including Undefined, is written as a string.
                default: property.SetStringValue(value); break;
            }
        }
    }
}
