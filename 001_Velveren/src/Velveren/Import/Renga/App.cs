/*
 * Connects to a Renga application through COM and turns its open project into the program's Model:
 * materials, exported triangle geometry and per-object metadata joined by object id. Open has to
 * run first, because it sets the renga and rengaApp fields that every later call reads, and Close
 * ends the session according to the mode Open recorded. LoadModel clears the shared meta and model
 * containers, then fills model with raw export geometry and meta with one annotated mesh per model
 * object, and MergedData copies the grids from model into the meta meshes with the same id.
 * Further members select and hide objects, follow selection events, walk route graphs, write
 * property values inside Renga operations, move the camera and register project properties from
 * JSON fetched over HTTP.
 */
using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Velveren.Interface;
using NLog;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.IO;
using Newtonsoft.Json.Linq;
using Point3D = Velveren.Geometry.Point3D;
using Triangle = Velveren.Geometry.Triangle;

namespace Velveren.Import.Renga
{
    public partial class App : Velveren.Import.Base, IImport
    {
        /// <summary>
        /// One NLog logger for the class, used by the static helpers near the end as well as by the
        /// instance methods.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // метод подключения к запущенному приложению
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);
        // метод поиска запущенного приложения с файлом проекта
        private List<global::Renga.Application> FindInstance()
        {
            // Both COM handles start as null so that the finally block releases only what was
            // actually obtained.
            IRunningObjectTable ir = null;
            IEnumMoniker em = null;

            // The list keeps the Renga application objects it returns, so they are not released in
            // the finally block; only the table and the enumerator are.
            List<global::Renga.Application> list_instances = new List<global::Renga.Application>();
            try
            {
                // GetRunningObjectTable returns an HRESULT. Any non-zero value or a missing table
                // makes the method return null, not an empty list, so callers get null in that
                // case.
                int fetch = GetRunningObjectTable(0, out ir);
                if (fetch != 0 || ir == null) return null;
                ir.EnumRunning(out em);
                // Reset moves the enumerator to the first registered moniker, so the scan covers
                // the whole running object table.
                em.Reset();
                // A one-element array, so each Next call fetches a single moniker into slot 0.
                IMoniker[] monikers = new IMoniker[1];

                // IntPtr.Zero is passed for the fetched count, so no count comes back. The loop
                // relies only on Next's return code.
                IntPtr numFetched = IntPtr.Zero;
                // Next returns 0 (S_OK) while a moniker was delivered and a non-zero code once the
                // table is exhausted, which ends the loop.
                while (em.Next(1, monikers, numFetched) == 0)
                {
                    // Every entry in the table is resolved, and entries that are not a Renga
                    // Application are ignored.
                    ir.GetObject(monikers[0], out object curObj);
                    if (curObj is global::Renga.Application)
                    {
                        // добавление объекта Renga
                        global::Renga.Application ra = (global::Renga.Application)curObj;
                        // Two entries with the same main window handle count as one instance. The
                        // first one found is kept, so each Renga window appears once.
                        if (!list_instances.Exists(r => r.GetMainWindowHandle().Equals(ra.GetMainWindowHandle())))
                        {
                            list_instances.Add(ra);
                        }
                    }
                }
            }
            finally
            {
                // Only the table and the enumerator are released; the application objects
                // collected above stay alive for the caller.
                if (ir != null) Marshal.ReleaseComObject(ir);
                if (em != null) Marshal.ReleaseComObject(em);
            }
            return list_instances;
        }
        /// <summary>
        /// Builds one Process record (project path plus window handle) for each running Renga that
        /// has a project open. Instances with no open project are left out.
        /// </summary>
        public List<Process> GetProcessList()
        {
            List<global::Renga.Application> list_instances = FindInstance();
            List<Process> procs = new List<Process>(list_instances.Count);
            foreach (global::Renga.Application ra in list_instances)
            {
                // Project is null when that Renga window has no project loaded, and such an
                // instance cannot supply a file path.
                if (ra.Project != null)
                {
                    Process proc = new Process { filePath = ra.Project.FilePath, handle = ra.GetMainWindowHandle() };
                    procs.Add(proc);
                }

            }
            return procs;
        }
        /// <summary>
        /// Enumerates the running object table again on every call and returns the first instance
        /// whose main window handle equals handle, or null when none matches. Open uses it in
        /// Process mode.
        /// </summary>
        public global::Renga.Application GetInstance(long handle)
        {
            foreach (global::Renga.Application ra in FindInstance())
            {
                if (ra.GetMainWindowHandle() == handle) return ra;
            }
            return null;
        }


        /// <summary>
        /// Reads through rengaApp, which exists only after a successful Open.
        /// </summary>
        public int GetVersion()
        {
            return rengaApp.Version;
        }

        /// <summary>
        /// Passes through to the wrapper. Empty mapping paths are the defaults when the caller
        /// supplies none.
        /// </summary>
        public bool ExportIfc(string fileName, string entityTypeMappingFilePath = "", string layerMappingFilePath = "", string valueMappingFilePath = "")
        {
            return rengaApp.ExportIfc(fileName, entityTypeMappingFilePath, layerMappingFilePath, valueMappingFilePath);
        }

        public (string entityTypeMapping, string valueMapping, string layerMapping) GetRengaIfcJsonFiles()
        {
            return rengaApp.GetRengaIfcJsonFiles();
        }
        #region Methods for implementation IImport interface
        /// <summary>
        /// Fixed at true for this importer; Preload below supplies the list of running instances.
        /// </summary>
        public bool NeedPreload
        {
            get { return true; }
        }
        /// <summary>
        /// renga is the raw COM application and rengaApp is the wrapper built from it at the end of
        /// Open. Methods here use one or the other, so both must refer to the same instance.
        /// </summary>
        global::Renga.Application renga;
        RengaApplication rengaApp;
        /// <summary>
        /// Recorded by Open and read by Close to decide whether the Renga session has to be shut
        /// down.
        /// </summary>
        private OpenMode openMode;
        /// <summary>
        /// Опрос запущенных Ренга. Найденный список занести в единую структуру
        /// </summary>
        /// <returns></returns>
        public List<string> Preload()
        {
            // Each entry has the form "handle|filePath", for example "12345|house.rnp". The part
            // before the bar is the number Open converts with Convert.ToInt64 in Process mode.
            List<Process> list_instances = GetProcessList();
            List<string> procs = new List<string>(list_instances.Count());
            foreach (Process p in list_instances)
            {
                procs.Add(p.handle + "|" + p.filePath);

            }
            return procs;
        }

        /// <summary>
        /// Type strings listed here are skipped by GatherModelData, so such objects get no entry in
        /// meta.meshes.
        /// </summary>
        private readonly List<string> ignoreType = new List<string> { "line3d" };

        /// <summary>
        /// Style lookup built from the connected project. GetStyle, GetLayeredMaterialProperties
        /// and GatherRouteData read it, so it has to be built first, either by LoadModel or by
        /// GetMeshesWithParamById with withStyles set.
        /// </summary>
        DictionaryStyles DictionaryStyles { get; set; }

        #region LoadModel
        /// <summary>
        /// model collects raw export geometry, one Mesh per exported mesh, so several entries can
        /// share one object id. meta holds one annotated Mesh per model object and is the instance
        /// LoadModel returns. Both are created once and refilled on every load.
        /// </summary>
        readonly Model model;
        readonly Model meta;

        public App()
        {
            Name = "Renga";
            model = new Model();
            meta = new Model();
        }
        public string GetProjectName()
        {
            return rengaApp?.Project?.FilePath;
        }
        /// <summary>
        /// The order of steps matters. Materials are loaded before the geometry pass because
        /// GatherGridMaterial adds to meta.materials, both gather passes must finish before
        /// MergedData joins them, and the styles must exist before GatherModelData calls AdaptObj.
        /// </summary>
        public Model LoadModel(CancellationToken? token, Action upd)
        {
            // Every container is cleared first, because the same meta and model instances are
            // reused. Without this, a second load would duplicate meshes, levels, materials and
            // grids.
            meta.meshes.Clear();
            meta.levels.Clear();
            meta.materials.materials.Clear();
            model.meshes.Clear();
            // Needs renga set by Open with a project loaded; a null Project throws at this point.
            meta.source = renga.Project.FilePath;
            // Rebuilt on each load so that style lookups reflect the project as it is now.
            this.DictionaryStyles = new DictionaryStyles(renga, token);
            meta.materials.AddRange(GetAllMaterials(token));
            GatherExportData(token, null);
            GatherModelData(token, null);
            MergedData();
            // The name is derived from the project path, for example "house" for a path ending in
            // house.rnp. Open cleared it earlier.
            meta.name = System.IO.Path.GetFileNameWithoutExtension(GetProjectName());

            return meta;
        }
        void InfoAdd(int margin, string text)
        {
            // Indents the debug line by three spaces per margin level, so margin 2 gives six
            // leading spaces, and builds a readable tree in the log.
            logger.Debug(new string(' ', margin * 3) + text);
        }
        #endregion

        #region Операции открытия NewOpenClose

        /// <summary>
        /// Connects renga according to param.Mode. Any exception, including the explicit connection
        /// failures, is logged and turns into false, and in that case openMode and rengaApp keep
        /// their previous values.
        /// </summary>
        public bool Open(OpenParam param)
        {
            try
            {
                switch (param.Mode)
                {
                    // В этом режиме главный объект Renga. Его handle пришел извне через параметр param.
                    // обработка запуска через Add In
                    case OpenMode.Process:
                        // param.Param carries the window handle, for example the first part of a
                        // Preload entry, and Convert.ToInt64 accepts both a number and a numeric
                        // string.
                        renga = GetInstance(Convert.ToInt64(param.Param));
                        if (renga == null)
                        {
                            throw new Exception("Ошибка подключения к процессу Renga");
                        }
                        break;
                    case OpenMode.File:
                        string filepath = (string)param.Param;
                        // Starts a new, invisible Renga process that this class owns. Close later
                        // quits it because the mode is File.
                        renga = new global::Renga.Application { Visible = false };
                        // A non-zero result from OpenProject counts as failure. The Renga process
                        // started just above is quit before throwing, so it does not stay running
                        // in the background.
                        if (renga.OpenProject(filepath) != 0)
                        {
                            renga.Quit();
                            throw new Exception("Ошибка открытия файла проекта Renga");
                        }
                        break;
                    case OpenMode.None_UI_Mode:
                    case OpenMode.Auto:
                    case OpenMode.Full:
                    case OpenMode.AppFromPluginLib:
                    case OpenMode.LocalAttach:
                    case OpenMode.Modules:
                    case OpenMode.Renga:
                    case OpenMode.Unknown:
                    case OpenMode.BRIDGE:
                    case OpenMode.Plugin:
                        // In these modes the caller passes the Application object itself. A value
                        // of another type becomes null through the as cast without an exception,
                        // and Open still returns true.
                        renga = param.Param as global::Renga.Application;
                        break;
                    // renga keeps whatever value it already had, and the method continues as a
                    // successful open.
                    case OpenMode.ProcessByFile:
                        break;
                    default: return false;
                }
                openMode = param.Mode;
            }
            catch (Exception m)
            {
                logger.Error(m);
                return false;
            }

            string filePath = "";
            if (meta != null)
            {
                // meta.source and meta.name are reset to empty here. GetFileNameWithoutExtension
                // of an empty string is empty, and LoadModel fills in the real values later.
                meta.source = filePath;
                meta.name = System.IO.Path.GetFileNameWithoutExtension(filePath);
            }
            // Every call that goes through rengaApp, such as GetVersion, GetProjectName and the
            // gather passes, depends on this wrapper being built from the current renga.
            rengaApp = new RengaApplication(renga);
            return true;
        }
        public void Close()
        {
            // A Renga that Open started itself (File mode) gets its project closed and the
            // application quit. An attached Process-mode instance is only dereferenced, so the
            // user's Renga keeps running. Other modes leave renga untouched.
            switch (openMode)
            {
                case OpenMode.File:
                    // закрываем проект
                    renga.CloseProject(true);
                    // закрываем Renga
                    renga.Quit();
                    break;
                case OpenMode.Process:
                    renga = null;
                    break;

            }
            openMode = OpenMode.Close;
        }
        #endregion

