/*
 * Fills properties of model objects from three sources and builds a device tree from routes.
 * SetRouteData copies configured properties from each route's source and target objects onto the
 * route, and from there onto the route's electrical lines. AutoNumerator takes a start number from
 * each branch's distribution board and writes CONTYPE/CAB/LIN/DEV to devices.
 * CopyTextFromRichTextToProperty copies text, and numbering parsed from it, out of text objects.
 * Each of the three gathers a map from object id to property Guid and value, and writes it with
 * one SetMeshesPropertyValues call at the end, so an early return writes nothing. For ids, null
 * means the whole model and an empty list means the current ids.
 */
namespace RenteVo.ObjectManager;

using Velveren.Common;
using Velveren.Config;
using Velveren.Geometry;
using Geometry = Velveren.Geometry;
using Property = Velveren.Geometry.Property;
using Velveren.Import.Renga;
using Velveren.Interface;
using global::Renga;
using NLog;
using Newtonsoft.Json;
using System.Globalization;
using System.Collections.Concurrent;

public partial class Handling : IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
{
    /// <summary>
    /// Returns the number of routes filled, or -1 on a configuration mismatch or any exception.
    /// With ids null every route in the model is filled. Otherwise only routes whose id is in the
    /// list are filled, and an empty list is first replaced by currentIds.
    /// </summary>
    public int SetRouteData(List<int> ids)
    {
        int result = 0;
        var config = Configuration<Config>.Instance;
        // The null test runs before the empty list is replaced, so an empty list still counts as a
        // selection.
        var onlySelected = ids != null;
        ids = (ids != null && ids.Count == 0) ? currentIds.ToList() : ids;
        try
        {
            if (onlySelected)
            {
                List<Geometry.Mesh> meshes = import.GetMeshesWithParamById(ids);
                var objIds = meshes
                    .SelectMany(p => new[] { p.route.SourceId, p.route.TargetId })
                    .Distinct()
                    .ToList();
                var endpointMeshes = import.GetMeshesWithParamById(objIds, true);
                meshes.AddRange(endpointMeshes);
            }

            // Routes and their endpoint objects are always looked up in the full model list, so an
            // endpoint outside the selection still supplies its values.
            var all = import.GetMeshesWithParamById(null, true);
            List<Geometry.Mesh> routeMeshes = all
                .Where(x => x.type == "route" && (!onlySelected || ids.Contains(x.id)))
                .ToList();

            // Objects to copy own properties FROM: source and target of routes.
            var listObjIds = all
                .SelectMany(p => new[] { p.route.SourceId, p.route.TargetId })
                .Distinct()
                .ToList();

            var objects = all
                .Where(p => listObjIds.Contains(p.id))
                .ToList();

            // One property map per route id. Add throws on a repeated key, and the catch below
            // turns that into -1.
            var meshProperties = new Dictionary<int, Dictionary<Guid, object>>(routeMeshes.Count);
            foreach (var route in routeMeshes)
            {
                // An endpoint id with no matching object gives null here, and that null is passed
                // to AddProperties as is.
                Geometry.Mesh source = objects.SingleOrDefault(p => p.id == route.route.SourceId);
                Geometry.Mesh target = objects.SingleOrDefault(p => p.id == route.route.TargetId);

                var result1 = new PropertiesBuilder();
                //arrays (config)
                var spropsObj = config.ConfigObject.copyRoute.listObjectSourceProperty;
                var tpropsObj = config.ConfigObject.copyRoute.listObjectTargetProperty;
                var spropsRoute = config.ConfigObject.copyRoute.listRouteSourceProperty;
                var tpropsRoute = config.ConfigObject.copyRoute.listRouteTargetProperty;
                // The object lists and route lists are checked only for equal length. Because the
                // check sits inside the loop, a model with no routes never runs it, and a mismatch
                // returns before anything is written.
                if (spropsObj.Length != spropsRoute.Length || tpropsObj.Length != tpropsRoute.Length)
                {
                    string msg = "Ошибка конфигурации, кол-во свойств у истоцника и цели не совпадают";
                    logger.Error(msg);
                    return -1;
                }
                // Source values and then target values are added into one builder. Its props map
                // becomes the route's entry and its namedValues go on to the lines.
                result1.AddProperties(spropsObj, spropsRoute, source);
                result1.AddProperties(tpropsObj, tpropsRoute, target);
                meshProperties.Add(route.id, result1.props);

                // Line entries go into the same map as the routes, so they are written in the same
                // final call.
                CopyRouteNamedValuesToElectricalLines(route.id, result1.namedValues, meshProperties);
                result += 1;
            }

            import.SetMeshesPropertyValues(meshProperties, false);
        }
        catch (Exception ex)
        {
            // Any failure while reading or writing returns -1, and the count of routes handled so
            // far is discarded.
            logger.Error(ex, "Ошибка переноса данных из свойств обьекта в свойства маршрута");
            return -1;
        }

        return result;
    }

