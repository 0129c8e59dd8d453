/*
 * Declares the sample tab: its Id, title, order, embedded HTML, JS and CSS paths, and the handler
 * that serves its messages.
 */
using RenteVo.Modules.Handlers;

namespace RenteVo.Modules.SampleModule
{
    /// <summary>
    /// Пример регистрации модуля во вкладках окна «Модули».
    /// </summary>
    internal class SampleModuleModule : IModule
    {
        public string Id => "SampleModule";
        public string Name => "Пример модуля";
        public int Order => 1;
        public string HtmlPath => "UI/html/Modules/SampleModule.html";
        public string JsPath => "UI/js/Modules/SampleModule.js";
        public string CssPath => "UI/css/Modules/SampleModule.css";

        // Для примера
        public bool IsVisible => false;

        /// <summary>
        /// IsVisible is false, so the tab is never sent to the page. Discovery still registers this
        /// handler, so SampleAction messages still reach it.
        /// </summary>
        public IModulesMessageHandler CreateHandler(ModulesWeb modulesWeb, Modules handling)
        {
            return new SampleModuleHandler(modulesWeb, handling);
        }
    }
}
