/*
 * Wraps the Renga application for opening, closing and exporting projects, reading version, locale
 * and project state, and quitting. Project and ActiveView build a new wrapper on every read.
 */
using Velveren.Common;
using Renga;
using System;

namespace Velveren.Import.Renga
{
    public class RengaApplication
    {
        private global::Renga.IApplication _app;

        public RengaApplication(global::Renga.IApplication app)
        {
            _app = app;
        }

        public Project Project { 
            get 
            {
                return new Project(this._app.Project);
            }   
        }

        public View ActiveView
        {
            get
            {
                return new View(_app.ActiveView);
            }
        }

        public bool HasProject { get {  return this._app.HasProject(); } }

        /// <summary>
        /// Returns the locale string Renga reports, read on each access.
        /// </summary>
        public string GetLocale { get { return this._app.GetCurrentLocale(); } }

        public int Version {
            get
            {
                // Major and minor are joined as text before parsing: version 8.3 gives 83, and a
                // minor of 10 on major 8 gives 810.
                return System.Convert.ToInt32(this._app.Version.Major.ToString() + this._app.Version.Minor.ToString());
            }
        }
        public void Quit()
        {
            this._app.Quit();
        }

        /// <summary>
        /// Returns Renga's integer result code unchanged.
        /// </summary>
        public int OpenProject(string fileName)
        {
            return this._app.OpenProject(fileName);
        }

        public int CloseProject(bool discardChanges)
        {
            return this._app.CloseProject(discardChanges);
        }

        public bool ExportIfc(string fileName, 
            string entityTypeMappingFilePath = "",
            string layerMappingFilePath = "",
            string valueMappingFilePath = "")
        {
            try
            {
                var renga = this._app;
                var settings = renga.CreateIfcExportSettings();
                // An empty path keeps the default that the new settings object already has; only
                // non-empty paths override it.
                if (entityTypeMappingFilePath != "")
                {
                    settings.EntityTypeMappingFilePath = entityTypeMappingFilePath;
               
                }

                if (layerMappingFilePath != "")
                {
                    settings.LayerMappingFilePath = layerMappingFilePath;
                }

                if (valueMappingFilePath != "")
                {
                    settings.ValueMappingFilePath = valueMappingFilePath;
                }
                var project = renga.Project;
                // Success means the export call returned 0; any other code, or any exception,
                // yields false with no detail kept.
                int resExp = project.ExportToIfc2(fileName, true, settings);
                return resExp == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the default mapping paths from a freshly created settings object. The tuple order,
        /// entity, value, layer, differs from ExportIfc's parameter order, entity, layer, value.
        /// </summary>
        public (string entityTypeMapping, string valueMapping, string layerMapping) GetRengaIfcJsonFiles()
        {
            var renga = this._app;
            var settings = renga.CreateIfcExportSettings();
            string entityTypeMapping = settings.EntityTypeMappingFilePath;
            string valueMapping = settings.ValueMappingFilePath;
            string layerMapping = settings.LayerMappingFilePath;
            return (entityTypeMapping, valueMapping, layerMapping);
        }

    }
}
