/*
 * Registers the Checks panel: it gives the page's HTML, JS and CSS paths and creates a new
 * ChecksHandler, sharing the given ModulesWeb and Modules, for its messages.
 */
using RenteVo.Modules.Handlers;

namespace RenteVo.Modules.Checks
{
    internal class ChecksModule : IModule
    {
        public string Id => "Checks";
        public string Name => "Проверки";
        public int Order => 2;

        public string HtmlPath => "UI/html/Modules/Checks.html";
        public string JsPath => "UI/js/Modules/Checks.js";
        public string CssPath => "UI/css/Modules/Checks.css";

        public bool IsVisible => true;

        public IModulesMessageHandler CreateHandler(ModulesWeb modulesWeb, Modules handling)
        {
            return new ChecksHandler(modulesWeb, handling);
        }
    }
}
