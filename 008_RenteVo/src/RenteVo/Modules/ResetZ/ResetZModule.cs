/*
 * Registers the Z reset module with the modules host: it supplies the id, tab title, sort order,
 * visibility and UI asset paths, and creates a ResetZHandler bound to the given web view and host
 * for this module's messages.
 */
using RenteVo.Modules.Handlers;

namespace RenteVo.Modules.ResetZ
{
    /// <summary>
    /// Модуль сброса Z (высоты) у выделенных объектов в Renga.
    /// </summary>
    internal class ResetZModule : IModule
    {
        public string Id => "ResetZ";
        public string Name => "Сброс Z";
        public int Order => 4;
        public string HtmlPath => "UI/html/Modules/ResetZ.html";
        public string JsPath => "UI/js/Modules/ResetZ.js";
        public string CssPath => "UI/css/Modules/ResetZ.css";
        public bool IsVisible => true;

        public IModulesMessageHandler CreateHandler(ModulesWeb modulesWeb, Modules handling)
        {
            return new ResetZHandler(modulesWeb, handling);
        }
    }
}