        #region Объединение 2-х таблиц
        /// <summary>
        /// Добавляем грани из model в метаданные 
        /// </summary>
        private void MergedData()
        {
            // For each meta mesh with a non-zero id, every model mesh with that id contributes all
            // of its grids. For example, object 42 exported as two meshes with 3 and 1 grids ends
            // with 4 grids. Meshes with id 0 get no geometry.
            for (int i = 0; i < meta.meshes.Count; i++)
            {
                int id = meta.meshes[i].id;
                if (id != 0)
                {
                    // A linear scan of model.meshes for each meta mesh, so the cost grows with the
                    // product of the two counts.
                    var objs = model.meshes
                    .FindAll(x => x.id == id);
                    foreach (var obj in objs)
                    {
                        int gridsCount = obj.grids.Count();
                        for (int k = 0; k < gridsCount; k++)
                        {
                            meta.meshes[i].grids.Add(obj.grids[k]);
                        }
                    }
                }

            }
        }
        #endregion

        #region Методы для получения информации о петриках

        /// <summary>
        /// Вытаскивание данных о стили из mo
        /// </summary>
        /// <param name="mo"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private StyleEntity GetStyle(IModelObject mo, string type)
        {
            // Finds the object's style entity: Helper maps the type string to the GUID of its
            // style parameter, the parameter's value is the style id, and that id is looked up in
            // the DictionaryStyles collection for the type. A missing container, GUID, parameter
            // or collection gives null.
            IParameterContainer pc = mo.GetParameters();
            ParameterCollection pColl = null;
            if (pc != null)
            {
                pColl = new ParameterCollection(pc);
            }
            // если контейнер содержит параметры
            if (pColl != null)
            {
                Guid? guid = Helper.GetGuidByType(type);
                Param param = null;
                if (guid != null)
                {
                    // param.Value is later cast to int, so the style parameter has to hold a boxed
                    // int.
                    param = pColl.GetParameter((Guid)guid);
                }
                if (param != null)
                {
                    EntityCollection entities = DictionaryStyles.GetStyle(type);
                    if (entities != null)
                    {
                        // Where never returns null. The Count check is what tells whether a style
                        // with this id exists, and the first match wins.
                        var styleFiltered = entities.GetEntities().Where(p => p.Key == (int)param.Value);
                        if (styleFiltered != null && styleFiltered.Count() > 0)
                        {
                            return styleFiltered.First().Value;
                        }
                    }
                }
            }
            return null;

        }

        private List<Property> GetProperties(IModelObject mo)
        {
            // Returns null, not an empty list, when the object has no property container.
            List<Property> properties = null;

            IPropertyContainer pc = mo.GetProperties();
            if (pc != null)
            {
                PropertyCollection pColl = new PropertyCollection(pc);
                properties = pColl.Properties;
            }
            return properties;
        }

        private List<Param> GetParameters(IModelObject mo)
        {
            // Returns null, not an empty list, when the object has no parameter container.
            List<Param> parameters = null;

            IParameterContainer pc = mo.GetParameters();
            if (pc != null)
            {
                ParameterCollection pColl = new ParameterCollection(pc);
                parameters = pColl.Parameters;
            }
            return parameters;
        }

        List<Property> GetQuantities(IModelObject mo)
        {
            List<Property> properties = null;

            IPropertyContainer pc = mo.GetProperties();
            if (pc != null)
            {
                PropertyCollection pColl = new PropertyCollection(pc);
                properties = pColl.Properties;
            }
            return properties;
        }
        private List<Velveren.Geometry.Property> GetLayeredMaterialProperties(IModelObject mo)
        {
            // Returns an empty list when the object has no layered material. Otherwise it holds
            // one entry per layer that has a material (material name as Name, material id as
            // Value), followed by every property of the matching layered-material style.
            List<Velveren.Geometry.Property> properties = new List<Velveren.Geometry.Property>();
            var objectWithLayeredMaterial = new ObjectWithLayeredMaterial(mo as IObjectWithLayeredMaterial);
            if (objectWithLayeredMaterial.HasLayeredMaterial)
            {
                var materialManager = new LayeredMaterialManager(renga.Project.LayeredMaterialManager);
                var lm = materialManager.GetLayeredMaterial(objectWithLayeredMaterial.LayeredMaterialId);
                // The style is matched on the layered material's LayeredMaterialIdGroupPairId key,
                // not on its plain id.
                var styleFiltered = DictionaryStyles.GetStyle("layeredmaterials").GetEntities().Where(p => p.Key == lm.LayeredMaterialIdGroupPairId);
                foreach (var layer in lm.Layers)
                {
                    if (layer.Material.HasMaterial())
                    {
                        properties.Add(new Velveren.Geometry.Property { Name = layer.Material.Name, Value = layer.Material.Id, Source = "layeredmaterial" });
                    }
                }
                // First throws InvalidOperationException when no layered-material style has that
                // key, and the exception propagates to the caller of AdaptObj.
                foreach (var item in styleFiltered.First().Value.Properties.Properties)
                {
                    properties.Add(new Velveren.Geometry.Property { Name = item.Name, Value = item.Value, Source = "layeredmaterialstyle" });
                }

            }

            return properties;

        }

        /// <summary>
        /// Функция возвращает materialId из модели обьекта, если он есть
        /// </summary>
        /// <param name="mo"></param>
        /// <returns></returns>
        private int GetBaseMaterialId(IModelObject mo)
        {
            // Returns the id of a single material when the object has one, otherwise the material
            // of the base layer of its layered material, otherwise 0. Any exception is logged and
            // also gives 0, which AdaptObj treats as "no material" before falling back to the
            // style.
            try
            {
                var objectWithMaterial = mo as IObjectWithMaterial;
                if (objectWithMaterial != null && objectWithMaterial.HasMaterial())
                {
                    return objectWithMaterial.MaterialId;
                }
                var objectWithLayeredMaterial = mo as IObjectWithLayeredMaterial;
                if (objectWithLayeredMaterial != null && objectWithLayeredMaterial.HasLayeredMaterial())
                {
                    var layeredMaterialManager = renga.Project.LayeredMaterialManager;
                    var lm = layeredMaterialManager.GetLayeredMaterial(objectWithLayeredMaterial.LayeredMaterialId);
                    // BaseLayerIndex comes from the layered material definition, but the layer is
                    // read from the object's own layer collection at that index.
                    int baseMaterialIndex = lm.BaseLayerIndex;
                    var layers = objectWithLayeredMaterial.GetLayers();
                    var baseMaterial = layers.Get(baseMaterialIndex);
                    return baseMaterial.MaterialId;
                }
                return 0;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Ошиюка определения базового материала у элемента: {mo.Id} {mo.Name}");
                return 0;
            }
        }
        #endregion

        #region Адаптирование меша и его св-в