    /// <summary>
    /// Adds property maps for the electrical lines of one route, matching values to each line's own
    /// properties by name. It assigns with the indexer, so a line reached from several routes keeps
    /// the values of the last route processed.
    /// </summary>
    private void CopyRouteNamedValuesToElectricalLines(
        int routeId,
        Dictionary<string, object> namedValues,
        Dictionary<int, Dictionary<Guid, object>> meshProperties)
    {
        // Nothing to copy, so the route is not queried for lines.
        if (namedValues == null || namedValues.Count == 0)
        {
            return;
        }

        // Errors here only log a warning, so a failure for one route's lines does not stop
        // SetRouteData from writing the other routes.
        try
        {
            var lineIds = import.GetElectricalLineIdsForRoute(routeId);

            if (lineIds.Count == 0)
            {
                return;
            }

            var meshes = import.GetMeshesWithParamById(lineIds.ToList(), true);
            foreach (var mesh in meshes)
            {
                if (mesh.properties == null)
                {
                    continue;
                }

                // Only the names the line actually has produce entries. An empty result leaves any
                // earlier map for that line untouched.
                var props = NamedPropertyCopy.ToIds(mesh.properties, namedValues);
                if (props.Count > 0)
                {
                    meshProperties[mesh.id] = props;
                }
            }
        }
        catch (Exception ex)
        {
            // Кабельные свойства не критичны для самой записи трасс
            logger.Warn(ex, "SetRouteData: кабели трассы {RouteId} пропущены", routeId);
        }
    }

