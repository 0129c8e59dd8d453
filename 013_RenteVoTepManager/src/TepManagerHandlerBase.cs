/*
 * Shared base for TepManager message handlers, holding the web window and the Handling instance,
 * both required at construction. HandleError logs, shows a warning toast and ends the UI job.
 * SendSuccess only shows a toast, so success paths need a separate SendMessageJobDone.
 * TepManagerSelectionHelper returns the selected object ids, falling back to an empty list on null
 * or failure.
 */
using System;
using System.Collections.Generic;
using Velveren.Import.Renga;
using NLog;

namespace RenteVo.TepManager
{
    internal abstract class TepManagerHandlerBase
    {
        protected readonly TepManagerWeb TepManagerWeb;
        protected readonly Handling Handling;

        protected TepManagerHandlerBase(TepManagerWeb tepManagerWeb, Handling handling)
        {
            TepManagerWeb = tepManagerWeb ?? throw new ArgumentNullException(nameof(tepManagerWeb));
            Handling = handling ?? throw new ArgumentNullException(nameof(handling));
        }

        protected void HandleError(string operation, Exception ex, string userMessage)
        {
            Logger.Error(ex, $"{operation} failed");
            TepManagerWeb.SendMessageToast("Менеджер ТЭП", "warning", new List<string> { userMessage }, true);
            TepManagerWeb.SendMessageJobDone();
        }

        protected void SendSuccess(string message)
        {
            TepManagerWeb.SendMessageToast("Менеджер ТЭП", "gray-100", new List<string> { message }, true);
        }

        protected void SendMessageJobDone()
        {
            TepManagerWeb.SendMessageJobDone();
        }

        protected bool CanQueryRengaModel()
        {
            // Any null link among Handling, Import and ComGuard gives false, so an unavailable
            // chain reads as "cannot query" instead of throwing.
            return Handling?.Import?.ComGuard?.CanQueryModel() ?? false;
        }

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }

    internal static class TepManagerSelectionHelper
    {
        public static List<int> GetSelectedObjectIds(Handling handling)
        {
            try
            {
                var import = handling?.Import;
                return import?.GetSelectedObjects() ?? new List<int>();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "TepManager: failed to get selected object IDs");
                return new List<int>();
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
