using System;
using NLog;

namespace  Velveren.Import
{
    public class Helper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Метод возвращает класс содержащий  имя dll, в которой определен тип с именем className
        /// </summary>
        /// <param name="className">Имя класса парсера</param>
        /// <returns>Парсер</returns>
        public static object CreateInstance(string className)
        {
            // Type.GetType resolves unqualified names only in the calling assembly and core
            // library; other assemblies need an assembly-qualified name.
            Type type = Type.GetType(className);
            if (type is not null)
                return Activator.CreateInstance(type);
            else
            {
                logger.Error("Указан несуществующий тип импорта: " + className + ". Импорт не выполнен");
                // Returns null instead of throwing, so callers must check the result; the created
                // object also needs a public parameterless constructor.
                return null;
            }
        }
    }
}
