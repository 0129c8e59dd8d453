/*
 * Selects cable routes in Renga, writes CAB/LIN/DEV and single property values to Renga objects,
 * and copies properties between paired devices and controls, all through the shared import object
 * and the handler's selection state (currentIds, selectedMeshes). The line and branch selectors
 * reduce a request to one seed id, ask import for the routes reachable from it, and gather mesh
 * and endpoint ids into one set. They then push that set as the Renga selection and rerun
 * SelectionAction so the handler's state follows it. SelectionAction refreshes currentIds and
 * selectedMeshes from Renga's live selection and pushes the result to the numerator overlay. The
 * write and copy methods build a map from mesh id to (property Guid → value) and hand it to
 * import.SetMeshesPropertyValues.
 */
using Velveren.Common;
using Velveren.Geometry;
using Velveren.Import.Renga;
using RenteVo.ObjectManager.Model;
using RenteVo.ObjectManager.Services;
using Velveren.Interface;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RenteVo.ObjectManager
{
    /// <summary>
    /// Класс хэндлер реализующий IRengaPlugin интерфейс, основной класс для работы нашего плагина в Ренге
    /// </summary>
    public partial class Handling : Velveren.Interface.IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        /// <summary>
        /// Выбрать трассу в Renga через общее ядро выбора из перекрёстка нумератора.
        /// </summary>
        /// <param name="id">ID линии или дочернего кабеля.</param>
        /// <param name="includeCables">Включить дочерние кабели в выделение.</param>
        /// <returns>Количество выбранных обьектов или null при ошибке.</returns>
        public int? SelectLineByObjId(int id, bool includeCables = false)
        {
            // Any exception inside the body is logged and turned into null, so callers can tell a
            // failure apart from 0, which means nothing was found to select.
            try
            {
                // Seeds hold at most one id: the explicit id, or the first selected object. An
                // empty list returns 0 before any route work is done.
                var seeds = ResolveSelectionSeedIds(id);
                var resultIds = new HashSet<int>();
                if (seeds.Count == 0)
                {
                    return 0;
                }

                // The model's routes are read once and reused for each seed.
                // CollectRoutesForLineSelection picks from them the routes that belong to the
                // seed's line.
                var modelRoutes = import.GetRoutes();
                foreach (var seed in seeds)
                {
                    var needRoutes = import.CollectRoutesForLineSelection(modelRoutes, seed);
                    logger.Info(
                        $"SelectLine: seed={seed} routes={needRoutes?.Count ?? 0} modelRoutes={modelRoutes?.Count ?? 0} includeCables={includeCables}");
                    // The set merges ids reached from several routes, so an endpoint shared by two
                    // routes is counted only once.
                    AppendMeshesAndRoutesForRoutes(resultIds, needRoutes, includeCables);
                }

                // Only positive ids go to Renga; the same filter is used for the count returned
                // below.
                var selectIds = resultIds.Where(i => i > 0).ToList();
                if (selectIds.Count > 0)
                {
                    SelectObjects(selectIds);
                    // Rerunning the selection handler with null arguments refreshes currentIds,
                    // selectedMeshes and the overlay from the selection just made.
                    SelectionAction(null, null);
                }

                // Example: one route with MeshId 10, SourceId 20 and TargetId 30, where 30 is a
                // cabinet and includeCables is false, adds 10 and 20 to the set and returns 2.
                return resultIds.Count(i => i > 0);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "SelectLineByObjId failed");
                return null;
            }
        }

        /// <summary>
        /// A new RouteDirectionAnalyzer bound to this handler is created on every call, so no
        /// analyzer state is kept between calls.
        /// </summary>
        public RouteDirectionResult AnalyzeRouteDirections() => new RouteDirectionAnalyzer(this).AnalyzeRouteDirections();

        /// <summary>
        /// Выбрать кабельные трассы одной ветки/стояка через общее ядро выбора.
        /// </summary>
        /// <param name="id">ID линии или дочернего кабеля.</param>
        /// <param name="includeCables">Включить дочерние кабели в выделение.</param>
        /// <returns>Количество выбранных обьектов или null при ошибке.</returns>
        public int? SelectBranchByObjId(int id, bool includeCables = false)
        {
            try
            {
                var seeds = ResolveSelectionSeedIds(id);
                var resultIds = new HashSet<int>();
                if (seeds.Count == 0)
                {
                    return 0;
                }

                var modelRoutes = import.GetRoutes();
                foreach (var seed in seeds)
                {
                    // This call is the only difference from SelectLineByObjId: the branch
                    // collector returns the routes of the seed's branch or riser instead of its
                    // whole line.
                    var needRoutes = import.CollectRoutesForBranchSelection(modelRoutes, seed);
                    logger.Info(
                        $"SelectBranch: seed={seed} routes={needRoutes?.Count ?? 0} modelRoutes={modelRoutes?.Count ?? 0} includeCables={includeCables}");
                    AppendMeshesAndRoutesForRoutes(resultIds, needRoutes, includeCables);
                }

                var selectIds = resultIds.Where(i => i > 0).ToList();
                if (selectIds.Count > 0)
                {
                    SelectObjects(selectIds);
                    SelectionAction(null, null);
                }

                return resultIds.Count(i => i > 0);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "SelectBranchByObjId failed");
                return null;
            }
        }

        /// <summary>
        /// Выбрать ровно один seed для трассы/ветки: id из нумератора или новый выбор из 3D.
        /// Не подтягивает остальные выделенные обьекты.
        /// </summary>
        private List<int> ResolveSelectionSeedIds(int explicitId)
        {
            // A positive explicit id wins outright. Zero or a negative id falls back to the
            // current selection.
            if (explicitId > 0)
            {
                return new List<int> { explicitId };
            }

            // currentIds, kept up to date by SelectionActionCore, is checked first. Renga's live
            // selection is queried only when currentIds holds no positive id.
            var ids = currentIds.Where(i => i > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                var selected = import?.GetSelectedObjects();
                if (selected is { Count: > 0 })
                {
                    ids = selected.Where(i => i > 0).Distinct().ToList();
                }
            }

            // With several candidates only the first is used. For example, currentIds [5, 9, 5]
            // becomes [5, 9] after Distinct, and the seed is 5, so one pick never spreads to the
            // routes of every selected object.
            if (ids.Count > 1)
            {
                logger.Info($"Select seed: {ids.Count} selected, using first {ids[0]}");
                return new List<int> { ids[0] };
            }

            // Zero or one id is returned as it is; an empty list tells callers there is nothing to
            // seed.
            return ids;
        }

        /// <summary>
        /// Добавить меши и маршруты из проложенных трасс в результирующий список проложенных трасс, которые необходимы для выделения.
        /// </summary>
        /// <param name="resultIds">Результирующий список проложенных трасс</param>
        /// <param name="needRoutes">Список необходимых маршрутов</param>
        private void AppendMeshesAndRoutesForRoutes(
            HashSet<int> resultIds,
            List<Route> needRoutes,
            bool includeCables = true)
        {
            // Null or empty input adds nothing. The set is changed in place, so callers can pass
            // one set across several calls and merge their results.
            if (needRoutes == null || needRoutes.Count == 0 || resultIds == null)
            {
                return;
            }

            // Caches IsCabinetObject results by id for this call, so an endpoint shared by many
            // routes is queried from Renga only once.
            var cabinet = new Dictionary<int, bool>();
            bool IsCabinet(int id)
            {
                // Ids that are not positive are never treated as cabinets and are never looked up.
                if (id <= 0) return false;
                if (!cabinet.TryGetValue(id, out var v))
                {
                    v = import.IsCabinetObject(id);
                    cabinet[id] = v;
                }
                return v;
            }

            foreach (var route in needRoutes)
            {
                // A route without a positive MeshId is skipped entirely, endpoints included.
                if (route.MeshId > 0)
                {
                    resultIds.Add(route.MeshId);
                    // With includeCables false, endpoints that are cabinets are left out: a route
                    // 10 from cabinet 20 to device 30 adds 10 and 30. With includeCables true it
                    // adds 10, 20 and 30 without any cabinet lookup.
                    if (route.SourceId > 0
                        && (includeCables || !IsCabinet(route.SourceId)))
                    {
                        resultIds.Add(route.SourceId);
                    }

                    if (route.TargetId > 0
                        && (includeCables || !IsCabinet(route.TargetId)))
                    {
                        resultIds.Add(route.TargetId);
                    }
                }
            }

            // Only when includeCables is set does import also add the member ids of each route
            // mesh into the same result set.
            if (includeCables)
            {
                import.AppendRouteMemberIds(needRoutes.Select(r => r.MeshId), resultIds);
            }
        }

        /// <summary>
        /// Picks the write targets in priority order: positive ids from the argument, else Renga's
        /// live selection, else currentIds. The result is never null, but it may be empty.
        /// </summary>
        private List<int> ResolveIdsForPropertyWrite(List<int> ids)
        {
            var filtered = ids?.Where(i => i > 0).ToList();
            // An argument that is null or holds only ids that are not positive falls through to
            // the selection.
            if (filtered is { Count: > 0 }) return filtered;

            // The live Renga selection comes before currentIds here, which is the opposite order
            // from ResolveSelectionSeedIds.
            var selected = import?.GetSelectedObjects();
            if (selected is { Count: > 0 })
            {
                return selected.Where(i => i > 0).ToList();
            }

            return currentIds?.Where(i => i > 0).ToList() ?? new List<int>();
        }

        /// <summary>
        /// Установить введенные значения CAB/LIN/DEV на выбранные обьекты IFCFlowSegment.
        /// </summary>
        /// <param name="prop">Словарь имя параметра — значение.</param>
        /// <param name="ids">Ид выбранных обьектов; если пусто — текущее выделение в Renga.</param>
        /// <param name="hide">Скрыть обьекты в 3D после записи.</param>
        /// <param name="check">Проверка значений и очистка внутренних параметров Ренги.</param>
        /// <returns>true при успешной записи, false при пустом выделении/ошибке.</returns>
        public bool SetPropertyValue(Dictionary<string, int> prop, List<int> ids = null, bool hide = false, bool check = false)
        {
            try
            {
                ids = ResolveIdsForPropertyWrite(ids);
                if (ids.Count == 0)
                {
                    logger.Info("SetPropertyValue skipped: no selection");
                    return false;
                }

                // Each returned mesh carries its property list with Id and Name, which the synonym
                // lookup below needs.
                List<Mesh> meshes = import.GetMeshesWithParamById(ids, true);
                if (meshes == null || meshes.Count == 0)
                {
                    logger.Info("SetPropertyValue skipped: no meshes for {0} id(s)", ids.Count);
                    return false;
                }
                // Создаем хэш таблицу для хранения обьектов - id обьекта, словарь пар параметр - значение
                Dictionary<int, Dictionary<Guid, object>> meshPropValue = new Dictionary<int, Dictionary<Guid, object>>();
                //Формируем хэш таблицу обьектов с параметрами и их значениями для записи в Ренгу из проекта
                foreach (Mesh mesh in meshes)
                {
                    // Meshes without a property list are skipped and add nothing to the write map.
                    if (mesh.properties != null)
                    {
                        Dictionary<Guid, object> propertyValue = new Dictionary<Guid, object>();

                        // idProp records whether this mesh has any property whose synonym is cab,
                        // lin or dev, whether or not prop supplies a value for it.
                        bool idProp = false;
                        // поиск свойств обьекта в таблице синонимов
                        foreach (Velveren.Geometry.Property property in mesh.properties)
                        {
                            // ищем имя свойства в списке синонимов
                            string sinonim = sinonims.SynonymToString(property.Name);
                            // An empty synonym string means the property name is not in the
                            // synonym table, so the property is ignored.
                            if (sinonim != "")
                            {
                                // если имя свойства в списке синонимов, обновляем значения в таблицах ps (в интерфейсе) и propertyValue (в обьекте Ренги)
                                int value;
                                // When prop has no entry for the synonym, nothing is queued for
                                // that property. However, value stays 0, and the switch below
                                // still copies that 0 into ps.
                                if (prop.TryGetValue(sinonim, out value))
                                {
                                    propertyValue.Add(property.Id, value);
                                }

                                // ps mirrors the values in the interface. With several meshes,
                                // each field ends up with the value from the last matching
                                // property processed.
                                switch (sinonim)
                                {
                                    case "cab":
                                        ps.Cab = value;
                                        idProp = true;
                                        break;
                                    case "lin":
                                        ps.Lin = value;
                                        idProp = true;
                                        break;
                                    case "dev":
                                        ps.Dev = value;
                                        idProp = true;
                                        break;
                                }
                            }
                        }

                        // A single mesh with no cab, lin or dev property makes the whole call
                        // return false before anything is written, even when the other meshes
                        // qualify.
                        if (!idProp)
                        {
                            return false;
                        }
                        else if (propertyValue.Count > 0)
                        {
                            // Добавляем словарь значений параметров обьеку в хэш таблицу
                            meshPropValue.Add(mesh.id, propertyValue);
                        }
                    }
                }
                // The map stays empty when none of the meshes has a property that prop supplies a
                // value for.
                if (meshPropValue.Count == 0)
                {
                    logger.Info("SetPropertyValue skipped: no CAB/LIN/DEV properties to write");
                    return false;
                }

                // Any failure reason reported by import makes the result false and skips both the
                // lastId update and the hiding step below.
                var failedReasons = import.SetMeshesPropertyValues(meshPropValue, check);
                if (failedReasons.Count > 0)
                {
                    return false;
                }
                // lastId takes the last id in currentIds, or keeps its old value when currentIds
                // is empty.
                lastId = (currentIds is { Count: > 0 } ? currentIds.Last() : lastId);

                // Hiding uses the whole resolved id list, including ids that returned no mesh.
                if (hide)
                {
                    import.MeshChangeVisibility(ids, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка формирования данных для обновления свойств обьектов в Ренга");
                return false; 
            }
        }

        /// <summary>
        /// Записать значение одного параметра/свойства обьекта Renga (например Comment, Outer diameter).
        /// </summary>
        public bool SetMeshColumnValue(int id, string columnName, object value)
        {
            // A non-positive id, a blank column name or a missing import object returns false
            // without touching Renga.
            if (id <= 0 || string.IsNullOrWhiteSpace(columnName) || import == null)
            {
                return false;
            }

            var field = columnName.Trim();
            // The id, uid, type and parentid columns are rejected in any letter case, so they can
            // never be written through this method.
            if (field.Equals("id", StringComparison.OrdinalIgnoreCase)
                || field.Equals("uid", StringComparison.OrdinalIgnoreCase)
                || field.Equals("type", StringComparison.OrdinalIgnoreCase)
                || field.Equals("parentid", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                var meshes = import.GetMeshesWithParamById(new List<int> { id }, true);
                var mesh = meshes?.FirstOrDefault(m => m.id == id);
                if (mesh?.properties == null)
                {
                    logger.Info("SetMeshColumnValue skipped: no mesh {0}", id);
                    return false;
                }

                // A property matches either by its own name, ignoring case, or by being one of the
                // column's synonyms. The synonym match uses Contains on the array, so it is
                // case-sensitive.
                var synonyms = sinonims.SynonymToArray(field);
                var property = mesh.properties.FirstOrDefault(p =>
                    (!string.IsNullOrEmpty(p.Name) &&
                     string.Equals(p.Name, field, StringComparison.OrdinalIgnoreCase)) ||
                    (synonyms != null && synonyms.Contains(p.Name)));

                // A result with neither a name nor an Id is treated as no matching property.
                if (string.IsNullOrEmpty(property.Name) && property.Id == Guid.Empty)
                {
                    logger.Info("SetMeshColumnValue skipped: no property '{0}' on mesh {1}", field, id);
                    return false;
                }
                // Properties whose Source is Parameter are refused; only properties from other
                // sources are passed on to be written.
                if (string.Equals(property.Source, "Parameter", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info("SetMeshColumnValue skipped: parameter '{0}' on mesh {1}", property.Name, id);
                    return false;
                }

                // This is the same map shape that SetPropertyValue builds for many meshes, reduced
                // to one mesh and one property.
                var meshPropValue = new Dictionary<int, Dictionary<Guid, object>>
                {
                    [id] = new Dictionary<Guid, object> { [property.Id] = value }
                };
                // check is false here, so the value is written without the checking and clean-up
                // that SetPropertyValue can request.
                var failed = import.SetMeshesPropertyValues(meshPropValue, false);
                // A null failure list and an empty one both count as success.
                return failed == null || failed.Count == 0;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "SetMeshColumnValue failed id={0} column={1}", id, columnName);
                return false;
            }
        }

        /// <summary>
        /// Проверить значения параметров нескольких обьектов
        /// </summary>
        /// <param name="meshes">Обьекты</param>
        /// <returns>Кортеж из трех значений, если cab = -1, то находятся разные значения у обьектов и т.д.</returns>
        public (int, int, int) GetEqualParam(List<Mesh> meshes)
        {
            logger.Debug("Сравнение параметров мешей");
            string[][] paramNames = { sinonims.similary["cab"], sinonims.similary["lin"], sinonims.similary["dev"] };
            // -1 marks a value that is missing or differs between meshes. Slots are filled in
            // order, so an exception partway through leaves the later slots at -1.
            int[] paramValue = { -1, -1, -1 };
            try
            {
                // Проверка значений по свойствам трассы : номер контроллера, номер линии, адрес устройства
                for (int i = 0; i < paramNames.Length; i++)
                {
                    // Reference values come from the first mesh only. A null or empty meshes list
                    // yields null here, which gives -1 for every slot.
                    var targetPropertyValues = meshes
                        .FirstOrDefault()?
                        .properties
                        .Where(property => paramNames[i].Contains(property.Name))
                        .Select(property => property.Value);

                    if (targetPropertyValues == null || targetPropertyValues.Count() == 0)
                    {
                        paramValue[i] = -1;
                        continue;
                    }

                    // The comparison is a subset test: another mesh passes when all of its
                    // matching values occur among the first mesh's values, so a mesh without the
                    // property at all also passes. For example, first cab 3 with others 3 gives 3,
                    // but one other mesh with 4 gives -1.
                    var equal = meshes
                        .Skip(1)
                        .All(mesh => !mesh.properties
                            .Where(property => paramNames[i].Contains(property.Name))
                            .Select(property => property.Value)
                            .Except(targetPropertyValues)
                            .Any());

                    // Only the first reference value is reported, and only when NormalizeIntValue
                    // returns an int; otherwise the slot is -1 even if every mesh agrees.
                    var normalized = NormalizeIntValue(targetPropertyValues.FirstOrDefault());
                    paramValue[i] = equal && normalized is int n ? n : -1;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка сравнения параметров мешей");
            }

            return (paramValue[0], paramValue[1], paramValue[2]);
        }

        /// <summary>
        /// Обработчик добавления выделенных обьектов в текущий список выделенных обьектов
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void SelectionAction(object sender, EventArgs args)
        {
            // Both Renga's event and direct calls with null arguments go through
            // RunSelectionActionOnUi, so they share one path.
            RunSelectionActionOnUi(SelectionActionCore);
        }

        private void SelectionActionCore()
        {
            import?.ComGuard.TryHeal();
            // When there is no open project, or the check for one throws, the selection state is
            // cleared and nothing else runs.
            try
            {
                if (import == null || !import.HasProject())
                {
                    ClearSelectionStateWhenNoProject();
                    return;
                }
            }
            catch
            {
                ClearSelectionStateWhenNoProject();
                return;
            }

            // Renga's selection is read once and stored on import as current_selection, even when
            // it is empty.
            List<int> selectedIds = import.GetSelectedObjects();
            import.current_selection = selectedIds;
            if (selectedIds is null || selectedIds.Count == 0)
            {
                // Не затирать после программного select-all (SelectAllAction задавала выделение в Renga).
                if (Environment.TickCount64 < _ignoreSelectionUntilTick)
                {
                    return;
                }

                // Clearing and the overlay push happen only when NeedSelectionUi returns true;
                // otherwise currentIds keeps its previous ids.
                if (NeedSelectionUi())
                {
                    try
                    {
                        // currentIds serves as the lock for both lists, the same lock used when
                        // selectedMeshes is refilled below.
                        lock (currentIds)
                        {
                            currentIds.Clear();
                            selectedMeshes.Clear();
                            selectedMeshes.AddRange(new List<Mesh>());
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Ошибка очистки выделения");
                    }
                    FormNumeratorOverlay.PushFromHandling();
                }
                return;
            }

            logger.Debug("Обработчик #2 события выделения");

            bool deferSelectionStatic = NeedSelectionUi();
            // currentIds is replaced before the meshes load and outside the lock, so it already
            // holds the new selection even when mesh loading is skipped or fails.
            currentIds.Clear();
            currentIds.AddRange(selectedIds);

            // Meshes are loaded only when the selection UI needs them. A null result becomes an
            // empty list, so selectedMeshes is emptied rather than keeping the old meshes.
            if (deferSelectionStatic)
            {
                try
                {
                    var meshes = import.GetMeshesWithParamById(selectedIds, true) ?? new List<Mesh>();
                    lock (currentIds)
                    {
                        selectedMeshes.Clear();
                        selectedMeshes.AddRange(meshes);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Ошибка обработчика #2 события выделения");
                }
            }

            // The overlay is pushed whatever the outcome of mesh loading.
            FormNumeratorOverlay.PushFromHandling();
        }

        /// <summary>
        /// Перенести значения параметров из устройств DALI в соответствующие им контролы.
        /// Переносятся свойства, имена которых заданы в настройках копирования (при необходимости вместе с синонимами).
        /// </summary>
        /// <param name="ids">Опциональный массив Id обьектов</param>
        /// <returns>Кол-во обработанных пар контрол - устройство</returns>
        public int CopyPropertyFromObjsToCtrls(List<int> ids)
        {
            // Forward direction: devices are the donors, and their controls receive the values.
            return CopyPropertyBetweenObjsToCtrls(ids, false);
        }

        /// <summary>
        /// Скопировать параметры с выбранных контролов на соответствующие устройства DALI.
        /// </summary>
        public int CopyPropertyFromCtrlsToObjs(List<int> ids)
        {
            // Reverse direction: controls are the donors, and their devices receive the values.
            return CopyPropertyBetweenObjsToCtrls(ids, true);
        }

        /// <summary>
        /// Копирование параметров между обьектами DaliDevice и DALI контроллеров.
        /// </summary>
        /// <param name="ids">Id выбранных обьектов.</param>
        /// <param name="reverse">true — контрол → устройство; false — устройство → контрол.</param>
        public int CopyPropertyBetweenObjsToCtrls(List<int> ids, bool reverse = false)
        {
            logger.Info("Запущена передача свойств из обьектов в контролы");
            // Any non-null ids, even an empty list, mark the call as selection-driven. Null takes
            // the whole-model path below.
            bool isSelectionInitiated = ids != null;
            // An empty list is replaced by currentIds, so [] with currentIds [7] acts like [7]. If
            // currentIds is empty too, the call returns 0.
            ids = (ids != null && ids.Count == 0) ? currentIds.ToList() : ids;
            if (isSelectionInitiated && ids.Count == 0)
            {
                return 0;
            }
            int countMeshes = 0;

            List<Mesh> meshes;
            if (isSelectionInitiated && ids != null && ids.Count > 0)
            {
                // The lookup scope holds the levels and the partners of the selection, so each
                // selected object finds its pair whether or not the partner is selected too.
                meshes = BuildPairLookupScopeForSelection(ids);
            }
            else
            {
                // A null id list is passed to import for the whole-model case.
                meshes = import.GetMeshesWithParamById(null, true);
            }

            // Each link is a pair whose Item1 is the device and Item2 the control, matching how
            // the reverse flag picks sides below.
            var t_links = FindObjControlLinks(meshes);

            if (isSelectionInitiated && ids != null && ids.Count > 0)
            {
                // Links are kept only when their donor side is selected: the device for a forward
                // copy, the control for a reverse copy. For example, selecting control 12 with
                // reverse true keeps the link (5, 12).
                var selectedSet = new HashSet<int>(ids.Where(i => i > 0));
                t_links = t_links
                    .Where(link => reverse ? selectedSet.Contains(link.Item2) : selectedSet.Contains(link.Item1))
                    .ToList();
            }

            //Создаем хэш таблицу для хранения обьектов - id обьекта, словарь пар параметр - значение
            Dictionary<int, Dictionary<Guid, object>> meshPropValue = new Dictionary<int, Dictionary<Guid, object>>();
            // Donor meshes are narrowed once, so each per-link lookup scans only the donors.
            var donorIds = t_links.Select(t => reverse ? t.Item2 : t.Item1).ToHashSet();
            var donorMeshes = meshes.Where(m => donorIds.Contains(m.id)).ToList();
            foreach (var link in t_links)
            {
                int donorId = reverse ? link.Item2 : link.Item1;
                Mesh other = donorMeshes.FirstOrDefault(m => m.id == donorId);
                // Links whose donor mesh is missing from the loaded set are skipped and not
                // counted.
                if (other != null)
                {
                    Dictionary<Guid, object> propertyValue = new Dictionary<Guid, object>();
                    // Without a copy configuration, or with an empty name list, the receiver still
                    // gets an entry in the map, but an empty one. It is counted, yet nothing is
                    // written for it.
                    if (Configuration<Config>.Instance.ConfigObject?.copyProperty is { } copyCfg
                        && copyCfg.listName != null && copyCfg.listName.Count() > 0)
                    {
                        var listProp = copyCfg.listName;
                        var propList = new List<string>();
                        propList.AddRange(listProp);
                        // With withSinonim set, every synonym of each configured name is matched
                        // as well, with duplicates removed.
                        if (copyCfg.withSinonim)
                        {
                            foreach (var prop in listProp)
                            {
                                var sinonim = sinonims.SynonymToArray(prop);
                                if (sinonim != null)
                                    propList.AddRange(sinonim);
                            }
                            listProp = propList.Distinct().ToArray();
                        }
                        foreach (var property in other.properties)
                        {
                            // Properties with a null value are not copied, so the receiver's value
                            // for that property is left untouched.
                            if (property.Value != null)
                            {
                                if (listProp.Contains(property.Name))
                                    propertyValue.Add(property.Id, property.Value);
                            }
                        }
                    }
                    int targetControlId = reverse ? link.Item1 : link.Item2;
                    // Each receiver takes values from one donor only: the first link wins, and
                    // later links to the same id are logged and dropped.
                    if (!meshPropValue.ContainsKey(targetControlId))
                    {
                        meshPropValue.Add(targetControlId, propertyValue);
                        countMeshes++;
                    }
                    else
                    {
                        logger.Warn($"Ошибка соотнесения контролов и устройств, id: {targetControlId}");
                    }
                }
            }

            // The write result is not checked, so the returned count is the number of receivers
            // mapped, not the number actually written.
            if (meshPropValue.Count > 0)
            {
                import.SetMeshesPropertyValues(meshPropValue);
            }
            logger.Info("Завершена передача свойств из обьектов в контролы");
            return countMeshes;
        }
    }
}
