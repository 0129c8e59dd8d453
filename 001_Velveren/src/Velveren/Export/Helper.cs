using System;

namespace Velveren.Export
{
    public class Helper
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static object? CreateInstance(string className)
        {
            // Only types in the Velveren.Export namespace can be created, and a type without a
            // public parameterless constructor makes Activator throw.
            className = "Velveren.Export." + className;

            Type? type = Type.GetType(className);

            if (type!=null)
            {
                return Activator.CreateInstance(type);
            }
            else
            {
                logger.Error("Указан несуществующий тип экспорта: " + className + ". Экспорт не выполнен");
            }

            // Null means the requested export type does not exist, and the error has already been
            // logged.
            return null;
        }
    }
}
