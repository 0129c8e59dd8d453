/*
 * Deep-copies an object by serialising it and reading it back: binary for types marked
 * serializable, JSON for the rest.
 */
using System.Runtime.Serialization.Formatters.Binary;

namespace Velveren.Common
{
    /// <summary>
    /// Глубокое копирование: [Serializable] объектов - двоичное, прочих (DeviceTree) - через JSON
    /// </summary>
    public static class CopyHelper
    {
        public static T CreateDeepCopy<T>(T obj)
        {
            if (!typeof(T).IsSerializable) return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(obj));
            using var ms = new MemoryStream();
            var formatter = new BinaryFormatter();
            formatter.Serialize(ms, obj);
            // Rewinds the stream so deserialisation reads from the start.
            ms.Position = 0;
            return (T)formatter.Deserialize(ms);
        }
    }
}
