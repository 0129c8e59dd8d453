using Newtonsoft.Json.Linq;

namespace RenteVo.Modules.Handlers
{
    /// <summary>
    /// Интерфейс для обработчиков сообщений модулей
    /// </summary>
    internal interface IModulesMessageHandler
    {
        /// <summary>
        /// Проверяет, может ли обработчик обработать сообщение
        /// </summary>
        /// <param name="messageName">Имя сообщения</param>
        /// <returns>True если может обработать</returns>
        bool CanHandle(string messageName);
        
        /// <summary>
        /// Обрабатывает сообщение
        /// </summary>
        /// <param name="data">Данные сообщения</param>
        void Handle(JObject data);
    }
}
