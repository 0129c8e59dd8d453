using System.Runtime.Serialization.Formatters.Binary;

namespace Velveren.Common
{
    /// <summary>
    /// Глубокое копирование [Serializable] объектов
    /// </summary>
    public static class CopyHelper
    {
        public static T CreateDeepCopy<T>(T obj)
        {
            using var ms = new MemoryStream();
            var formatter = new BinaryFormatter();
            formatter.Serialize(ms, obj);
            ms.Position = 0;
            return (T)formatter.Deserialize(ms);
        }
    }
}