    /// <summary>
    /// Returns the number of objects that get at least one number written. When ids is null the
    /// whole model is numbered. An empty list is replaced by currentIds, or by the objects selected
    /// in the model if currentIds is empty. Any other list numbers only the branches those objects
    /// lie on, and writes numbers only to the listed objects.
    /// </summary>
    public int AutoNumerator(List<int> ids)
    {
        logger.Info("Начата автонумерация устройств");

        ids = (ids != null && ids.Count == 0)
            ? (currentIds.Count > 0 ? currentIds.ToList() : import.GetSelectedObjects())
            : ids;

        // The set is reused both to choose the path below and to filter which device nodes are
        // written.
        HashSet<int>? idSet = ids != null ? ids.ToHashSet() : null;

        // Category names passed to the mesh loaders in both paths below.
        var standartCat = new List<string>(7) { "line3d", "column", "wall", "roof", "window", "door", "railing" };
        int startDev = Configuration<Config>.Instance.ConfigObject.addressOptions.startDev;
        var meshProperties = new Dictionary<int, Dictionary<Guid, object>>();

        if (idSet != null)
        {
            //Назначаем номера только ветви, через которые проходят выбранные объекты.
            List<Route> allRoutes = import.GetRoutes();
            // Keyed by the (source, target) pair of a branch's first route, so two selected
            // devices on the same branch number it once. For example, if ids 5 and 9 both lead to
            // first route (3, 7), only id 5 triggers numbering.
            var processedBranches = new HashSet<(int source, int target)>();

            foreach (int id in ids.Distinct())
            {
                // An id with no route line, or no routes above it, is skipped silently and adds
                // nothing to the result.
                List<Route> vertical = import.GetRoutesLine(allRoutes, id);
                if (vertical == null || vertical.Count == 0)
                {
                    continue;
                }

                List<Route> upper = import.GetRoutesUp(allRoutes, id);
                if (upper == null || upper.Count == 0)
                {
                    continue;
                }

                Route first = import.GetFirstRoute(upper);
                // The first route of the upward chain identifies the branch. A pair with a
                // non-positive id cannot identify one and is skipped.
                int branchSource = first.SourceId;
                int branchTarget = first.TargetId;
                if (branchSource <= 0 || branchTarget <= 0)
                {
                    continue;
                }

                //Одна ветвь назначается один раз
                if (processedBranches.Contains((branchSource, branchTarget)))
                {
                    continue;
                }

                processedBranches.Add((branchSource, branchTarget));

                // Every object at either end of a route in the line is loaded, together with the
                // line's routes.
                List<int> branchObjIds = vertical
                    .SelectMany(r => new[] { r.SourceId, r.TargetId })
                    .Distinct()
                    .ToList();
                List<Geometry.Mesh> branchMeshes = import.GetMeshesWithParamById(branchObjIds, true, true, false, standartCat, vertical);
                // The branch must contain an object of this type, because its number property
                // supplies the start number.
                Geometry.Mesh electricDistributionBoard = branchMeshes.FirstOrDefault(m =>
                    m.type == "electric distribution board");
                if (electricDistributionBoard == null)
                {
                    continue;
                }

                //Стартовый номер берём из щита ветви
                var numberProp = electricDistributionBoard.properties?.FirstOrDefault(isNumberProp);
                if (numberProp?.Value == null)
                {
                    continue;
                }

                object rawNumber = numberProp.Value.Value;
                string numberText = rawNumber?.ToString();
                if (string.IsNullOrEmpty(numberText))
                {
                    continue;
                }

                // The value may be an int, a double or text. A double is truncated, so 12.7 gives
                // 12. Text is parsed as an int first, then as an invariant-culture double, so
                // "12.7" also gives 12. Text that parses as neither skips the branch.
                int num;
                if (rawNumber is int intNumber)
                {
                    num = intNumber;
                }
                else if (rawNumber is double doubleNumber)
                {
                    num = (int)doubleNumber;
                }
                else if (!int.TryParse(numberText, out num))
                {
                    if (!double.TryParse(numberText, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedNumber))
                    {
                        continue;
                    }

                    num = (int)parsedNumber;
                    if (num < 0)
                    {
                        continue;
                    }
                }

                // The output number comes from the board port the first route leaves by. If the
                // board has no ports list, or the index is past its end, the code falls back to
                // the index plus one. For example, SourcePortIndex 2 on a board with 2 ports gives
                // 3.
                int startNumberOut = electricDistributionBoard.ports == null || first.SourcePortIndex >= electricDistributionBoard.ports.Count
                    ? first.SourcePortIndex + 1
                    : electricDistributionBoard.ports[first.SourcePortIndex].IndexByName;

                // Numbering covers the whole branch, but only nodes whose id was in the original
                // list are written.
                foreach (DeviceTree tree in import.SetNumberToObjectForLine(branchMeshes, vertical, num, startNumberOut, sinonims, startDev))
                {
                    foreach (DeviceNode deviceNode in tree.deviceNodes)
                    {
                        //Оставляем в итоге только ВЫДЕЛЕННЫЕ устройства.
                        if (idSet.Contains(deviceNode.Id))
                        {
                            // A node with no matching mesh gives null, which WriteNumberProperties
                            // ignores.
                            Geometry.Mesh mesh = branchMeshes.FirstOrDefault(p => p.id == deviceNode.Id);
                            WriteNumberProperties(mesh, deviceNode);
                        }
                    }
                }
            }
        }
        else
        {
            //Ничего не выбрано — нумеруется вся модель.
            List<Geometry.Mesh> meshes = import.GetMeshesWithParamById(null, true, true, false, standartCat);
            // Without a selection, every device node the numbering returns is written.
            foreach (DeviceTree tree in import.SetNumberToObject(meshes, sinonims, startDev))
            {
                foreach (var deviceNode in tree.deviceNodes)
                {
                    Geometry.Mesh mesh = meshes.FirstOrDefault(p => p.id == deviceNode.Id);
                    WriteNumberProperties(mesh, deviceNode);
                }
            }
        }

        // The write happens even when the map is empty.
        logger.Debug("Запись свойств устройств");
        import.SetMeshesPropertyValues(meshProperties, false);
        logger.Info("Закончена автонумерация устройств");
        // Counts distinct objects, not individual property values.
        return meshProperties.Count;

        //Запись CONTYPE/CAB/LIN/DEV устройства
        void WriteNumberProperties(Geometry.Mesh mesh, DeviceNode deviceNode)
        {
            // A node is written only to the mesh with its own id.
            if (mesh == null || mesh.id != deviceNode.Id)
            {
                return;
            }

            // CONTYPE is stored as is when startZero is true or missing, and plus one when it is
            // false. For example, ConTypeNumber 0 is stored as 1 when startZero is false.
            var namedNumber = new Dictionary<string, object>
            {
                { "contype",  (Configuration<Config>.Instance.ConfigObject?.addressOptions?.startZero ?? true) ? deviceNode.ConTypeNumber : deviceNode.ConTypeNumber + 1 },
                { "cab",  deviceNode.CabNumber },
                { "lin",  deviceNode.LinNumber },
                { "dev",  deviceNode.DevNumber }
            };
            // Only names the mesh actually has become Guid keys, so a mesh without these
            // properties gets no entry.
            var props = NamedPropertyCopy.ToIds(mesh.properties, namedNumber);
            if (props.Count > 0)
            {
                int id = mesh.id;
                if (meshProperties.TryGetValue(id, out var exsist))
                {
                    // The new values come first in the concatenation and First keeps them, so new
                    // numbers replace older ones for the same Guid while other existing entries
                    // are kept.
                    meshProperties[id] = props.Concat(exsist).ToLookup(x => x.Key, x => x.Value).ToDictionary(x => x.Key, g => g.First());
                }
                else
                {
                    meshProperties.Add(id, props);
                }
            }
        }

    }

