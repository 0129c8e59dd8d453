using Velveren.Common;
using Velveren.Interface;
using NLog;
using System;

namespace Velveren.Transform
{
    public class Helper
    {
        static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Возвращает экземпляр модификатора по имени класса
        /// </summary>
        /// <param name="className">Имя класса - модификатора</param>
        /// <returns></returns>
        public static object CreateInstance(string className, string configFile = "")
        {
            // Only types in the Velveren.Transform namespace of this assembly can be created, and
            // each needs a public parameterless constructor.
            className = "Velveren.Transform." + className;
            var type = Type.GetType(className);

            if (type != null)
            {
                return Activator.CreateInstance(type);
            }
            logger.Error("Указан несуществующий тип модификатора: " + className);

            // An unknown name is logged and gives null, so callers must check the result.
            return null;
        }
    }
}
