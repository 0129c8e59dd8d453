using Velveren.Geometry;
using NLog;
using System;
using System.Collections.Generic;

namespace RenteVo.Modules.Handlers
{
    /// <summary>
    /// Base class for all command handlers.
    /// Reduces code duplication and standardizes error handling.
    /// </summary>
    internal abstract class BaseHandler
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        protected readonly ModulesWeb ModulesWeb;
        protected readonly Modules Handling;

        /// <summary>
        /// Both dependencies are required; a handler cannot be built without them.
        /// </summary>
        protected BaseHandler(ModulesWeb modulesWeb, Modules handling)
        {
            ModulesWeb = modulesWeb ?? throw new ArgumentNullException(nameof(modulesWeb));
            Handling = handling ?? throw new ArgumentNullException(nameof(handling));
        }

        /// <summary>
        /// Standard error handling with user notification
        /// </summary>
        protected void HandleError(string operation, Exception ex, string userMessage)
        {
            // Also sends job-done so the web view leaves its busy state after a failure.
            Logger.Error(ex, $"{operation} failed");
            ModulesWeb.SendMessageToast("Модули", "warning", 
                new List<string> { userMessage }, true);
            ModulesWeb.SendMessageJobDone();
        }

        /// <summary>
        /// Send success notification
        /// </summary>
        protected void SendSuccess(string message)
        {
            // Unlike HandleError, this does not send job-done; the caller must call
            // SendMessageJobDone itself.
            ModulesWeb.SendMessageToast("Модули", "gray-100", 
                new List<string> { message }, true);
        }

        /// <summary>
        /// Send job done message
        /// </summary>
        protected void SendMessageJobDone()
        {
            ModulesWeb.SendMessageJobDone();
        }

        /// <summary>
        /// Check if ComGuard is ready
        /// </summary>
        protected bool CanQueryRengaModel()
        {
            // Any missing link in the chain counts as not ready, so this returns false instead of
            // throwing.
            return Handling?.Import?.ComGuard?.CanQueryModel() ?? false;
        }
    }
}
