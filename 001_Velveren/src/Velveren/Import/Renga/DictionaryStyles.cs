/*
 * Loads Renga style collections once, at construction, into a dictionary keyed by a short
 * lowercase type name, and serves them by that key through GetStyle. LoadDictionaries reads each
 * space-separated name in List as a project property and wraps the result in an EntityCollection.
 * A failure on one name is logged and skipped. A cancellation ends the loop with whatever was
 * loaded so far.
 */
using NLog;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Velveren.Import.Renga
{
    class DictionaryStyles
    {
        readonly global::Renga.Application renga;

        Dictionary<string, EntityCollection> styles;
        private CancellationToken? token = null;
        /// <summary>
        /// Read only once, during construction; changing it afterwards does not reload anything.
        /// </summary>
        public string List = "WindowStyles DoorStyles LightingFixtureStyles" +
            " WiringAccessoryStyles ElectricalCircuitLineStyles LayeredMaterials " +
            "ColumnStyles BeamStyles DuctAccessoryStyles DuctFittingStyles DuctStyles" +
            " ElectricalConductorStyles ElectricDistributionBoardStyles ElementStyles " +
            "EquipmentStyles PipeAccessoryStyles PipeFittingStyles PipeStyles PlateStyles" +
            " PlumbingFixtureStyles SystemStyles Assemblies";

        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public DictionaryStyles(global::Renga.Application p, CancellationToken? token)
        {
            logger.Info("Загрузка справочников начата");
            renga = p;
            this.token = token;
            LoadDictionaries();
            logger.Info("Загрузка справочников завершена");
        }

        private void LoadDictionaries()
        {
            var typeArray = List.Split(new char[] { ' ' });
            styles = new Dictionary<string, EntityCollection>(typeArray.Count());
            try
            {
                foreach (var type in typeArray)
                {
                    if (token.HasValue)
                    {
                        if (token.Value.IsCancellationRequested)
                        {
                            // The OperationCanceledException is caught by the outer catch below
                            // and logged as a warning, so the constructor still returns normally
                            // with a partial dictionary.
                            token.Value.ThrowIfCancellationRequested();
                        }
                    }
                    try
                    {
                        // Late-bound property read by name; a result that is not an
                        // IEntityCollection becomes null, and the EntityCollection constructor
                        // then fails inside this try.
                        var sts = renga.Project.GetType().InvokeMember(type, BindingFlags.GetProperty, null, renga.Project, null) as IEntityCollection;
                        EntityCollection es = new EntityCollection(sts);
                        // Example: WindowStyles becomes window and ElectricDistributionBoardStyles
                        // becomes electricdistributionboard, while LayeredMaterials has no styles
                        // suffix and stays layeredmaterials.
                        string key = type.ToLower().Replace("styles", "");
                        if(key == "assemblies")
                        {
                            key = "assembly";
                        }
                        styles.Add(key, es);
                    }
                    catch
                    {
                        logger.Error("Вызов стиля " + type + " привел к ошибке, стиль не загружен.");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Warn(e.Message);
            }
        }

        public EntityCollection GetStyle(string type)
        {
            // Only spaces are removed, not case: electric distribution board finds
            // electricdistributionboard, but Window finds nothing; a missing key returns null.
            string key = type.Replace(" ", "");
            EntityCollection res;
            styles.TryGetValue(key, out res);
            return res;
        }
    }
}
