/*
 * Describes the property constructor module to the host with a fixed id, display name, order 3, UI
 * asset paths and visibility, and supplies the handler for its messages.
 */
using RenteVo.Modules.Handlers;

namespace RenteVo.Modules.PropertyConstructor
{
    /// <summary>
    /// Модуль конструктора свойств для AecDoc
    /// </summary>
    internal class PropertyConstructorModule : IModule
    {
        public string Id => "PropertyConstructor";
        public string Name => "Конструктор свойств";
        public int Order => 3;
        public string HtmlPath => "UI/html/Modules/PropertyConstructor.html";
        public string JsPath => "UI/js/Modules/PropertyConstructor.js";
        public string CssPath => "UI/css/Modules/PropertyConstructor.css";
        public bool IsVisible => true;

        /// <summary>
        /// Each call builds a new PropertyConstructorHandler and passes both arguments straight to
        /// it; the module keeps no reference to them.
        /// </summary>
        public IModulesMessageHandler CreateHandler(ModulesWeb modulesWeb, Modules handling)
        {
            return new PropertyConstructorHandler(modulesWeb, handling);
        }
    }
}
