/*
 * Answers the single page message SampleAction for the sample tab. The form routes the message
 * here because CanHandle claims that name. Handle then dispatches by Name and turns any exception
 * into a HandleError call. The action replies with a success message followed by
 * SendMessageJobDone.
 */
using RenteVo.Modules.Handlers;
using Newtonsoft.Json.Linq;
using NLog;

namespace RenteVo.Modules.SampleModule
{
    /// <summary>
    /// Пример сообщения с вкладки модуля для обработчика в C#.
    /// </summary>
    internal class SampleModuleHandler : BaseHandler, IModulesMessageHandler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public SampleModuleHandler(ModulesWeb modulesWeb, Modules handling)
            : base(modulesWeb, handling)
        {
        }

        public bool CanHandle(string messageName) => messageName == "SampleAction";

        public void Handle(JObject data)
        {
            try
            {
                var messageName = data["Name"]?.ToString();
                if (messageName == "SampleAction")
                {
                    HandleSampleAction(data);
                }
            }
            catch (System.Exception exc)
            {
                HandleError("SampleAction", exc, "Ошибка в модуле 'Пример модуля'");
            }
        }

        private void HandleSampleAction(JObject data)
        {
            _logger.Info("Sample action received");

            // Отправляем сообщение обратно в модуль
            SendSuccess("Действие выполнено успешно");

            // The success reply goes out before SendMessageJobDone. The form sends no reply of its
            // own for messages a handler accepted, so this call must stay.
            SendMessageJobDone();
        }
    }
}