    /// <summary>
    /// Returns the number of text objects that get at least one value, 0 when the configuration or
    /// project is missing, or -1 on an exception outside the per-object loop. ids works as in
    /// SetRouteData: null means the whole model, and empty means currentIds.
    /// </summary>
    public int CopyTextFromRichTextToProperty(List<int> ids)
    {
        logger.Info("Запущено копирование текста из RichText в свойства");

        bool onlySelected = ids != null;
        ids = (ids != null && ids.Count == 0) ? currentIds.ToList() : ids;
        int processedCount = 0;

        try
        {
            var configuration = Configuration<Config>.Instance.ConfigObject;
            // Without configured property names there is no target to write, so the method returns
            // 0 before touching the model.
            if (configuration == null || configuration.copyText == null || configuration.copyText.listName == null || configuration.copyText.listName.Length == 0)
            {
                logger.Warn("Конфигурация copyText не найдена или пуста");
                return 0;
            }

            string[] listPropName = configuration.copyText.listName;
            var allPropertyNames = new List<string>();
            allPropertyNames.AddRange(listPropName);

            // Synonyms of each configured name are added, and duplicates are removed, so that a
            // target property under any of those names is matched.
            if (configuration.copyText.withSinonim)
            {
                foreach (string propName in listPropName)
                {
                    string[] synonyms = sinonims.SynonymToArray(propName);
                    if (synonyms != null)
                    {
                        allPropertyNames.AddRange(synonyms);
                    }
                }
                listPropName = allPropertyNames.Distinct().ToArray();
            }

            logger.Debug("Поиск свойств: " + string.Join(", ", listPropName));

            List<Geometry.Mesh> meshes = import.GetMeshesWithParamById(onlySelected ? ids : null, true);

            Renga.IProject project = import.GetProject();
            if (project == null)
            {
                logger.Error("Не удалось получить проект Renga");
                return 0;
            }
            Renga.IModelObjectCollection modelObjects = project.Model.GetObjects();

            var meshProperties = new Dictionary<int, Dictionary<Guid, object>>();

            var modelTextTypeId = new Guid("da557027-f243-4331-bb5b-853abc437cd7");
            // Only objects of this type id are handled, and each is then cast to a text object.
            // All other meshes are skipped.
            foreach (Geometry.Mesh mesh in meshes)
            {
                // Each object has its own try, so one failure is logged and the loop moves on to
                // the next object.
                try
                {
                    Renga.IModelObject modelObject = modelObjects.GetById(mesh.id);
                    if (modelObject == null)
                        continue;

                    if (modelObject.ObjectType != modelTextTypeId)
                    {
                        logger.Debug($"Объект {mesh.id} не является ModelText, пропускаем");
                        continue;
                    }

                    logger.Debug($"Обработка объекта ModelText ID: {mesh.id}");

                    // A null document is turned into an exception so that this object is logged as
                    // an error by the catch below.
                    Renga.IRichTextDocument richTextDoc = ((Renga.ITextObject)modelObject).GetRichTextDocument();
                    if (richTextDoc == null)
                    {
                        throw new InvalidOperationException($"GetRichTextDocument() вернул null для объекта {mesh.id}");
                    }

                    string extractedText = ExtractTextFromRichText(richTextDoc);

                    if (string.IsNullOrEmpty(extractedText))
                    {
                        logger.Debug($"Извлеченный текст для объекта {mesh.id} пуст");
                        continue;
                    }

                    logger.Debug($"Извлечен текст из объекта {mesh.id}: '{extractedText.Substring(0, Math.Min(50, extractedText.Length))}...'");

                    (string ConType, int Cab, int Lin, int Dev)? numbering = ParseNumberingFromText(extractedText);
                    // A null result means the text has no numbering. The text itself can still be
                    // copied.
                    if (numbering.HasValue)
                    {
                        logger.Info($"Найдена нумерация CONTYPE={numbering.Value.ConType}, CAB={numbering.Value.Cab}, LIN={numbering.Value.Lin}, DEV={numbering.Value.Dev} в тексте объекта {mesh.id}");
                    }

                    // The checks below treat a Property with null Name or empty Id, the default
                    // FirstOrDefault gives when nothing matches, as not found.
                    Property targetProperty = new Property();
                    bool property_found = false;

                    if (mesh.properties != null)
                    {
                        Property found = mesh.properties.FirstOrDefault(p => listPropName.Contains(p.Name));
                        // The first property whose name is in the expanded list receives the whole
                        // extracted text.
                        if (found.Name == null || found.Id == Guid.Empty)
                        {
                            logger.Warn($"Не найдено целевое свойство для объекта {mesh.id}. Будет выполнен только перенос CAB/LIN/DEV (если доступно).");
                        }
                        else
                        {
                            targetProperty = found;
                            property_found = true;
                        }
                    }
                    else
                    {
                        // An object with no properties is skipped entirely, including its
                        // numbering.
                        logger.Warn($"Свойства для объекта {mesh.id} отсутствуют");
                        continue;
                    }

                    // Several values for one object are collected here, and the object is counted
                    // once.
                    Dictionary<Guid, object> propertiesToWrite = new Dictionary<Guid, object>();

                    if (property_found)
                    {
                        logger.Debug($"Найдено целевое свойство: {targetProperty.Name} (GUID: {targetProperty.Id})");
                        propertiesToWrite[targetProperty.Id] = extractedText;
                    }

                    if (numbering != null && mesh.properties != null)
                    {
                        //CONTYPE - только если в тексте есть
                        if (!string.IsNullOrEmpty(numbering.Value.ConType))
                        {
                            Property contypeProp = mesh.properties.FirstOrDefault(p => sinonims.similary["contype"].Contains(p.Name));
                            if (contypeProp.Name != null && contypeProp.Id != Guid.Empty)
                            {
                                propertiesToWrite[contypeProp.Id] = numbering.Value.ConType;
                                logger.Debug($"Добавлено свойство CONTYPE={numbering.Value.ConType} (GUID: {contypeProp.Id})");
                            }
                            else
                            {
                                logger.Warn($"Не найдено свойство CONTYPE для объекта {mesh.id}");
                            }
                        }

                        // CAB, LIN and DEV are looked up by synonym and written whenever numbering
                        // was found, whereas CONTYPE is written only if the text had a non-empty
                        // value for it.
                        Property cabProp = mesh.properties.FirstOrDefault(p => sinonims.similary["cab"].Contains(p.Name));
                        Property linProp = mesh.properties.FirstOrDefault(p => sinonims.similary["lin"].Contains(p.Name));
                        Property devProp = mesh.properties.FirstOrDefault(p => sinonims.similary["dev"].Contains(p.Name));

                        if (cabProp.Name != null && cabProp.Id != Guid.Empty)
                        {
                            propertiesToWrite[cabProp.Id] = numbering.Value.Cab;
                            logger.Debug($"Добавлено свойство CAB={numbering.Value.Cab} (GUID: {cabProp.Id})");
                        }
                        else
                        {
                            logger.Warn($"Не найдено свойство CAB для объекта {mesh.id}");
                        }

                        if (linProp.Name != null && linProp.Id != Guid.Empty)
                        {
                            propertiesToWrite[linProp.Id] = numbering.Value.Lin;
                            logger.Debug($"Добавлено свойство LIN={numbering.Value.Lin} (GUID: {linProp.Id})");
                        }
                        else
                        {
                            logger.Warn($"Не найдено свойство LIN для объекта {mesh.id}");
                        }

                        if (devProp.Name != null && devProp.Id != Guid.Empty)
                        {
                            propertiesToWrite[devProp.Id] = numbering.Value.Dev;
                            logger.Debug($"Добавлено свойство DEV={numbering.Value.Dev} (GUID: {devProp.Id})");
                        }
                        else
                        {
                            logger.Warn($"Не найдено свойство DEV для объекта {mesh.id}");
                        }
                    }

                    // An object counts as processed only if at least one value was matched to a
                    // property.
                    if (propertiesToWrite.Count > 0)
                    {
                        meshProperties.Add(mesh.id, propertiesToWrite);
                        processedCount++;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Ошибка обработки объекта {mesh.id}");
                }
            }

            // Unlike the other writers, this one skips the write call when nothing was collected.
            if (meshProperties.Count > 0)
            {
                logger.Debug($"Запись свойств в {meshProperties.Count} объектов");
                import.SetMeshesPropertyValues(meshProperties, false);
            }

            logger.Info($"Завершено копирование текста. Обработано объектов: {processedCount}");
            return processedCount;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Критическая ошибка при копировании текста из RichText");
            return -1;
        }
    }

    /// <summary>
    /// Builds the device tree for the given meshes and stores it, and the route list, in the
    /// deviceTree and routes fields. Route endpoints become device nodes, and all other non-route
    /// meshes hang under a fixed node 2.
    /// </summary>
    public DeviceTree CreateTree(List<Geometry.Mesh> selectedMeshes)
    {
        // Column headers come from configuration JSON. A missing, empty or unparsable value falls
        // back to the fixed list below.
        string json = Configuration<Config>.Instance.GetElementJson("Forms.ObjectManagerWeb.Columns");

        List<Column> columns = null;
        List<string> header;

        if (!string.IsNullOrEmpty(json))
        {
            try
            {
                columns = JsonConvert.DeserializeObject<List<Column>>(json);
            }
            catch (Exception ex)
            {
                // Only the first 100 characters of the JSON are logged.
                logger.Error(ex, "Ошибка десериализации Columns из конфигурации. JSON: " + (json?.Substring(0, Math.Min(100, json?.Length ?? 0))));
            }
        }

        if (columns != null && columns.Count > 0)
        {
            header = columns.Select(p => p.Name).ToList();
        }
        else
        {
            logger.Warn("Using default column headers because Columns configuration is not available");
            header = new List<string> { "ID", "NAME", "TYPE", "AW 02 CAB", "AW 03 LIN", "AW 04 DEV" };
        }

        var headerDataList = new List<ColumnHeaderData>();
        foreach (string headerName in header)
        {
            headerDataList.Add(new ColumnHeaderData(headerName));
        }

        // The routes field is replaced on every call, so later code that reads it sees the routes
        // of the latest tree.
        routes = selectedMeshes.Where((p) => p.type == "route")
            .Select((p) => p.route)
            .ToList();

        //Объекты Renga
        var idMeshesList = new List<int>();
        foreach (var route in routes)
        {
            idMeshesList.Add(route.SourceId);
            idMeshesList.Add(route.TargetId);
        }
        var idMeshesSet = new System.Collections.Generic.HashSet<int>(idMeshesList.Distinct());

        // Devices are the meshes that appear at a route end. Everything else except routes goes
        // under the outside node.
        List<Geometry.Mesh> devices = selectedMeshes
            .Where(p => idMeshesSet.Contains(p.id))
            .ToList();
        List<Geometry.Mesh> objects = selectedMeshes
            .Where(p => !idMeshesSet.Contains(p.id) && p.type != "route")
            .ToList();

        // The tree is built from devices and routes only. GetHeaderData supplies each node's
        // column values.
        DeviceTree deviceTree = new DeviceTree(devices, routes, GetHeaderData);
        deviceTree.ColumnHeaders = header;

        //Узлы, родителя которых нет в дереве, становятся корневыми
        foreach (DeviceNode node in deviceTree.deviceNodes)
        {
            // This pass runs before nodes 1 and 2 exist, so a parent id of 1 or 2 with no matching
            // device is also reset to 0.
            if (!deviceTree.deviceNodes.Any(n => n.Id == node.ParentId))
            {
                node.ParentId = 0;
            }
        }

        //Корневые узлы помещаются в «Структура»
        foreach (DeviceNode node in deviceTree.deviceNodes)
        {
            // After the first pass, every node with ParentId 0 is a root, and it is moved under
            // node 1.
            if (node.ParentId == 0)
            {
                node.ParentId = 1;
            }
        }

        // Nodes 1 and 2 are added after the reparenting passes, so those passes never see them as
        // parents.
        deviceTree.AddNode(new DeviceNode(1, Guid.Empty, "Структура", new List<string> { "1", "Структура" }, 0, 0, 0));
        deviceTree.AddNode(new DeviceNode(2, Guid.Empty, "Вне структуры", new List<string> { "2", "Вне структуры" }, 0, 0, 0));

        foreach (var mesh in objects)
        {
            // These nodes get ParentId 2, so they sit under the outside node.
            deviceTree.AddNode(new DeviceNode(mesh.id, mesh.uid, mesh.name, GetHeaderData(mesh), 2, 0, 0));
        }

        this.deviceTree = deviceTree;
        return deviceTree;
    }

    /// <summary>
    /// Sets one counter of ps by name. Zero and unknown names are ignored, so a zero can never
    /// clear a counter.
    /// </summary>
    public void SetPropertyState(string name, int value)
    {
        if (value == 0)
        {
            return;
        }

        switch (name)
        {
            case "cab":
                ps.Cab = value;
                break;
            case "lin":
                ps.Lin = value;
                break;
            case "dev":
                ps.Dev = value;
                break;
        }
    }

    /// <summary>
    /// Converts a value to int where it can. An int is kept and a double is truncated, so 3.9 gives
    /// 3. Text is tried as an int and then as an invariant-culture double, so "3.9" gives 3.
    /// </summary>
    private static object NormalizeIntValue(object value)
    {
        if (value is int i)
            return i;
        if (value is double d)
            return (int)d;
        if (int.TryParse(value?.ToString(), out int parsed))
            return parsed;
        if (double.TryParse(value?.ToString(),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out double parsedDouble))
            return (int)parsedDouble;
        // Anything that does not convert, including null or "abc", is returned unchanged rather
        // than as 0.
        return value;
    }
}