        /// <summary>
        /// Fills the given mesh in place and returns the same instance: route endpoints for route
        /// objects, ports, one merged property list, material id, identity fields and level id. The
        /// properties from all sources are merged by name, and a later source overrides an earlier
        /// one whenever the later value is not empty.
        /// </summary>
        private Mesh AdaptObj(IModelObject mo, Mesh mesh, string type)
        {
            logger.Debug($"Адаптирование меша: {mesh.id} {type}");
            // Only objects that expose IRouteParams get a Route. It holds the endpoint object ids,
            // the system style, the port indexes, the unique id and, when a contour exists, its
            // begin and end points converted to float coordinates.
            if (mo is IRouteParams ir)
            {
                logger.Debug($"Найден маршрут: {mesh.id} {type}");
                var points = ir.GetContour();
                Route route = new Route
                {
                    SourceId = ir.SourceModelObjectId,
                    TargetId = ir.TargetModelObjectId,
                    Style = ir.SystemStyleId,
                    SourcePortIndex = ir.SourcePortIndex,
                    TargetPortIndex = ir.TargetPortIndex,
                    UId = mo.UniqueId

                };
                if (points != null)
                {
                    global::Renga.Point3D bp = points.GetBeginPoint();
                    global::Renga.Point3D ep = points.GetEndPoint();
                    route.Source3D = new Velveren.Geometry.Point3D((float)bp.X, (float)bp.Y, (float)bp.Z);
                    route.Target3D = new Velveren.Geometry.Point3D((float)ep.X, (float)ep.Y, (float)ep.Z);
                }
                mesh.route = route;
            }
            // Port extraction is wrapped on its own, so a failure there only logs a warning and
            // the rest of the mesh is still filled.
            try
            {
                var objectWithPorts = mo as IObjectWithPorts;
                if (objectWithPorts != null)
                {
                    ObjectWithPorts objectWithPorts1 = new ObjectWithPorts(objectWithPorts);
                    mesh.ports.AddRange(objectWithPorts1.Ports);

                    logger.Debug($"Определено {mesh.ports.Count} портов");
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Ошибка определения порта");
            }
            // здесь должны быть параметры, свойства и квантификации
            // перезаписали metaobject, втыкаем свойства и параметры внутрь меша

            logger.Debug("Чтение свойств обьекта");
            var properties = GetProperties(mo);
            logger.Debug("Чтение параметров обьекта");
            List<Param> parameters = GetParameters(mo);

            logger.Debug("Чтение стилей обьекта");
            var style = GetStyle(mo, type);

            logger.Debug("Чтение layeredmaterila обьекта");
            var props = GetLayeredMaterialProperties(mo);

            logger.Debug("Чтение количеств и размеров");
            // Quantities are read from the separate quantity container, not from properties.
            var qtys = new QuantityCollection(mo.GetQuantities());

            // слить все проперти вместе
            List<Velveren.Geometry.Property> mergedprops = new List<Velveren.Geometry.Property>();
            // Merge rule by name. A null value or a string "", "-", " " or "null" counts as empty.
            // An existing name with a non-empty new value is replaced, taking the new Source and
            // Id; an existing name with an empty value keeps the old entry; a new name is always
            // added, even with a null value.
            void addParam(Velveren.Geometry.Property prop)
            {
                object val = null;
                if (prop.Value is string s && (s == "" || s == "-" || s == " " || s == "null"))
                {
                    // skip
                }
                else if (prop.Value != null)
                {
                    val = prop.Value;
                }

                // Counts existing entries with the same name. Replacement removes all of them, so
                // the list ends with exactly one entry for that name.
                if (mergedprops.Where(ov => ov.Name == prop.Name).ToList().Count > 0)
                {
                    // если уже имя есть, а значение новое не нул, то перезапись
                    if (val != null)
                    {
                        mergedprops.RemoveAll(ov => ov.Name == prop.Name);
                        var apr = new Velveren.Geometry.Property { Name = prop.Name, Value = val, Source = prop.Source, Id = prop.Id };
                        mergedprops.Add(apr);
                    }
                    else
                    {
                        // skip
                    }
                }
                else
                {
                    // добавим если нет
                    mergedprops.Add(new Velveren.Geometry.Property { Id = prop.Id, Name = prop.Name, Value = val, Source = prop.Source });
                }

            }

            // Sources are fed in a fixed order (layered material, style parameters, style
            // properties, quantities, properties, parameters), so the object's own parameters win.
            // For example, style Height=3000 followed by property Height="-" keeps 3000, and a
            // later parameter Height=3200 sets 3200.
            foreach (var p in props)
            {
                // Every entry from GetLayeredMaterialProperties, including the ones tagged
                // layeredmaterialstyle, is re-tagged layeredmaterial at this point.
                addParam(new Velveren.Geometry.Property { Id = p.Id, Name = p.Name, Value = p.Value, Source = "layeredmaterial" });
            }

            if (style != null)
            {
                if (style.Parameters != null && style.Parameters.Parameters != null)
                {
                    foreach (var param in style.Parameters.Parameters)
                    {
                        addParam(new Velveren.Geometry.Property { Id = param.Guid, Name = param.Name, Value = param.Value, Source = "style.parameters" });

                    }
                }
                if (style.Properties != null && style.Properties.Properties != null)
                {
                    foreach (var param in style.Properties.Properties)
                    {
                        addParam(new Velveren.Geometry.Property { Id = param.Guid, Name = param.Name, Value = param.Value, Source = "style.properties" });
                    }
                }

            }
            foreach (var q in qtys.GetQuantities())
            {
                addParam(new Velveren.Geometry.Property { Id = q.Id, Name = q.Name, Value = q.Value, Source = "quantities" });
            }
            foreach (var prop in properties)
            {
                addParam(new Velveren.Geometry.Property { Id = prop.Guid, Name = prop.Name, Value = prop.Value, Source = "properties" });
            }
            foreach (var param in parameters)
            {
                addParam(new Velveren.Geometry.Property { Id = param.Guid, Name = param.Name, Value = param.Value, Source = "parameters" });
            }

            // The merged list replaces any properties the mesh held before this call.
            mesh.properties = mergedprops;
            mesh.materialId = GetBaseMaterialId(mo);
            // When the object has no own or base-layer material, the material id comes from the
            // style's MaterialStyleId parameter, or 0 if the style lacks it.
            if (mesh.materialId == 0 && style != null)
            {
                mesh.materialId = (style.Parameters.GetParameter(global::Renga.ParameterIds.MaterialStyleId) != null) ?
                    (int)style.Parameters.GetParameter(global::Renga.ParameterIds.MaterialStyleId).Value : 0;
            }

            // The identity fields are set after the merge from the model object itself, so they
            // override whatever the caller put into the mesh.
            mesh.type = type;
            mesh.name = mo.Name;
            mesh.id = mo.Id;
            mesh.uid = mo.UniqueId;
            // Objects that implement ILevelObject give their level directly. For the rest, a
            // merged property named LevelId is used, and its value has to be a boxed int for the
            // cast to succeed.
            if (mo is ILevelObject ilevelObject)
            {
                mesh.levelId = ilevelObject.LevelId;
            }
            else
            {
                // получение levelId для общего случая
                var filtedp = mesh.properties.Where(p => p.Name == "LevelId");
                if (filtedp.Any())
                {
                    var levelIdKV = filtedp.First();
                    mesh.levelId = (int)levelIdKV.Value;
                }
            }
            InfoAdd(0, "Object type: " + mesh.type + ", Name " + mo.Name);
            return mesh;
        }
        #endregion

        #region Process data

        /// <summary>
        /// Collects lightweight meshes for electrical and route-related object types into
        /// meta.meshes, and attaches route data to route objects. Objects of any type not listed
        /// below stay "unknow" and are not added.
        /// </summary>
        private void GatherRouteData(CancellationToken? token)
        {
            logger.Info("Сбор структуры сети");
            IModelObjectCollection moc = renga?.Project?.Model.GetObjects();
            try
            {
                for (int i = 0; i < moc.Count; i++)
                {
                    // A null token means no cancellation. The cancellation exception is caught by
                    // the outer handler, which ends the scan with a warning.
                    if (token != null) token?.ThrowIfCancellationRequested();
                    IModelObject mo = moc.GetByIndex(i);
                    var type_guid = mo.ObjectType;
                    var mesh = new Mesh();
                    string type_string = "unknow";
                    if (type_guid == ObjectTypes.ElectricDistributionBoard)
                    {
                        type_string = "electric distribution board";
                    }
                    else if (type_guid == ObjectTypes.Route)
                    {
                        type_string = "route";
                    }
                    else if (type_guid == ObjectTypes.LineElectricalCircuit)
                    {
                        type_string = "line electrical circuit";
                    }
                    else if (type_guid == ObjectTypes.LightingFixture)
                    {
                        type_string = "light fixture";
                    }
                    else if (type_guid == ObjectTypes.Line3D)
                    {
                        type_string = "line3d";
                    }
                    else if (type_guid == ObjectTypes.WiringAccessory)
                    {
                        type_string = "wiring accessory";
                    }
                    else if (type_guid == ObjectTypes.AssemblyInstance)
                    {
                        type_string = "assembly";
                    }
                    else if (type_guid == ObjectTypes.Element)
                    {
                        type_string = "element";
                    }

                    mesh.type = type_string;
                    mesh.name = mo.Name;
                    mesh.id = mo.Id;
                    mesh.uid = mo.UniqueId;

                    try
                    {
                        // Route details go through the system style. If the style or its parameter
                        // is missing, the exception is caught for this object only, and because
                        // Add comes after, the object is not added.
                        if (type_string != "unknow")
                        {
                            if (mo is IRouteParams ir)
                            {
                                logger.Debug($"Найден маршрут: {mesh.id} {type_string}");
                                DictionaryStyles.GetStyle("system").GetEntities()
                                    .TryGetValue(ir.SystemStyleId, out var s);
                                // The route name is taken from the system style's parameter with
                                // this fixed GUID, converted to a string.
                                Param pn = s.Parameters.Parameters.Find(p => p.Guid ==
                                            new Guid("7b57355d-ed38-4ad3-91db-ab538a9c1d98"));
                                Route route = new Route
                                {
                                    SourceId = ir.SourceModelObjectId,
                                    TargetId = ir.TargetModelObjectId,
                                    Style = ir.SystemStyleId,
                                    Name = pn.Value.ToString()
                                };

                                mesh.route = route;
                            }
                            meta.meshes.Add(mesh);
                        }

                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Ошибка сбора информации по маршруту");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure outside the per-object block, such as a missing project or a
                // cancellation, ends the whole scan with only a warning.
                logger.Warn(ex.Message);
            }

            logger.Info("Сбор структуры сети завершен");

        }

        /// <summary>
        /// Builds meta.meshes and meta.levels from every model object. Levels are handled inline,
        /// all other objects are typed by Helper, ignored types are dropped, and known types are
        /// filled by AdaptObj.
        /// </summary>
        private void GatherModelData(CancellationToken? token, Action upd)
        {
            logger.Info("Сбор метаданных начат");
            try
            {
                
                // модель - объекты, которые можно трогать
                IModelObjectCollection moc = rengaApp?.Project?.Model.GetObjects();
                // moc is null when rengaApp or its project is missing. The resulting exception is
                // caught below, so meta stays empty apart from the earlier passes.
                int count = moc.Count;
                for (int i = 0; i < count; i++)
                {
                    // A cancellation is caught by the outer handler, so objects after that point
                    // are simply not collected and LoadModel still continues to MergedData.
                    if (token != null) token?.ThrowIfCancellationRequested();
                    IModelObject mo = moc.GetByIndex(i);
                    var type_guid = mo.ObjectType;
                    var mesh = new Mesh();
                    string type_string = "unknow";
                    if (type_guid == ObjectTypes.Level)
                    {
                        // Level objects become both a mesh of type "level" carrying an Elevation
                        // property and an entry in meta.levels, where the elevation is narrowed to
                        // float in H.
                        ILevel level = (ILevel)mo;
                        mesh.type = "level";
                        type_string = "level";
                        mesh.name = level.LevelName;
                        mesh.id = mo.Id;
                        mesh.uid = mo.UniqueId;
                        if (mesh.properties == null)
                        {
                            mesh.properties = new List<Velveren.Geometry.Property>();
                        }
                        mesh.properties.Add(new Velveren.Geometry.Property { Id = new Guid(), Name = "Elevation", Source = "ILevel", Value = level.Elevation });
                        InfoAdd(0, $"Level {mo.Id} {mo.Name} {level.LevelName} {level.Elevation}");
                        meta.levels.Add(new Level { Id = mo.Id, H = (float)level.Elevation, Name = level.LevelName });

                    }

                    else
                    {
                        type_string = Helper.GetTypeOfModelObject(mo);
                    }

                    // This check runs after a level mesh has been built, so only non-level type
                    // strings can be filtered out here.
                    if (ignoreType.Contains(type_string))
                    {
                        continue;
                    }

                    try
                    {

                        // Both "unknow" and "unknow at all" from Helper mean an unrecognised type,
                        // and such objects are not added.
                        if (type_string != "unknow at all"
                           && type_string != "unknow")
                        {
                            // если удалось обработать меш, то считаем что это значимый меш и имя можно не проверять
                            if (mesh.type != "level")
                            {
                                AdaptObj(mo, mesh, type_string);
                            }
                            meta.meshes.Add(mesh);

                        }

                    }
                    catch (Exception ex)
                    {
                        // The error is logged and rethrown to the outer catch, which stops the
                        // loop, so objects after the failing one get no metadata.
                        logger.Error("Ошибка сбора информации по мешу: " + ex.Message);
                        throw ex;
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Ошибка сбора метаданных");
            }

            logger.Info("Сбор метаданных завершен");
        }

        private void GatherExportData(CancellationToken? token, Action upd)
        {
            // eObjs is null when rengaApp or its project is missing. The failure is then logged by
            // the catch below, and the code still reaches GatherGridMaterial.
            IExportedObject3DCollection eObjs = rengaApp?.Project?.DataExporter.GetObjects3D();
            try
            {
                logger.Info("Сбор геометрии начат");
                InfoAdd(0, "Exported objects:");
                int eObjsCount = eObjs.Count;
                for (int i = 0; i < eObjsCount; i++)
                {
                    // One exported 3D object at a time. Cancellation is checked only after each
                    // object has been collected.
                    GatherExportData(eObjs.Get(i));
                    if (token != null) token?.ThrowIfCancellationRequested();
                }
                logger.Info("Сбор геометрии закончен");

            }
            catch (Exception x)
            {
                // This also catches a cancellation, so collection stops quietly and the
                // grid-material pass below still runs.
                logger.Error(x, "Ошибка при сборе геометрии");
            }

            // Material grids are stored separately in meta.temp; they do not go into the
            // per-object meshes.
            List<Grid> gridMaterial = GatherGridMaterial(rengaApp?.Project?.DataExporter);
            meta.temp = gridMaterial;
        }

        private List<Grid> GatherGridMaterial(IDataExporter de)
        {
            List<Grid> grids = new List<Grid>();
            // Each grid in the exporter's material-grid collection becomes one Grid whose material
            // is rebuilt from the colour alone, with Id 0 and an empty name.
            IGridWithMaterialCollection gridWithMaterialCollection = de.GetGrids();
            int gridWithMaterialCollectionCount = gridWithMaterialCollection.Count;
            for (int i = 0; i < gridWithMaterialCollectionCount; i++)
            {
                Grid grid = new Grid();
                grid.triangles = new List<Triangle>();

                IGridWithMaterial gridWithMaterial = gridWithMaterialCollection.Get(i);
                global::Renga.Color color = gridWithMaterial.Material.Color;
                Velveren.Geometry.Material material = new Velveren.Geometry.Material
                {
                    Diffuse = new Velveren.Geometry.Color
                    {
                        Alpha = color.Alpha,
                        Red = color.Red,
                        Blue = color.Blue,
                        Green = color.Green,
                    },
                    Id = 0,
                    Name = ""
                };
                // The id returned by SafeAdd is what links the grid to its entry in
                // meta.materials.
                int materialId = meta.materials.SafeAdd(material);
                grid.materialId = materialId;

                // Получаем вершины поверхности
                List<Triangle> Triangles = GatherTriangles(gridWithMaterial.Grid);
                grid.triangles.AddRange(Triangles);
                grids.Add(grid);
            }
            return grids;
        }

        private void GatherExportData(IExportedObject3D object3D)
        {
            try
            {
                int objId = object3D.ModelObjectId;
                // model.name is overwritten for every exported object, so after the loop it holds
                // the id of the last object.
                model.name = objId.ToString();
                InfoAdd(0, $"Object(ID): {objId}");
                for (int j = 0; j < object3D.MeshCount; j++)
                {
                    // Each mesh of the object is passed on with the object's type GUID and id, so
                    // the grids can be labelled and later matched by MergedData.
                    GatherExportData(object3D.GetMesh(j), object3D.ModelObjectType, object3D.ModelObjectId);
                }
            }
            catch (Exception x)
            {
                logger.Error(x, "Ошибка при сборке геометрии");
            }


        }



        private void GatherExportData(IMesh mesh, Guid objectTypeGuid, int objectId)
        {
            string meshType = Helper.GetMeshTypeByGuid(mesh.MeshType);
            InfoAdd(0, $"Mesh: type - {meshType}");
        
            // One model Mesh per exported mesh, named after the mesh type and carrying the owning
            // object's id. An object with several meshes therefore yields several entries with the
            // same id.
            Mesh m = new Mesh { name = meshType, id = objectId };

            model.meshes.Add(m);
            for (int k = 0; k < mesh.GridCount; k++)
            {
                GatherExportData(m, mesh.GetGrid(k), objectTypeGuid);
            }
        }

        private void GatherExportData(Mesh mesh, IGrid grid, Guid objectTypeGuid)
        {
            // Helper returns a pair: index 0 is the object type label and index 1 is the grid type
            // label. The code assumes at least two elements.
            string[] grids = Helper.GetyGridTypeById(grid.GridType, objectTypeGuid);
            string objectType = grids[0];
            string gridType = grids[1];
            InfoAdd(2, $"{objectType} -> {gridType}");
            mesh.grids.Add(new Grid { objectType = objectType, gridType = gridType, triangles = GatherTriangles(grid) });

        }

        private List<Triangle> GatherTriangles(IGrid grid)
        {
            // Resolves each triangle's vertex indices V0, V1 and V2 to coordinates, so the result
            // is an unindexed triangle list in which shared vertices are repeated. For example, a
            // quad grid with 4 vertices and 2 triangles gives 6 points.
            int triangleCount = grid.TriangleCount;
            List<Triangle> Triangles = new List<Triangle>(triangleCount);

            for (int j = 0; j < triangleCount; j++)
            {
                // Получаем треугольник из поверхности
                global::Renga.Triangle triangle = grid.GetTriangle(j);

                // Получаем вершины треугольника по индексам
                FloatPoint3D vertex1 = grid.GetVertex((int)triangle.V0);
                FloatPoint3D vertex2 = grid.GetVertex((int)triangle.V1);
                FloatPoint3D vertex3 = grid.GetVertex((int)triangle.V2);

                // Создаем новый треугольник из полученных вершин
                Triangle newTriangle = new Velveren.Geometry.Triangle(

                    new Velveren.Geometry.Point3D(vertex1.X, vertex1.Y, vertex1.Z),
                    new Velveren.Geometry.Point3D(vertex2.X, vertex2.Y, vertex2.Z),
                    new Velveren.Geometry.Point3D(vertex3.X, vertex3.Y, vertex3.Z));

                Triangles.Add(newTriangle);
                if (j == 0) InfoAdd(3, "triangle_count: " + triangleCount);
                // Every triangle is written at debug level, so large models produce very long logs
                // when debug logging is on.
                InfoAdd(3, "triangle_" + j + newTriangle.ToString());
            }
            return Triangles;
        }

        private void GatherNormals(IGrid grid)
        {
            // Writes the normals into the last grid of the last mesh in model, so it is only
            // correct right after that grid has been appended.
            int normalCount = grid.NormalCount;
            List<Point3D> normals = new List<Point3D>(normalCount);
            for (int j = 0; j < normalCount; j++)
            {
                FloatVector3D normal = grid.GetNormal(j);
                normals.Add(new Point3D(normal.X, normal.Y, normal.Z));
            }
            model.meshes.Last().grids.Last().normals = normals;
        }

        private void GatherVertices(IGrid grid)
        {
            // Like GatherNormals, the result goes to the most recently appended grid in model.
            int vertexCount = grid.VertexCount;
            List<Point3D> vertices = new List<Point3D>(vertexCount);
            for (int j = 0; j < vertexCount; j++)
            {
                FloatPoint3D vertex = grid.GetVertex(j);
                vertices.Add(new Point3D(vertex.X, vertex.Y, vertex.Z));
            }
            model.meshes.Last().grids.Last().vertices = vertices;
        }
        #endregion
        public List<Velveren.Geometry.Material> GetAllMaterials(CancellationToken? token)
        {
            // Builds one Geometry.Material for each material id in the project, keeping Renga's
            // id, name and colour, so that meta material ids match object material ids.
            logger.Info("Загрузка материалов начата");
            // логика : получить автономные материалы, получить все LayeredMaterial и отыскать в них материалы описания
            IEntityCollection materials = renga.Project.Materials;
            IMaterialManager materialManager = renga.Project.MaterialManager;

            List<Velveren.Geometry.Material> material1s = new List<Velveren.Geometry.Material>();
            Array ids = materials.GetIds();

            // An exception, including a cancellation, is logged and the materials collected so far
            // are returned, so LoadModel continues with a partial list.
            try
            {
                foreach (int id in ids)
                {
                    if (token != null) token?.ThrowIfCancellationRequested();
                    IMaterial sourceMaterial = materialManager.GetMaterial(id);
                    global::Renga.Color color = sourceMaterial.Color;
                    material1s.Add(
                        new Geometry.Material
                        {
                            Id = id,
                            Name = sourceMaterial.Name,
                            Diffuse = new Geometry.Color { Red = color.Red, Green = color.Green, Blue = color.Blue, Alpha = color.Alpha }
                        });
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка при сборе материалов");
            }

            logger.Info("Загрузка материалов завершена");

            return material1s;
        }
        #region Выделение обЪектов
        /// <summary>
        /// The last known Renga selection, updated by SelectObject and by SelectionAction when
        /// Renga reports a change.
        /// </summary>
        public List<int> current_selection;
        #endregion

        #region Эвент обработки выбора обьетков в Ренга
        public bool SelectObject(List<int> ids)
        {
            try
            {
                // Sets Renga's selection first. current_selection is updated only if that call
                // succeeds, and it then stores the caller's own list instance.
                renga.Selection.SetSelectedObjects(ids.ToArray());
                current_selection = ids;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка выбора обьектов в Ренга");
                return false;
            }
        }
        /// <summary>
        /// Устанаавливает Метод ловушку фиксации выбора обьекта в Ренга
        /// </summary>
        /// <param name="eh"></param>
        public void InitHook(EventHandler eh)
        {
            // Subscribes SelectionAction first and then the optional caller handler to a new
            // selection event source. Without a connected renga, or when it has no Selection
            // object, nothing is subscribed.
            logger.Debug("Установка ловушки для события выделения в Ренга.");
            try
            {
                {
                    if (renga != null)
                    {
                        ISelection selection = renga.Selection;
                        if (selection != null)
                        {
                            eventSelection = new SelectionEventSource(selection);
                            eventSelection.ModelSelectionChanged += SelectionAction;
                            if (eh != null)
                            {
                                eventSelection.ModelSelectionChanged += eh;
                            }
                        }
                    }
                    else
                    {
                        logger.Warn("Невозможно захватить выделенные обьекты, нет подключения к Renga");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка установки ловушки для события выделения в Ренга");
            }
        }
        public void DisposeHook()
        {
            logger.Debug("Снятие ловушки для события выделения в Ренга");
            try
            {
                // Disposes whichever event source InitHook created last. Failures are only logged.
                eventSelection?.Dispose();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка снятия ловушки для события выделения в Ренга");
            }

        }
        public void SelectionAction(object sender, EventArgs args)
        {
            // Refreshes current_selection from Renga's selected object ids, but only while a
            // project is open. Errors are logged, and the previous selection is kept.
            logger.Debug("Обработчик #1 события выделения в Ренга");
            try
            {
                var prp = renga.Project;
                if (prp != null)
                {
                    ISelection s = renga.Selection;
                    // GetSelectedObjects returns an Array, and the cast assumes it holds int
                    // elements.
                    current_selection = ((int[])s.GetSelectedObjects()).ToList();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка обработки события выделения в Ренга");
            }
        }
        #endregion
        #region Методы обработки маршрутов
        /// <summary>
        /// Получить маршрут
        /// </summary>
        /// <param name="styleIds">список фильтрации маршрутов по стилям маршрутов</param>
        /// <param name="meshes">список фильтрации по выбранным модели </param>
        /// <returns></returns>
        public virtual List<Route> GetRoutes(List<int> styleIds, List<Mesh> meshes = null)
        {
            // Two sources of routes. With meshes null, every model object of type "route" in the
            // project is read; otherwise meshes of type "route" are used through their prepared
            // route field. A null styleIds keeps every route, while for example {5} keeps only
            // routes whose Style is 5.
            List<Route> routes = new List<Route>();
            if (meshes == null)
            {
                // все маршруты
                IModelObjectCollection moc = renga.Project.Model.GetObjects();
                int mocCount = moc.Count;
                for (int i = 0; i < mocCount; i++)
                {
                    var mo = moc.GetByIndex(i);
                    var typeMO = Helper.GetTypeOfModelObject(mo);
                    if (typeMO == "route")
                    {
                        if (mo is IRouteParams ir)
                        {
                            // Routes built from the project carry MeshId and Name but no UId; the
                            // mesh branch below copies UId from the prepared route.
                            RouteParams irr = new RouteParams(ir);
                            Route route = new Route
                            {
                                MeshId = mo.Id,
                                Name = mo.Name,
                                SourceId = irr.SourceModelObjectId,
                                TargetId = irr.TargetModelObjectId,
                                Style = irr.SystemStyleId,
                                SourcePortIndex = irr.SourcePortIndex,
                                TargetPortIndex = irr.TargetPortIndex
                            };
                            if ((styleIds == null) || styleIds.Contains(route.Style))
                                routes.Add(route);
                        }
                    }
                }
            }
            else
            {
                // This branch reads m.route, so each route mesh must already have it filled, as
                // GetMeshesWithParamById and AdaptObj do.
                foreach (var m in meshes.Where(p => p.type == "route").ToList())
                {
                    //при таком варианте важно, чтобы поля этого класса были адекватными, так как id сохранит в Route,
                    //а остальные поля проигнорирует
                    Route route = new Route
                    {
                        MeshId = m.id,
                        Name = m.name,
                        SourceId = m.route.SourceId,
                        TargetId = m.route.TargetId,
                        Style = m.route.Style,
                        SourcePortIndex = m.route.SourcePortIndex,
                        TargetPortIndex = m.route.TargetPortIndex,
                        UId = m.route.UId,
                    };
                    if ((styleIds == null) || styleIds.Contains(route.Style))
                        routes.Add(route);
                }
            }
            return routes;
        }


        public List<Mesh> GetMeshesByRoute(List<Route> routes)
        {
            // Collects both endpoints of every route and removes duplicates. Routes 1→2 and 2→3
            // give [1, 2, 3]. The meshes are loaded without properties or ports.
            List<int> ids = new List<int>();
            foreach (Route route in routes)
            {
                ids.Add(route.SourceId);
                ids.Add(route.TargetId);
            }
            ids = ids.Distinct().ToList();

            return GetMeshesWithParamById(ids, withPropParam: false);

        }

        /// <summary>
        /// Получение списка маршрутов,  которые приводят к targetId по направлению вверх
        /// </summary>
        /// <param name="routeList"></param>
        /// <param name="targetId"></param>
        /// <returns></returns>
        public List<Route> GetRoutesUp(List<Route> routeList, int targetId)
        {
            // Walks upstream depth-first from targetId: every route ending at the current id is
            // collected, and its source is pushed for the next step. With A:1→2, B:2→3 and C:4→3,
            // target 3 collects B and C, then A.
            Stack<int> stack = new Stack<int>();
            stack.Push(targetId);
            List<Route> rit = new List<Route>();
            while (stack.Count > 0)
            {
                var currentId = stack.Pop();
                var r = routeList.Where(a => a.TargetId == currentId).ToList();
                rit.AddRange(r);
                foreach (var route in r)
                {
                    stack.Push(route.SourceId);
                }
            }

            return rit;
        }

        /// <summary>
        /// Получение списка маршрутов,  которые выходят из sourceId по направлению вниз
        /// </summary>
        /// <param name="routeList"></param>
        /// <param name="sourceId"></param>
        /// <returns></returns>
        public List<Route> GetRoutesDown(List<Route> routeList, int sourceId)
        {
            // The mirror of GetRoutesUp, following sources to targets. With A:1→2, B:2→3 and
            // C:2→4, source 2 collects B and C, and nothing from 3 or 4.
            Stack<int> stack = new Stack<int>();
            stack.Push(sourceId);
            List<Route> rit = new List<Route>();
            while (stack.Count > 0)
            {
                var currentId = stack.Pop();
                var r = routeList.Where(a => a.SourceId == currentId).ToList();
                rit.AddRange(r);
                foreach (var route in r)
                {
                    stack.Push(route.TargetId);
                }
            }
            return rit;
        }
        public List<Route> GetRoutesLine(List<Route> routeList, int Id)
        {

            // Finds the head of the chain above Id and returns everything below the head's target,
            // plus the head route itself. With A:1→2, B:2→3 and C:3→4, Id 3 gives up {B, A}, head
            // A, down from 2 {B, C}, and the result [B, C, A].
            var routesUp = GetRoutesUp(routeList, Id);
            var firstRoute = GetFirstRoute(routesUp);
            // With no route above Id, the line is simply every route downstream of Id.
            if (routesUp.Count == 0) return GetRoutesDown(routeList, Id);
            var routesDown = GetRoutesDown(routeList, firstRoute.TargetId);
            var routeUp = routeList.Where(p => p.TargetId == firstRoute.TargetId && p.SourceId == firstRoute.SourceId)
                        .FirstOrDefault();
            routesDown.Add(routeUp);
            return routesDown;
        }
        #region RemoteRoutes

        /// <summary>
        /// Из списка маршрутов определяем головной маршут (который является началом цепи маршрутов)
        /// </summary>
        /// <param name="routes">Список маршрутов</param>
        /// <returns></returns>
        public Route GetFirstRoute(List<Route> routes)
        {
            // The root is a source id that never appears as a target. The first route leaving it
            // is the head. A result of -1 matches no route, so null is returned then.
            int rootId = MeshIdWithoutParent(routes);
            return routes.Where(p => p.SourceId == rootId).FirstOrDefault();
        }
        /// <summary>
        /// Ищем Id, который не имеет родителя 
        /// </summary>
        /// <param name="routes"></param>
        /// <returns></returns>
        public int MeshIdWithoutParent(List<Route> routes)
        {
            // Создаем два множества для хранения уникальных SourceId и TargetId
            HashSet<int> sourceIds = new HashSet<int>();
            // With routes 1→2 and 2→3, the sources are {1, 2} and the targets are {2, 3}, so 1 is
            // returned. When several sources have no parent, the one returned is whichever the set
            // enumerates first.
            HashSet<int> targetIds = new HashSet<int>();

            // Заполняем множества
            foreach (var route in routes)
            {
                sourceIds.Add(route.SourceId);
                targetIds.Add(route.TargetId);
            }

            // Ищем SourceId, который отсутствует в TargetId
            foreach (var sourceId in sourceIds)
            {
                if (!targetIds.Contains(sourceId))
                {
                    return sourceId;
                }
            }

            // Если не найдено, возвращаем -1
            return -1;
        }
        #endregion
        #region GETPORTS
        /// <summary>
        /// Получить список портов обьекта по его id
        /// </summary>
        /// <param name="meshId">id обьекта</param>
        /// <returns>список портов обьекта</returns>
        public List<Velveren.Geometry.Port> GetPortsByMeshId(int meshId)
        {
            // Returns an empty list when the object does not implement IObjectWithPorts.
            List<Velveren.Geometry.Port> ports = new List<Velveren.Geometry.Port>();
            var mo = renga.Project.Model.GetObjects().GetById(meshId);
            var objectWithPorts = mo as IObjectWithPorts;
            if (objectWithPorts != null)
            {
                ObjectWithPorts objectWithPorts1 = new ObjectWithPorts(objectWithPorts);
                ports.AddRange(objectWithPorts1.Ports);
            }
            return ports;
        }
        #endregion
        #endregion
        #endregion

        #region Методы для записи порядка по порядку

        /// <summary>
        /// Функция записи значения port Number в параметры обектов, начиная с самых верхних 
        /// </summary>
        /// <param name="meshes"></param>
        /// <returns></returns>
        public virtual List<DeviceTree> SetNumberToObject(List<Mesh> meshes, Sinonim sinonim, int startDev)
        {
            // For each electric distribution board and each route leaving it, builds a device tree
            // of everything downstream, ordered by ParentPortIndex. Then, for every group value
            // and a final "Route" pass, it numbers a deep copy of each tree with DaliId values
            // counted up from startDev. Trees with no nodes left are dropped.
            var orderFields = new List<string> { "ParentPortIndex" };
            List<DeviceTree> boards = new List<DeviceTree>();

            var electronBoards = meshes.Where(p => p.type == "electric distribution board").ToList();
            // All project routes are read once and reused for every board, for the downstream
            // walks and for the "Route" pass.
            var routes
                = GetRoutes(styleIds: null, meshes: null);
            var boardsWithTargetIdAndPortIndex = new List<(int boarId, int targetId, List<Mesh> devices,
                List<Route> route, DeviceTree deviceTree, int cab, int lin)>();

            foreach (var board in electronBoards)
            {
                // The board's cab number is the value of its first property whose name is one of
                // the cab synonyms.
                int boardDaliMp4 = Convert.ToInt32(board.properties.Where(p => sinonim.similary.cab.Contains(p.Name))
                                                                   .FirstOrDefault().Value); 

                // The third tuple element is named portNames in the Select, but it is
                // deconstructed as targetPortIdex. It holds IndexByName of the board port at the
                // route's SourcePortIndex, and it becomes the middle part of each DaliId.
                foreach (var (targetId, targetSourcePortIdex, targetPortIdex) in routes.Where(p => p.SourceId == board.id).Select(p => (p.TargetId, p.SourcePortIndex, portNames: board.ports[p.SourcePortIndex].IndexByName)).ToList())
                {
                    var route = GetRoutesDown(routes, targetId);
                    // Device ids are the branch start followed by the endpoints of every
                    // downstream route, with duplicates removed. They are loaded with properties
                    // and ports so that each one has the ParentPortIndex the ordering key needs.
                    var devices = GetMeshesWithParamById(route.SelectMany(route => new int[] { route.SourceId, route.TargetId }).Prepend(targetId).Distinct().ToList(), true, true);
                    DeviceTree dt = new DeviceTree(devices,
                        route,
                        (mesh) => orderFields.Select(orderField => mesh.properties.SingleOrDefault(p => p.Name == orderField).Value?.ToString()).ToList()); // лямбда для получения ключа
                    dt.ColumnHeaders = orderFields;
                    boardsWithTargetIdAndPortIndex.Add((board.id, targetId, devices, route, dt, boardDaliMp4, targetPortIdex));
                }
            }
            // Group values are the distinct non-null values of any grp-synonym property across all
            // given meshes. "Route" is then appended as an extra pass, and empty strings are
            // filtered out in the loop header below.
            var props = meshes.SelectMany(m => m.properties.Where(p => sinonim.similary.grp.Contains(p.Name)).Select(p => p.Value?.ToString())).Distinct().ToList().Where(p => p != null).ToList();
            props.Add("Route");
            foreach (var property in props.Where(p => p != null && p != ""))
            {
                foreach (var (boardId, targetId, devices, route, dt, boardDaliMp4, targetPortIdex) in boardsWithTargetIdAndPortIndex)
                {
                    // Each pass works on a deep copy, because removing nodes or replacing them
                    // would otherwise change the shared tree dt that later passes reuse.
                    var boardsClone = Common.CopyHelper.CreateDeepCopy(dt);
                    boardsClone.SortByDFS(orderFields);
                    // Numbering restarts at startDev for each branch in each pass. With startDev 1
                    // and three kept nodes, the Dali numbers are 1, 2 and 3.
                    int dev = startDev;
                    if (property == "Route")
                    {
                        for (int i = 0; i < boardsClone.deviceNodes.Count; i++)
                        {
                            var o = boardsClone.deviceNodes[i];
                            try
                            {
                                // Each node is replaced by the route that ends at it, taking the
                                // route's mesh id, unique id and name. No route or more than one
                                // route throws before dev is incremented, so the node stays
                                // unchanged and takes no number.
                                var s = routes.Where(route => route.TargetId == o.Id).SingleOrDefault();
                                boardsClone.deviceNodes[i] = new DeviceNode
                                    (s.MeshId, s.UId, s.Name, o.Fields,
                                    o.ParentId, o.RelationStyleId, o.ModelId);
                                DaliId daliId = new DaliId(boardDaliMp4, targetPortIdex, dev);
                                boardsClone.deviceNodes[i].Dali = daliId;
                                dev = dev + 1;
                            }
                            catch
                            {
                                logger.Error("Ошибка обработки устройства #" + o.Id);
                            }
                        }
                    }
                    else
                    {
                        // Devices are removed when one of their group-synonym properties has a
                        // non-null value different from the current group. Devices with no group
                        // property stay in every group's tree.
                        var devs = devices
                                            .Where(p => p.properties.Any(p => sinonim.similary.grp.Contains(p.Name) && p.Value != null &&
                                            p.Value.ToString() != property)).Select(p => p.id).ToList();
                        boardsClone.RemoveNodes(devs);

                        foreach (var node in boardsClone.deviceNodes)
                        {
                            // Null nodes are skipped and do not consume a number.
                            if (node != null)
                            {
                                DaliId id = new DaliId(boardDaliMp4, targetPortIdex, dev);
                                node.Dali = id;
                                dev = dev + 1;
                            }
                        }
                    }
                    if (boardsClone.deviceNodes.Count > 0)
                    {
                        boards.Add(boardsClone);
                    }
                }
            }
            return boards;
        }

        /// <summary>
        /// Получить меши с их параметрами по их ид
        /// </summary>
        /// <param name="ids"> список ид, если null, то берем все ид </param>
        /// <param name="withPropParam"></param>
        /// <returns></returns>
        public virtual List<Mesh> GetMeshesWithParamById(List<int> ids, bool withPropParam = false, bool withPorts = false, bool withStyles = false)
        {
            // withStyles rebuilds the style lookup and later runs AdaptObj on each mesh. A null
            // ids means every model object, read in index order, while an empty list returns at
            // once. Errors are logged, and the meshes built so far are returned.
            if (withStyles)
            {
                this.DictionaryStyles = new DictionaryStyles(renga, default);
            }

            // Null and empty are deliberately different: null selects all objects, and an empty
            // list selects none.
            if ((ids != null) && (ids.Count == 0))
            {
                return new List<Mesh>(0);
            }
            List<Mesh> meshes = new List<Mesh>();
            List<Route> routes = null;
            if (withPorts)
            {
                // With withPorts, every project route is loaded once and used below to look up
                // each object's incoming route.
                routes = GetRoutes(null);
            }
            // The synonym sets are created only when properties are requested, since only that
            // branch uses them.
            Similary similary = withPropParam ? new Sinonim().similary : null;
            try
            {
                IModelObjectCollection mos = renga.Project.Model.GetObjects();
                int count = ids == null ? mos.Count : ids.Count;
                logger.Debug($"Получены {mos.Count} объектов для выбора необходимых и записи параметров.");

                for (int i = 0; i < count; i++)
                {
                    // Objects that come back null, for example an id with no model object, are
                    // skipped, so the result can be shorter than ids.
                    IModelObject mo = ids == null ? mos.GetByIndex(i) : mos.GetById(ids[i]);
                    if (mo != null)
                    {
                        Mesh mesh = new Mesh
                        {
                            id = mo.Id,
                            uid = mo.UniqueId,
                            type = Helper.GetTypeOfModelObject(mo),
                            name = mo.Name
                        };
                        logger.Debug($"Обработка обьекта {mesh.id} {mesh.type} {mesh.name}");

                        if (withPropParam)
                        {
                            IParameterContainer pc = mo.GetParameters();
                            ParameterCollection pColl = new ParameterCollection(pc);
                            IPropertyContainer prop = mo.GetProperties();
                            PropertyCollection propColl = new PropertyCollection(prop);
                            // Properties come first and parameters after them, so the category and
                            // layer lookups below find a property before a parameter with the same
                            // name.
                            mesh.properties = new List<Velveren.Geometry.Property>(propColl.Properties.Count);
                            foreach (var p in propColl.Properties)
                            {
                                mesh.properties.Add(new Velveren.Geometry.Property { Id = p.Guid, Name = p.Name, Value = p.Value, Source = "Property" });
                            }
                            foreach (var p in pColl.Parameters)
                            {
                                mesh.properties.Add(new Velveren.Geometry.Property { Id = p.Guid, Name = p.Name, Value = p.Value, Source = "Parameter" });
                            }
                            // Категория - значение свойства категории (синонимы cat), слой - значение свойства типа (синонимы typ)
                            mesh.category = mesh.properties.FirstOrDefault(p => similary.cat.Contains(p.Name)).Value?.ToString() ?? "";
                            mesh.layerName = mesh.properties.FirstOrDefault(p => similary.typ.Contains(p.Name)).Value?.ToString() ?? "";
                            // Отметка уровня объекта (параметр хоста "LevelId"): по ней 010 относит объект к уровню
                            if (pColl.GetParameter(global::Renga.ParameterIds.LevelId)?.Value is int levelId && mos.GetById(levelId) is ILevel onLevel)
                                mesh.H = (float)onLevel.Elevation;
                        }

                        if (withPorts)
                        {
                            var objectWithPorts = mo as IObjectWithPorts;
                            if (objectWithPorts != null)
                            {
                                ObjectWithPorts objectWithPorts1 = new ObjectWithPorts(objectWithPorts);
                                mesh.ports.AddRange(objectWithPorts1.Ports);
                            }
                            int portIndex;
                            // The parent port is the SourcePortIndex of the route ending at this
                            // object. An object with no incoming route gets the default route's port 0.
                            var route = routes.Where(a => a.TargetId == mesh.id).FirstOrDefault();
                            // The parent port is the SourcePortIndex of the first route that ends
                            // at this object.
                            portIndex = route.SourcePortIndex;
                            Velveren.Geometry.Property p = new Velveren.Geometry.Property
                            {
                                Id = new Guid(),
                                Name = "ParentPortIndex",
                                Value = portIndex
                            };
                            if (mesh.properties == null)
                            {
                                mesh.properties = new List<Velveren.Geometry.Property>();
                            }
                            mesh.properties.Add(p);
                        }

                        if (withStyles)
                        {
                            // AdaptObj assigns a fresh merged property list, so with withStyles
                            // the properties and ParentPortIndex added above are replaced by that
                            // list.
                            AdaptObj(mo, mesh, mesh.type);
                        }

                        // Level meshes get the level's name and an Elevation property, as in
                        // GatherModelData.
                        if (mesh.type == "level")
                        {
                            ILevel level = (ILevel)mo;
                            mesh.type = "level";
                            mesh.name = level.LevelName;
                            mesh.id = mo.Id;
                            if (mesh.properties == null)
                            {
                                mesh.properties = new List<Velveren.Geometry.Property>();
                            }
                            mesh.properties.Add(new Velveren.Geometry.Property { Id = new Guid(), Name = "Elevation", Source = "ILevel", Value = level.Elevation });
                        }

                        if (mesh.type == "route")
                        {
                            // Route meshes get a filled route field, which GetRoutes needs in its
                            // mesh branch, and also their endpoint and port values as plain
                            // properties.
                            RouteParams ip = new RouteParams(mo as IRouteParams);
                            mesh.route = new Route
                            {
                                MeshId = mesh.id,
                                SourceId = ip.SourceModelObjectId,
                                TargetId = ip.TargetModelObjectId,
                                SourcePortIndex = ip.SourcePortIndex,
                                TargetPortIndex = ip.TargetPortIndex,
                                UId = mesh.uid
                            };
                            if (mesh.properties == null)
                            {
                                mesh.properties = new List<Velveren.Geometry.Property>();
                            }
                            mesh.properties.AddRange(new[]{
                            new Velveren.Geometry.Property { Id = new Guid(), Name = "SourceModelObjectId", Value = ip.SourceModelObjectId },
                            new Velveren.Geometry.Property { Id = new Guid(), Name = "TargetModelObjectId", Value = ip.TargetModelObjectId },
                            new Velveren.Geometry.Property { Id = new Guid(), Name = "SystemStyleId", Value = ip.SystemStyleId },
                            new Velveren.Geometry.Property { Id = new Guid(), Name = "SourcePortIndex", Value = ip.SourcePortIndex },
                            new Velveren.Geometry.Property { Id = new Guid(), Name = "TargetPortIndex", Value = ip.TargetPortIndex }, });
                        }


                        meshes.Add(mesh);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка получения мешей с параметрами по id");
            }
            return meshes;
        }

        public bool SetPropertyValue(int meshId, Guid guid, Object value)
        {
            // Writes one property directly, without starting an operation. The result is true even
            // when the object has no property with that GUID, in which case nothing is written.
            var propDict = new PropertyCollection(renga.Project.Model.GetObjects().GetById(meshId).GetProperties());
            var prop = propDict.GetProperty(guid);
            prop?.SetValue(value);
            return true;
        }

        /// <summary>
        /// Метод, который сравнивает переданные значения Значения параметра и значения параметра в Ренга.
        /// Возвращает список расхождений.
        /// </summary>
        /// ID обьекта - fields: (Key - тип параметра(string),Value - значение параметра)
        /// <param name="meshProperties"> Словарь вида: обьектID</param>
        /// <returns></returns>
        public Dictionary<int, Dictionary<Guid, Object>> CheckMeshesPropertyValues(Dictionary<int, Dictionary<Guid, Object>> meshProperties)
        {
            // An object is reported when any requested property is missing or its string form
            // differs from Renga's. The whole requested dictionary for that object is then copied
            // into the result. With {7: {g1:"A", g2:5}} and Renga holding g2=4, the result is {7:
            // {g1:"A", g2:5}}. An empty result means every value matched.
            Dictionary<int, Dictionary<Guid, Object>> dict = new Dictionary<int, Dictionary<Guid, Object>>();
            var t = renga.Project.Model.GetObjects();
            foreach (var meshFields in meshProperties)
            {
                var objectProperties = new PropertyCollection(t.GetById(meshFields.Key).GetProperties());

                foreach (var field in meshFields.Value)
                {
                    var prop = objectProperties.GetProperty(field.Key);
                    if (prop == null || prop.Value.ToString() != field.Value.ToString())
                        dict[meshFields.Key] = meshFields.Value;
                }
            }
            return dict;
        }

        /// <summary>
        /// Метод для записи значения параметров обьектов
        /// </summary>
        /// ID обьекта - fields: (Key - тип параметра(string),Value - значение параметра)
        /// <param name="meshProperties"> Словарь вида: обьектID - параметры</param>
        /// <param name="check"> Нужно ли перепроверять записанные значения</param>
        /// <returns></returns>
        public Dictionary<int, Dictionary<Guid, Object>> SetMeshesPropertyValues
            (Dictionary<int, Dictionary<Guid, Object>> meshProperties, bool check = false)
        {
            // Returns the entries that may not have been written. If another operation is active,
            // the input is returned unchanged and nothing is written. On an exception the
            // operation is rolled back and the input is returned. After a successful Apply, the
            // result is empty, or with check set it lists the mismatches.
            var operation = renga.Project.CreateOperation();
            if (renga.Project.HasActiveOperation())
            {
                logger.Warn("Ренга не может начать новую операции, пока предыдущая операция не будет завершена.");
                return meshProperties;
            }
            try
            {
                var mos = renga.Project.Model.GetObjects();
                operation.Start();
                logger.Debug("Начата транзакция изменения параметров обьектов");
                foreach (var meshFields in meshProperties)
                {
                    var mo = mos.GetById(meshFields.Key);
                    logger.Debug($"Начато изменение параметров обьекта {mo.Id}");
                    Dictionary<Guid, object> testProperties;
                    // The lookup uses the id reported by the Renga object, so these writes apply
                    // only when it equals the dictionary key.
                    if (meshProperties.TryGetValue(mo.Id, out testProperties))
                    {
                        var objectProperties = new PropertyCollection(mo.GetProperties());
                        foreach (var meshFieldsParam in testProperties)
                        {
                            var prop = objectProperties.GetProperty(meshFieldsParam.Key);
                            // GUIDs the object does not have are skipped silently; a check run
                            // afterwards reports them as mismatches.
                            if (prop != null)
                            {
                                logger.Debug($"Обновление параметра {prop.Name} значение {prop.Value}");
                                prop.SetValue(meshFieldsParam.Value);
                            }
                        }
                    }
                }
                operation.Apply();
                logger.Debug("Применены изменения параметров обьектов");
                Dictionary<int, Dictionary<Guid, Object>> dict2 = new Dictionary<int, Dictionary<Guid, Object>>();
                if (check)
                {
                    // The values are read back after Apply, so the check sees what Renga actually
                    // stored.
                    dict2 = CheckMeshesPropertyValues(meshProperties);
                }
                return dict2;
            }
            catch (Exception ex)
            {
                operation.Rollback();
                logger.Error(ex, "Отменены изменения параметров обьектов");
                return meshProperties;
            }

        }

        /// <summary>
        /// Метод для записи значения параметров обьекта
        /// </summary>
        /// ID обьекта - fields: (Key - тип параметра(string),Value - значение параметра)
        /// <param name="meshProperties"> ИД обьекта - Словарь параметров вида параметрID-значение</param>
        /// <param name="check"> Нужно ли перепроверять записанные значения</param>
        /// <returns></returns>
        public Dictionary<int, Dictionary<Guid, Object>> SetMeshPropertyValues
            (int meshId, Dictionary<Guid, Object> prop, bool check)
            => SetMeshesPropertyValues(
                    new Dictionary<int, Dictionary<Guid, Object>> {{ meshId, prop }}, check);
        /// <summary>
        ///  Метод для создания нового нестандартного параметра
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propName"></param>
        /// <param name="propType"></param>
        /// <param name="guid"></param>
        /// <param name="propData"></param>
        /// <returns></returns>
        public bool CreateProperty<T>(string propName, PropertyType propType, Guid? guid, T propData)
        {
            // This check sits outside the try, so a missing connection throws to the caller
            // instead of returning false.
            if (renga == null) throw new Exception("Нет подключения Renga");
            try
            {
                // The description is created before the operation starts, and only the
                // registration runs inside it.
                var propDesc = renga.Project.PropertyManager.CreatePropertyDescription(propName, propType);

                // можно добавить свойства, но для этого надо преобразовывать тип propData в System.Array
                if (propType == PropertyType.PropertyType_Enumeration) propDesc.SetEnumerationItems(propData as Array);

                // A null guid gets a fresh random GUID, so the new property's id is unknown to the
                // caller in that case.
                Guid propGuid = (guid == null) ? Guid.NewGuid() : (Guid)guid;
                var operation = renga.Project.CreateOperation();
                operation.Start();
                // A failed registration is rolled back and rethrown to the outer catch, which logs
                // it and returns false.
                try
                {
                    renga.Project.PropertyManager.RegisterProperty2(propGuid, propDesc);
                    operation.Apply();
                }
                catch
                {
                    operation.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка создания свойства");
                return false;
            }
            return true;

        }
        #endregion
        #region SetMeshStyle
        public void MeshChangeVisualStyle(List<int> ids, byte styleId)
        {
            try
            {

                logger.Debug("Попытка изменения стиля меша");
                // Only takes effect when the active view is a model view; otherwise the call does
                // nothing.
                var v = renga.ActiveView;

                if (v is IModelView mv)
                {
                    var vs = VisualStyle.VisualStyle_Monochrome;
                    // Codes 1 to 4 map to Monochrome, Color, Textured and Wireframe. Any other
                    // value keeps Monochrome.
                    switch (styleId)
                    {
                        case 1: vs = VisualStyle.VisualStyle_Monochrome; break;
                        case 2: vs = VisualStyle.VisualStyle_Color; break;
                        case 3: vs = VisualStyle.VisualStyle_Textured; break;
                        case 4: vs = VisualStyle.VisualStyle_Wireframe; break;
                        default: break;
                    }
                    mv.SetObjectsVisualStyle(ids.ToArray(), vs);
                }


            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка изменения стиля меша");

            }
        }
        #endregion

        #region SetMeshVisible
        public void MeshChangeVisibility(List<int> ids, bool visibility)
        {
            try
            {
                logger.Debug("Попытка изменения видимости меша");
                // As with the visual style, only a model view is changed, and failures are only
                // logged.
                var v = renga.ActiveView;


                if (v is IModelView mv)
                {

                    mv.SetObjectsVisibility(ids.ToArray(), visibility);

                }


            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка изменения видимости меша");

            }
        }
        #endregion
        /// <summary>
        /// Получить список мешей с геометрией по их ид
        /// </summary>
        /// <param name="ids">список ид</param>
        /// <returns></returns>
        public List<Mesh> GetMeshGeometryByIds(List<int> ids)
        {
            // Null or empty ids return an empty list without touching Renga.
            if ((ids == null) || (ids.Count == 0))
            {
                return new List<Mesh>(0);
            }

            List<Mesh> removeModel = new List<Mesh>();

            IExportedObject3DCollection eObjs = renga.Project.DataExporter.GetObjects3D();
            try
            {
                logger.Info("Сбор геометрии начат");

                var eObjsCount = eObjs.Count;
                // Scans every exported object and keeps those whose model id is in ids. Each kept
                // export mesh becomes its own Mesh whose grids have empty type labels, so one id
                // can yield several meshes.
                for (int i = 0; i < eObjsCount; i++)
                {
                    var object3D = eObjs.Get(i);
                    var eObjId = eObjs.Get(i).ModelObjectId;

                    // A linear Contains on the list for each exported object.
                    if (ids.Contains(eObjId))
                    {
                        for (int j = 0; j < object3D.MeshCount; j++)
                        {
                            var mesh = object3D.GetMesh(j);
                            string typeMesh = Helper.GetMeshTypeByGuid(mesh.MeshType);
                            Mesh m = new Mesh { name = typeMesh, id = eObjId };
                            removeModel.Add(m);
                            for (int k = 0; k < mesh.GridCount; k++)
                            {
                                var grid = mesh.GetGrid(k);
                                m.grids.Add(new Grid { objectType = "", gridType = "", triangles = GatherTriangles(grid) });
                            }
                        }
                    }
                }
            }
            catch (Exception x)
            {
                logger.Error(x, "Ошибка при сборе геометрии");
            }
            return removeModel;
        }

        /// <summary>
        /// Получить список треугольников с количеством нормалей и вершин
        /// </summary>
        /// <returns></returns>
        public List<Grid> GetMaterialGrid()
        {
            // Same material grids as the load pass. As a side effect, each grid's colour material
            // is also added to meta.materials.
            IDataExporter de = renga.Project.DataExporter;
            return GatherGridMaterial(de);
        }
        #region Методы для камеры
        public void SetCameraPosition(Point3D position, Point3D target, Point3D upVector)
        {
            // A new wrapper is built from renga on each call, so it works with whatever instance
            // is connected now.
            RengaApplication rengaApp = new RengaApplication(renga);
            rengaApp.ActiveView.ModelView.View3DParams.Camera.LookAt(position, target, upVector);
        }
        public void SetCameraToMeshById(int id)
        {
            // Aims the camera at the centre of the object's first exported mesh. The target moves
            // in 28 steps from the current target while the camera position and up vector stay
            // fixed.
            List<Mesh> meshs = GetMeshGeometryByIds(new List<int> { id });
            if (meshs != null && meshs.Count > 0)
            {
                Point3D? point = meshs.First().BoundingBoxCenter();
                if (point != null)
                {
                    RengaApplication rengaApp = new RengaApplication(renga);
                    Camera cam = rengaApp.ActiveView.ModelView.View3DParams.Camera;
                    List<Point3D> intermediatePoints = GetIntermediatePoints(cam.TargetPosition,
                                                                   (Point3D)point, 28);
                    foreach (var p in intermediatePoints)
                    {
                        cam.LookAt(cam.CameraPosition, p, cam.UpVector);
                        // A 5 ms pause between steps blocks the calling thread for about 140 ms in
                        // total.
                        Thread.Sleep(5);
                    }
                }
            }
        }
        public Camera GetCameraPosition()
        {
            RengaApplication rengaApp = new RengaApplication(renga);
            // Returns the active 3D view's camera through a new wrapper.
            return rengaApp.ActiveView.ModelView.View3DParams.Camera;
        }
        public static List<Point3D> GetIntermediatePoints(Point3D startPoint, Point3D endPoint, int numberOfPoints)
        {
            // Вычисляем вектор между двумя точками
            Point3D vector = endPoint - startPoint;

            // Вычисляем единичный вектор в направлении вектора
            Point3D unitVector = vector.Normalize();

            // Вычисляем шаг между точками
            float step = vector.Magnitude() / (float)(numberOfPoints - 1);

            List<Point3D> points = new List<Point3D>();
            // Добавляем начальную точку
            points.Add(startPoint);

            // Вычисляем и добавляем промежуточные точки
            for (int i = 1; i < numberOfPoints; i++)
            {
                float scale = i * step;
                Point3D point = startPoint + new Point3D(unitVector.X * scale, unitVector.Y * scale, unitVector.Z * scale);
                points.Add(point);
            }

            return points;
        }
        /// <summary>
        /// Сглаживание векторов камеры и цели с использованием сплайнов
        /// </summary>
        /// <param name="vectors">Список векторов камеры и цели</param>
        /// <param name="stepsPerSegment">Количество шагов интерполяции между точками</param>
        /// <param name="smoothness">Параметр сглаживания</param>
        /// <returns>Сглаженный список векторов</returns>
        public List<Vector> SmoothVectors(List<Vector> vectors, int stepsPerSegment = 10, float smoothness = 0.5f)
        {
            // Lists with fewer than two entries are returned as the same instance. Otherwise each
            // segment yields stepsPerSegment+1 samples for t from 0 to 1 inclusive, so
            // neighbouring segments share their boundary points. With 3 vectors and 10 steps,
            // 2×11+1 = 23 vectors are returned.
            if (vectors.Count < 2)
            {
                return vectors; // Нечего сглаживать
            }

            List<Vector> smoothedVectors = new List<Vector>();

            for (int i = 0; i < vectors.Count - 1; i++)
            {
                Vector current = vectors[i];
                Vector next = vectors[i + 1];

                // Генерация промежуточных точек с использованием сплайна
                for (int step = 0; step <= stepsPerSegment; step++)
                {
                    // t runs from 0 to 1 inclusive. At t=1 the sample equals next, which is also
                    // the first sample of the following segment.
                    float t = (float)step / stepsPerSegment;

                    // Интерполяция с использованием Catmull-Rom Spline
                    Point3D smoothedCam = InterpolateCatmullRom(
                        vectors[Math.Max(0, i - 1)].Cam,
                        current.Cam,
                        next.Cam,
                        vectors[Math.Min(vectors.Count - 1, i + 2)].Cam,
                        t,
                        smoothness);

                    Point3D smoothedTarget = InterpolateCatmullRom(
                        vectors[Math.Max(0, i - 1)].Target,
                        current.Target,
                        next.Target,
                        vectors[Math.Min(vectors.Count - 1, i + 2)].Target,
                        t,
                        smoothness);

                    smoothedVectors.Add(new Vector
                    {
                        Cam = smoothedCam,
                        Target = smoothedTarget
                    });
                }
            }

            // Добавляем последнюю точку
            smoothedVectors.Add(vectors.Last());

            return smoothedVectors;
        }
        /// <summary>
        /// Сглаживание координат с использованием Catmull-Rom Spline
        /// </summary>
        /// <param name="p0">Первая контрольная точка</param>
        /// <param name="p1">Вторая контрольная точка</param>
        /// <param name="p2">Третья контрольная точка</param>
        /// <param name="p3">Четвёртая контрольная точка</param>
        /// <param name="t">Параметр интерполяции от 0 до 1</param>
        /// <param name="smoothness">Коэффициент сглаживания</param>
        /// <returns>Промежуточная точка</returns>
        private static Point3D InterpolateCatmullRom(Point3D p0, Point3D p1, Point3D p2, Point3D p3, float t, float smoothness)
        {
            // Uniform Catmull-Rom on each axis. It returns p1 at t=0 and p2 at t=1. For one axis
            // with p0..p3 = 0, 1, 2, 3 and t = 0.5, it gives 0.5·(2 + 2·0.5 + 0 + 0) = 1.5.
            float t2 = t * t;
            float t3 = t2 * t;

            float x = 0.5f * ((2.0f * p1.X) +
                              (-p0.X + p2.X) * t +
                              (2.0f * p0.X - 5.0f * p1.X + 4.0f * p2.X - p3.X) * t2 +
                              (-p0.X + 3.0f * p1.X - 3.0f * p2.X + p3.X) * t3);

            float y = 0.5f * ((2.0f * p1.Y) +
                              (-p0.Y + p2.Y) * t +
                              (2.0f * p0.Y - 5.0f * p1.Y + 4.0f * p2.Y - p3.Y) * t2 +
                              (-p0.Y + 3.0f * p1.Y - 3.0f * p2.Y + p3.Y) * t3);

            float z = 0.5f * ((2.0f * p1.Z) +
                              (-p0.Z + p2.Z) * t +
                              (2.0f * p0.Z - 5.0f * p1.Z + 4.0f * p2.Z - p3.Z) * t2 +
                              (-p0.Z + 3.0f * p1.Z - 3.0f * p2.Z + p3.Z) * t3);

            return new Point3D { X = x, Y = y, Z = z };
        }
        #endregion
        #region Other Methods
        public bool SetProjectProperties(string propertiesUrl, string typesUrl)
        {
            // Wraps the whole registration in one operation, so a false result or any exception
            // rolls back every property registered during this call.
            var operation = renga.Project.CreateOperation();
            operation.Start();
            try
            {
                var propertyMng = renga.Project.PropertyManager;
                bool state = SetProjectPropertiesProcess(propertyMng, propertiesUrl, typesUrl);
                if (!state) throw new Exception("Ошибка записи свойств проекта");
                operation.Apply();
                return true;
            }
            catch
            {
                operation.Rollback();
                return false;
            }

        }
        #endregion

        #region Global method is not Interface

        static string LoadDataFromUrl(string jsonUrl)
        {
            try
            {
                // Fetches the text synchronously by blocking on Result. A non-success status
                // throws, and any failure is logged and yields null. The text then goes through
                // JsoncConverter before it is returned.
                using (var httpClient = new HttpClient())
                {
                    // Загружаем содержимое по URL
                    var response = httpClient.GetAsync(jsonUrl).Result;
                    response.EnsureSuccessStatusCode();

                    string res = response.Content.ReadAsStringAsync().Result;
                    return JsoncConverter.ConvertJsoncToJson(res);
                }

            }
            catch (Exception)
            {
                logger.Error("Ошибка загрузки файла: " + jsonUrl);
                return null;

            }
        }
        public static bool SetProjectPropertiesProcess(IPropertyManager propertyMng,
            string propertiesUrl, string typesUrl)
        {
            try
            {
                // The types JSON maps category to type name to GUID. The properties JSON is an
                // array of objects with guid, name, type, enum and categories fields, where
                // categories maps category to type name to a string.
                string typesJson = LoadDataFromUrl(typesUrl);
                string propertiesJson = LoadDataFromUrl(propertiesUrl);
                if ((typesJson == null) || (propertiesJson == null)) return false;

                JObject allTypes = JObject.Parse(typesJson);
                JArray arrayProperties = JArray.Parse(propertiesJson);

                var typeInfos = allTypes.ToObject<Dictionary<string, Dictionary<string, Guid>>>();
                var properties = arrayProperties.ToObject<List<JObject>>();

                // создать хэш лист наименований свойств
                HashSet<string> hsPropertyNames = new HashSet<string>();
                // Загрузить в него уже существующие свойства Renga
                for (int i = 0; i < propertyMng.PropertyCount; i++)
                {
                    var id = propertyMng.GetPropertyIdS(i);
                    string name = propertyMng.GetPropertyNameS(id);
                    hsPropertyNames.Add(name.ToLower());
                }

                foreach (var property in properties)
                {
                    Guid id = Guid.Parse(property["guid"].ToString());
                    string name = property["name"].ToString();
                    int type = property["type"].ToObject<int>();
                    // An empty enum field becomes null. The list is only read for enumeration
                    // properties.
                    JArray enumList = property["enum"].ToString() == "" ? null : (JArray)property["enum"];
                    JObject categories = (JObject)property["categories"];

                    // Properties whose name already exists in the project are skipped completely,
                    // including their type assignments.
                    if (hsPropertyNames.Contains(name.ToLower()))
                    {
                        continue;
                    }

                    // The numeric type field is mapped straight to the PropertyType enum value.
                    var ptype = (PropertyType)Enum.ToObject(typeof(PropertyType), type);
                    if (ptype == PropertyType.PropertyType_Enumeration)
                    {

                        var description = propertyMng.CreatePropertyDescription(name, ptype);
                        var enums = enumList.ToObject<List<string>>();
                        description.SetEnumerationItems(enums.ToArray());
                        propertyMng.RegisterPropertyS2(id.ToString(), description);
                    }
                    else
                    {
                        propertyMng.RegisterPropertyS(id.ToString(), name, ptype);
                    }

                    // Each category/type pair assigns the property to that object type. A value
                    // other than "true" also becomes that type's expression. For example {"cat1":
                    // {"typeA": "true", "typeB": "x+1"}} assigns both types and sets "x+1" on
                    // typeB only.
                    foreach (var category in categories.Properties())
                    {
                        JObject types = (JObject)categories[category.Name];
                        foreach (var type2 in types.Properties())
                        {
                            string f = types[type2.Name].ToString();
                            // A category or type missing from the types JSON throws
                            // KeyNotFoundException, which is logged and returns false, and
                            // SetProjectProperties then rolls back everything.
                            Guid guidType = typeInfos[category.Name][type2.Name];
                            if (f.ToLower() == "true")
                            {
                                propertyMng.AssignPropertyToTypeS(id.ToString(), guidType.ToString());
                            }
                            else
                            {
                                propertyMng.AssignPropertyToTypeS(id.ToString(), guidType.ToString());
                                propertyMng.SetExpressionS(id.ToString(), guidType.ToString(), f);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка записи свойств проекта");
                return false;
            }
        }
        #endregion
    }
}
