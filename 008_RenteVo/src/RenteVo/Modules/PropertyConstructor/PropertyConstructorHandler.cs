/*
 * Serves the property constructor panel of the web UI. Handle routes each named JSON message to a
 * handler that reads the Renga selection, edits stored templates, runs a template against an
 * object or writes values back into the model, then replies through ModulesWeb.SendMessage. Object
 * loads cache their result in _currentObjectInfo and _lastSelectedObjectId; template execution and
 * source options read that cache, and SendSelectionCleared empties it. Template handlers delegate
 * to TemplateStorage and echo its HasUnsavedChanges flag in their replies. Property and parameter
 * value writes run inside a project operation that is applied on success and rolled back
 * otherwise, and every message handler sends job-done from its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velveren.Interface;
using RenteVo.Modules.Handlers;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Runtime.InteropServices;
using Renga;

namespace RenteVo.Modules.PropertyConstructor
{
    /// <summary>
    /// Обработчик сообщений модуля "Конструктор свойств"
    /// </summary>
    class PropertyConstructorHandler : BaseHandler, IModulesMessageHandler
    {
        /// <summary>
        /// One static logger serves all instances; debug entries trace message names, load timings
        /// and written values.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// The three collaborators are created once in the constructor and kept for the handler's
        /// lifetime. Template edits therefore build up in the same TemplateStorage instance across
        /// messages until SaveTemplates is requested.
        /// </summary>
        private readonly ObjectInfoService _objectInfoService;
        private readonly TemplateStorage _templateStorage;
        private readonly TemplateExecutor _templateExecutor;
        
        /// <summary>
        /// ID последнего выбранного объекта для отслеживания изменений
        /// </summary>
        private int? _lastSelectedObjectId = null;
        
        /// <summary>
        /// Текущая информация об объекте
        /// </summary>
        private ObjectInfo _currentObjectInfo = null;

        /// <summary>
        /// Флаг, указывающий, что подписка на события выделения уже выполнена
        /// </summary>
        private bool _selectionMonitoringInitialized = false;

        /// <summary>
        /// Таймер для debouncing выбора объектов
        /// </summary>
        private Timer _selectionDebounceTimer = null;

        /// <summary>
        /// Задержка debouncing в миллисекундах
        /// </summary>
        private const int DEBOUNCE_DELAY_MS = 150;

        /// <summary>
        /// Ожидающий загрузки ID объекта
        /// </summary>
        private int? _pendingObjectId = null;

        /// <summary>
        /// Блокировка для синхронизации доступа к таймеру
        /// </summary>
        private readonly object _debounceLock = new object();

        /// <summary>
        /// Конструктор обработчика сообщений для модуля "Конструктор свойств"
        /// </summary>
        public PropertyConstructorHandler(ModulesWeb modulesWeb, Modules handling) : base(modulesWeb, handling)
        {
            // The services are assigned before InitializeSelectionMonitoring runs, so any
            // selection handling that follows already finds them set.
            _objectInfoService = new ObjectInfoService(handling);
            _templateStorage = new TemplateStorage();
            _templateExecutor = new TemplateExecutor();
            
            // Инициализируем мониторинг выбора
            InitializeSelectionMonitoring();
        }

        /// <summary>
        /// Инициализирует наблюдение за выбором объектов в Renga.
        /// 
        /// ВНИМАНИЕ: Автоматическая загрузка данных при изменении выбора отключена.
        /// Данные загружаются только по явному запросу (через GetSelectedObject).
        /// </summary>
        private void InitializeSelectionMonitoring()
        {
            // Sets the guard flag and writes a log line, and nothing more. A repeated call on the
            // same instance only writes a debug line and returns.
            try
            {
                if (_selectionMonitoringInitialized)
                {
                    _logger.Debug("Selection monitoring already initialized");
                    return;
                }

                // Помечаем как инициализированное, чтобы не пытаться еще раз
                _selectionMonitoringInitialized = true;
                _logger.Info("PropertyConstructor: Automatic data loading on selection is disabled. Data will load only on explicit request.");
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Failed to initialize selection monitoring");
            }
        }

        /// <summary>
        /// Обработчик события изменения выбора с отложенной загрузкой данных
        /// </summary>
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // Bails out early when the panel control is gone or has no window handle yet. Loading
            // into a control in either state would fail on SendMessage or BeginInvoke.
            try
            {
                // Проверяем, что ModulesWeb и его контрол доступны
                if (ModulesWeb == null || ModulesWeb.IsDisposed || !ModulesWeb.IsHandleCreated)
                {
                    // Не логируем как ошибку, так как это нормально при закрытии плагина или инициализации
                    _logger.Debug("ModulesWeb not available, skipping automatic data load");
                    return;
                }

                // Only the first selected id is tracked. With several objects selected, a change
                // that keeps the same first id counts as no change and starts no load.
                var selectedIds = _objectInfoService.GetSelectedObjectIds();
                // A null list and an empty list both give null here. Further on, null means that
                // nothing is selected.
                var newSelectedId = selectedIds?.Count > 0 ? (int?)selectedIds[0] : null;

                // Проверяем, изменился ли выбранный объект
                if (newSelectedId == _lastSelectedObjectId)
                    return; // Объект не изменился

                // Запускаем debouncing - устанавливаем таймер и сохраняем ID объекта
                lock (_debounceLock)
                {
                    // Each change within the delay disposes the previous timer and starts a new
                    // one-shot timer, because a period of Timeout.Infinite fires it once. For
                    // clicks 50 ms apart, only the last object is loaded, 150 ms after the final
                    // click. The lock stops the timer callback from swapping the timer or the
                    // pending id partway through.
                    _pendingObjectId = newSelectedId;
                    _selectionDebounceTimer?.Dispose();
                    _selectionDebounceTimer = new Timer(OnDebounceTimerElapsed, null, DEBOUNCE_DELAY_MS, Timeout.Infinite);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error in selection change handler");
                // Исключение не пробрасываем дальше, чтобы не сломать событие Renga
            }
        }

        /// <summary>
        /// Обработчик таймера debouncing - вызывается по истечении задержки
        /// </summary>
        private void OnDebounceTimerElapsed(object state)
        {
            // Runs on a thread-pool thread, because System.Threading.Timer callbacks are not
            // marshalled to the control. Everything that touches the panel or the cached fields is
            // pushed back with BeginInvoke further down.
            try
            {
                // Дополнительная проверка, что Renga Model доступен
                if (!CanQueryRengaModel())
                    return; // Пропускаем если Model недоступен
                
                // Получаем ID объекта для загрузки
                int? objectIdToLoad;
                // The pending id is read and cleared under the same lock OnSelectionChanged uses.
                // A new selection either lands before this read and is loaded now, or lands after
                // it and starts a fresh timer. When CanQueryRengaModel returns false above, this
                // block is skipped and _pendingObjectId stays as it was.
                lock (_debounceLock)
                {
                    objectIdToLoad = _pendingObjectId;
                    _pendingObjectId = null;
                    _selectionDebounceTimer?.Dispose();
                    _selectionDebounceTimer = null;
                }

                // Проверяем доступность ModulesWeb еще раз (он мог быть удален)
                if (ModulesWeb == null || ModulesWeb.IsDisposed || !ModulesWeb.IsHandleCreated)
                    return;

                // Запускаем асинхронную загрузку данных
                System.Threading.Tasks.Task.Run(() =>
                {
                    // Catches all failures inside the task so that an exception never goes
                    // unobserved on the task. Errors are only logged, and the panel gets no error
                    // message.
                    try
                    {
                        // ОПТИМИЧЕСКАЯ загрузка базовой информации об объекте
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        
                        // The selection is read again inside the task. The multiple-selection
                        // notice therefore reflects the selection at load time, which can differ
                        // from objectIdToLoad if the user clicked again during the delay.
                        var selectedIds = _objectInfoService.GetSelectedObjectIds(); // Быстрый вызов
                        ObjectInfo objectInfo = null;
                        
                        if (objectIdToLoad.HasValue)
                        {
                            // The full load, including referenced entities, runs on the task
                            // thread so the control's thread is not blocked while it runs. Only
                            // the finished ObjectInfo crosses back.
                            objectInfo = _objectInfoService.GetObjectInfo(objectIdToLoad.Value, loadReferencedEntities: true);
                        }
                        else
                        {
                            // Нет выделения - очищаем на главном потоке
                            if (ModulesWeb != null && !ModulesWeb.IsDisposed && ModulesWeb.IsHandleCreated)
                            {
                                // The clear is marshalled with BeginInvoke because
                                // SendSelectionCleared writes the cached fields and calls the
                                // control. The return that follows exits only the task lambda.
                                ModulesWeb.BeginInvoke(new Action(() => SendSelectionCleared()));
                            }
                            return;
                        }
                        
                        // The timing covers the object load only. The clear path returns before
                        // this point and logs no duration.
                        stopwatch.Stop();
                        _logger.Debug($"Object info loaded in {stopwatch.ElapsedMilliseconds}ms for ID {objectIdToLoad}");
                        
                        // Отправляем на главный поток только если наш объект все еще актуален
                        if (objectInfo != null && ModulesWeb != null && !ModulesWeb.IsDisposed && ModulesWeb.IsHandleCreated)
                        {
                            // The cached fields are assigned inside this callback, on the
                            // control's thread, and not on the task thread that loaded the data.
                            ModulesWeb.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    _lastSelectedObjectId = objectInfo.Id;
                                    _currentObjectInfo = objectInfo;
                                    
                                    // Отправляем MultipleSelection если несколько
                                    if (selectedIds != null && selectedIds.Count > 1)
                                    {
                                        // With several objects selected, the panel first gets a
                                        // MultipleSelection notice and then the details of
                                        // objectIdToLoad alone. It does not get the merged view
                                        // that HandleGetSelectedObject builds.
                                        SendMultipleSelection(selectedIds);
                                    }
                                    
                                    // Отправляем информацию об объекте СРАЗУ
                                    SendObjectInfo(objectInfo);
                                }
                                catch (System.Exception ex)
                                {
                                    _logger.Error(ex, "Error sending object info to UI");
                                }
                            }));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error(ex, "Error loading object info asynchronously");
                    }
                });
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Error in debounce timer handler");
            }
        }

        /// <summary>
        /// Проверяет, может ли обработчик обработать данное сообщение
        /// </summary>
        public bool CanHandle(string messageName)
        {
            // Plain, case-sensitive string comparison that returns false for any other name. It
            // must list the same names as the switch in Handle: a name accepted here but missing
            // there falls to the default branch, which only logs a warning and sends job-done.
            return messageName == "GetSelectedObject" || 
                   messageName == "GetObjectById" ||
                   messageName == "RefreshObject" || 
                   messageName == "PropertyBuilderAction" ||
                   // Template messages
                   messageName == "GetTemplates" ||
                   messageName == "GetTemplate" ||
                   messageName == "CreateTemplate" ||
                   messageName == "DeleteTemplate" ||
                   messageName == "RenameTemplate" ||
                   messageName == "UpdateTemplate" ||
                   messageName == "DuplicateTemplate" ||
                   messageName == "SaveTemplates" ||
                   messageName == "AddRow" ||
                   messageName == "DeleteRow" ||
                   messageName == "UpdateRow" ||
                   messageName == "MoveRow" ||
                   messageName == "ExecuteTemplate" ||
                   messageName == "GetSourceOptions" ||
                   messageName == "WriteFormula" ||
                   messageName == "WritePropertyValue" ||
                   messageName == "UpdatePropertyValue" ||
                   messageName == "UpdateParameterValue" ||
                   messageName == "ExportTemplate" ||
                   messageName == "ImportTemplate";
        }

        /// <summary>
        /// Обрабатывает сообщение от веб-интерфейса
        /// </summary>
        public void Handle(JObject data)
        {
            try
            {
                // Messages carry Name and Data. A missing Name gives null and ends in the default
                // branch. A missing Data is passed on as null: handlers that index it with ?.
                // treat it as missing input, while those that index it directly throw and report
                // through their own catch.
                string messageName = data["Name"]?.ToString();
                JToken messageData = data["Data"];
                
                _logger.Debug("PropertyConstructorHandler handling message: " + messageName);
                
                switch (messageName)
                {
                    case "GetSelectedObject":
                        HandleGetSelectedObject();
                        break;
                        
                    case "GetObjectById":
                        HandleGetObjectById(messageData);
                        break;
                        
                    case "RefreshObject":
                        HandleRefreshObject();
                        break;
                        
                    // PropertyBuilderAction is answered exactly like GetSelectedObject, with the
                    // same replies and the same side effects on the cached object.
                    case "PropertyBuilderAction":
                        HandleGetSelectedObject();
                        break;
                    
                    // Template messages
                    case "GetTemplates":
                        HandleGetTemplates();
                        break;
                        
                    case "GetTemplate":
                        HandleGetTemplate(messageData);
                        break;
                        
                    case "CreateTemplate":
                        HandleCreateTemplate(messageData);
                        break;
                        
                    case "DeleteTemplate":
                        HandleDeleteTemplate(messageData);
                        break;
                        
                    case "RenameTemplate":
                        HandleRenameTemplate(messageData);
                        break;
                        
                    case "UpdateTemplate":
                        HandleUpdateTemplate(messageData);
                        break;
                        
                    case "DuplicateTemplate":
                        HandleDuplicateTemplate(messageData);
                        break;
                        
                    case "SaveTemplates":
                        HandleSaveTemplates();
                        break;
                        
                    case "AddRow":
                        HandleAddRow(messageData);
                        break;
                        
                    case "DeleteRow":
                        HandleDeleteRow(messageData);
                        break;
                        
                    case "UpdateRow":
                        HandleUpdateRow(messageData);
                        break;
                        
                    case "MoveRow":
                        HandleMoveRow(messageData);
                        break;
                        
                    case "ExecuteTemplate":
                        HandleExecuteTemplate(messageData);
                        break;
                        
                    case "GetSourceOptions":
                        HandleGetSourceOptions();
                        break;
                    
                    case "WriteFormula":
                        HandleWriteFormula(messageData);
                        break;
                        
                    case "WritePropertyValue":
                        HandleWritePropertyValue(messageData);
                        break;
                        
                    case "UpdatePropertyValue":
                        HandleUpdatePropertyValue(messageData);
                        break;
                        
                    case "UpdateParameterValue":
                        HandleUpdateParameterValue(messageData);
                        break;
                        
                    case "ExportTemplate":
                        HandleExportTemplate(messageData);
                        break;
                        
                    case "ImportTemplate":
                        HandleImportTemplate(messageData);
                        break;
                        
                    default:
                        _logger.Warn("Unknown message in PropertyConstructorHandler: " + messageName);
                        // Unknown names still send job-done, so the caller always receives a
                        // completion signal for each message.
                        SendMessageJobDone();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions thrown outside a handler's own try reach this catch, such as a
                // null data object failing on the Name lookup. HandleError is the base class's
                // reporting path.
                HandleError("PropertyConstructorHandler", ex, "Ошибка в модуле 'Конструктор свойств'");
            }
        }

        /// <summary>
        /// Получает информацию о выбранном объекте или нескольких объектах
        /// </summary>
        private void HandleGetSelectedObject()
        {
            // The result has three branches. With no selection it sends SelectionCleared. With
            // several objects it sends MultipleSelection plus a merged ObjectInfo. With one object
            // it sends that object's ObjectInfo. The cached fields are updated in each branch that
            // loads data.
            try
            {
                _logger.Info("Getting selected object info");
                
                // Проверяем количество выделенных объектов
                var selectedIds = _objectInfoService.GetSelectedObjectIds();
                
                // The list is assumed to be non-null here. A null would throw on Count and end in
                // the catch with the generic module error.
                if (selectedIds.Count == 0)
                {
                    // Нет выделенных объектов - отправляем пустое состояние
                    SendSelectionCleared();
                }
                else if (selectedIds.Count > 1)
                {
                    // Множественный выбор - отправляем событие и формируем общую информацию
                    SendMultipleSelection(selectedIds);
                    
                    // The merged view is built only after MultipleSelection has been sent, so the
                    // panel always receives the two messages in that order.
                    var commonObjectInfo = BuildCommonObjectInfo(selectedIds);
                    if (commonObjectInfo != null)
                    {
                        // The merged record has no real object id, so the last id is reset to null
                        // while the merged info becomes the current object for template execution.
                        _lastSelectedObjectId = null;
                        _currentObjectInfo = commonObjectInfo;
                        SendObjectInfo(commonObjectInfo);
                    }
                    else
                    {
                        // Не удалось сформировать общую информацию - отправляем пустое состояние
                        SendSelectionCleared();
                    }
                }
                else
                {
                    // Один объект выбран - обычная логика
                    var objectInfo = _objectInfoService.GetSelectedObjectInfo();
                    // A single selected id whose info cannot be loaded is reported as
                    // object-not-found, not cleared. The previous _currentObjectInfo is left in
                    // place in that case.
                    if (objectInfo != null)
                    {
                        _lastSelectedObjectId = objectInfo.Id;
                        _currentObjectInfo = objectInfo;
                        SendObjectInfo(objectInfo);
                    }
                    else
                    {
                        SendError("Объект не найден");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting selected object");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                // Sent on every path, errors included. Callers such as HandleWriteFormula invoke
                // this method inside their own handling, so they produce a second job-done from
                // their own finally.
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Получает информацию об объекте по ID
        /// </summary>
        private void HandleGetObjectById(JToken data)
        {
            try
            {
                // A missing key or a null data gives null. A value that cannot be converted to an
                // integer throws in the cast and goes to the catch.
                var objectId = (int?)data?["objectId"];
                
                if (!objectId.HasValue)
                {
                    _logger.Warn("GetObjectById called without objectId");
                    SendError("Объект не найден");
                    return;
                }

                _logger.Info($"Getting object info for ID: {objectId}");

                // Unlike the selection path, any id can be loaded here. It becomes the current
                // object for template execution even when it is not selected in the model.
                var objectInfo = _objectInfoService.GetObjectInfo(objectId.Value, loadReferencedEntities: true);
                if (objectInfo != null)
                {
                    _lastSelectedObjectId = objectInfo.Id;
                    _currentObjectInfo = objectInfo;
                    SendObjectInfo(objectInfo);
                }
                else
                {
                    SendError("Объект не найден");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting object by ID");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Формирует общую информацию о нескольких выбранных объектах
        /// </summary>
        private ObjectInfo BuildCommonObjectInfo(List<int> selectedIds)
        {
            try
            {
                // Each object is loaded with loadReferencedEntities false, and its entity list is
                // cleared as well, so no entity data reaches the merged result. Ids whose info
                // comes back null are skipped without any message.
                var objectInfos = new List<ObjectInfo>();
                
                // Получаем информацию о каждом объекте
                foreach (var id in selectedIds)
                {
                    var info = _objectInfoService.GetObjectInfo(id, loadReferencedEntities: false);
                    if (info != null)
                    {
                        info.ReferencedEntities.Clear(); // Очищаем, не нужны
                        objectInfos.Add(info);
                    }
                }
                
                // If no object could be loaded, null tells the caller to send SelectionCleared
                // instead of a merged view.
                if (objectInfos.Count == 0)
                    return null;

                // Получаем первый объект для базовой структуры
                var firstObject = objectInfos[0];
                
                // Находим общие свойства (свойства, которые есть у всех объектов)
                var commonProperties = firstObject.Properties
                    .Where(p => objectInfos.All(o => o.Properties.Any(op => op.Id == p.Id)))
                    .Select(p =>
                    {
                        // Проверяем, все ли объекты имеют одинаковое значение этого свойства
                        bool allSame = objectInfos.All(o => 
                            object.Equals(o.Properties.First(op => op.Id == p.Id).DisplayValue, p.DisplayValue));
                        
                        // A property is kept only when its Id appears on every loaded object, and
                        // the kept properties follow the first object's order. Values are compared
                        // by DisplayValue with object.Equals. For three walls showing '3000',
                        // '3000' and '2800', the entry gets a null Value, the different-values
                        // text and HasValue false. If all three show '3000', the first object's
                        // Value and DisplayValue are reused. Type, editability and possible values
                        // always come from the first object.
                        return new PropertyItem
                        {
                            Id = p.Id,
                            Name = p.Name,
                            TypeName = p.TypeName,
                            Value = allSame ? p.Value : null,
                            DisplayValue = allSame ? p.DisplayValue : "Разные значения",
                            HasValue = allSame && p.HasValue,
                            IsEditable = p.IsEditable,
                            PossibleValues = p.PossibleValues
                        };
                    }).ToList();
                
                // Находим общие параметры
                var commonParameters = firstObject.Parameters
                    .Where(par => objectInfos.All(o => o.Parameters.Any(op => op.Id == par.Id)))
                    .Select(par =>
                    {
                        // Uses the same intersection and DisplayValue comparison as the
                        // properties, keyed by parameter Id. Each check scans every object's list,
                        // so the cost grows with the object count times the square of the
                        // parameter count.
                        bool allSame = objectInfos.All(o => 
                            object.Equals(o.Parameters.First(op => op.Id == par.Id).DisplayValue, par.DisplayValue));
                        
                        // ReferencedEntityId is dropped when the values differ, so a merged row
                        // never links to one object's entity. ReferencedEntityType and
                        // CollectionName still come from the first object.
                        return new ParameterItem
                        {
                            Id = par.Id,
                            Name = par.Name,
                            DisplayText = par.DisplayText,
                            ValueType = par.ValueType,
                            Value = allSame ? par.Value : null,
                            DisplayValue = allSame ? par.DisplayValue : "Разные значения",
                            IsReference = par.IsReference,
                            // При множественном выделении не показываем ссылки
                            ReferencedEntityId = allSame ? par.ReferencedEntityId : null,
                            ReferencedEntityType = par.ReferencedEntityType,
                            CollectionName = par.CollectionName,
                            IsEditable = par.IsEditable,
                            PossibleValues = par.PossibleValues
                        };
                    }).ToList();
                
                // Создаем ObjectInfo без ссылок на конкретные объекты
                var commonObjectInfo = new ObjectInfo
                {
                    Id = 0, // Пустой ID для multiple selection
                    UniqueId = Guid.Empty,
                    Name = $"{selectedIds.Count} объектов",
                    ObjectType = "Множественный выбор",
                    ObjectTypeGuid = string.Empty,
                    Properties = commonProperties,
                    Parameters = commonParameters,
                    ReferencedEntities = new List<ReferencedEntity>() // Пустые
                };
                
                // The title counts selectedIds, not the objects that loaded. With 5 selected and 1
                // failing to load, the title says 5 while the intersection covers 4. Id 0 and
                // Guid.Empty mark the merged record, and templates executed afterwards run against
                // this merged view.
                return commonObjectInfo;
            }
            catch (Exception ex)
            {
                // Any exception while merging returns null, which both callers turn into
                // SelectionCleared rather than an error.
                _logger.Error(ex, "Error building common object info for multiple selection");
                return null;
            }
        }

        /// <summary>
        /// Обновляет информацию о текущем объекте
        /// </summary>
        private void HandleRefreshObject()
        {
            // Repeats HandleGetSelectedObject's three-way branch on the current selection instead
            // of reloading _currentObjectInfo by its id. An object opened through GetObjectById is
            // therefore replaced by whatever is selected now.
            try
            {
                _logger.Info("Refreshing object info - getting current selection");
                
                // Проверяем количество выделенных объектов
                var selectedIds = _objectInfoService.GetSelectedObjectIds();
                
                if (selectedIds.Count == 0)
                {
                    SendSelectionCleared();
                }
                else if (selectedIds.Count > 1)
                {
                    // Множественный выбор
                    SendMultipleSelection(selectedIds);
                    
                    var commonObjectInfo = BuildCommonObjectInfo(selectedIds);
                    if (commonObjectInfo != null)
                    {
                        _lastSelectedObjectId = null;
                        _currentObjectInfo = commonObjectInfo;
                        SendObjectInfo(commonObjectInfo);
                    }
                    else
                    {
                        SendSelectionCleared();
                    }
                }
                else
                {
                    // Один объект - обычная логика
                    var objectInfo = _objectInfoService.GetSelectedObjectInfo();
                    if (objectInfo != null)
                    {
                        _lastSelectedObjectId = objectInfo.Id;
                        _currentObjectInfo = objectInfo;
                        SendObjectInfo(objectInfo);
                    }
                    else
                    {
                        SendError("Объект не найден");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error refreshing object");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        #region Template Handlers
        
        /// <summary>
        /// Получает список всех шаблонов
        /// </summary>
        private void HandleGetTemplates()
        {
            try
            {
                // Null members are omitted and the output is compact. The list is sent together
                // with the storage's unsaved-changes flag, read at the same moment.
                var templates = _templateStorage.GetAllTemplates();
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.None
                };
                
                var response = new JObject
                {
                    ["templates"] = JArray.FromObject(templates, JsonSerializer.Create(settings)),
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("TemplatesList", response);
                _logger.Debug($"Sent {templates.Count} templates");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting templates");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Получает шаблон по ID
        /// </summary>
        private void HandleGetTemplate(JToken data)
        {
            try
            {
                // A missing id and an unknown id produce the same template-not-found text, so the
                // panel cannot tell them apart.
                var templateId = data?["templateId"]?.ToString();
                if (string.IsNullOrEmpty(templateId))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                var template = _templateStorage.GetTemplateById(templateId);
                if (template == null)
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // SendTemplateData drops null members. The create, update and duplicate replies
                // instead serialize with default settings and keep nulls.
                SendTemplateData(template);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting template");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Создает новый шаблон
        /// </summary>
        private void HandleCreateTemplate(JToken data)
        {
            try
            {
                // The name is passed on even when it is absent, as null.
                // TemplateStorage.AddTemplate decides what name the template gets in that case.
                var name = data?["name"]?.ToString();
                var template = _templateStorage.AddTemplate(name);
                
                // HasUnsavedChanges is read after AddTemplate, so the reply reflects the storage
                // state that already includes the new template.
                var response = new JObject
                {
                    ["template"] = JObject.FromObject(template),
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("TemplateCreated", response);
                _logger.Info($"Created template: {template.Id}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error creating template");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Удаляет шаблон
        /// </summary>
        private void HandleDeleteTemplate(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                if (string.IsNullOrEmpty(templateId))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // A false result, meaning no template with that id, is reported with the same text
                // as a missing id.
                if (!_templateStorage.DeleteTemplate(templateId))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // The reply echoes the deleted id so the panel can drop its own entry for that
                // template.
                var response = new JObject
                {
                    ["templateId"] = templateId,
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("TemplateDeleted", response);
                _logger.Info($"Deleted template: {templateId}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting template");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Переименовывает шаблон
        /// </summary>
        private void HandleRenameTemplate(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                var newName = data?["name"]?.ToString();
                
                // Both the id and a non-empty new name are required. An empty name is reported as
                // template-not-found, like an unknown id.
                if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(newName))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                if (!_templateStorage.RenameTemplate(templateId, newName))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // The template is re-read after a successful rename, so the reply carries the
                // stored object and not just the new name.
                var template = _templateStorage.GetTemplateById(templateId);
                SendTemplateUpdated(template);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error renaming template");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Обновляет шаблон целиком
        /// </summary>
        private void HandleUpdateTemplate(JToken data)
        {
            try
            {
                // The whole template arrives as JSON and is deserialized to PropertyTemplate.
                // Malformed content throws in ToObject and reaches the catch, and an object
                // without an Id is rejected before storage is touched.
                var templateData = data?["template"];
                if (templateData == null)
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                var template = templateData.ToObject<PropertyTemplate>();
                if (template == null || string.IsNullOrEmpty(template.Id))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                if (!_templateStorage.UpdateTemplate(template))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // The reply uses the template re-read from storage, so the panel sees what
                // UpdateTemplate kept rather than the copy it posted.
                var updatedTemplate = _templateStorage.GetTemplateById(template.Id);
                SendTemplateUpdated(updatedTemplate);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error updating template");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Дублирует шаблон
        /// </summary>
        private void HandleDuplicateTemplate(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                if (string.IsNullOrEmpty(templateId))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // A null result means the source id was not found. The copy gets its own Id, which
                // the log line pairs with the source id.
                var duplicatedTemplate = _templateStorage.DuplicateTemplate(templateId);
                if (duplicatedTemplate == null)
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                var response = new JObject
                {
                    ["template"] = JObject.FromObject(duplicatedTemplate),
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                // A duplicate is announced with the same TemplateCreated message as a new
                // template, so the panel receives both in the same form.
                ModulesWeb.SendMessage("TemplateCreated", response);
                _logger.Info($"Duplicated template: {templateId} -> {duplicatedTemplate.Id}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error duplicating template");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Сохраняет все шаблоны
        /// </summary>
        private void HandleSaveTemplates()
        {
            try
            {
                // SaveTemplates reports its outcome as a bool. A false result is not treated as an
                // error: the reply carries success false together with the current unsaved flag,
                // and only an exception sends the save-error text.
                var success = _templateStorage.SaveTemplates();
                
                var response = new JObject
                {
                    ["success"] = success,
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("TemplatesSaved", response);
                _logger.Info($"Templates saved: {success}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error saving templates");
                SendError("Ошибка сохранения");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Добавляет строку в шаблон
        /// </summary>
        private void HandleAddRow(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                if (string.IsNullOrEmpty(templateId))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // Проверяем, передан ли rowData (полные данные из scratch редактора)
                TemplateRow row;
                // With rowData present, the row is created from its label, sourcePath, sourceType,
                // prefix and postfix, each passed as null when absent. Without rowData, the row is
                // added with no values.
                var rowData = data?["rowData"];
                
                if (rowData != null)
                {
                    // Создаем строку с переданными данными
                    row = _templateStorage.AddRowToTemplate(templateId,
                        rowData["label"]?.ToString(),
                        rowData["sourcePath"]?.ToString(),
                        rowData["sourceType"]?.ToString(),
                        rowData["prefix"]?.ToString(),
                        rowData["postfix"]?.ToString());
                }
                else
                {
                    // Создаем пустую строку (поддержка старого формата)
                    row = _templateStorage.AddRowToTemplate(templateId);
                }
                
                // A null row means that AddRowToTemplate found no template with that id.
                if (row == null)
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // Получаем обновленный шаблон
                var template = _templateStorage.GetTemplateById(templateId);
                
                // The reply carries both the new row and the full template re-read from storage,
                // so the panel can refresh either one.
                var response = new JObject
                {
                    ["templateId"] = templateId,
                    ["row"] = JObject.FromObject(row),
                    ["template"] = JObject.FromObject(template),
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("RowAdded", response);
                _logger.Debug($"Added row to template {templateId}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error adding row");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Удаляет строку из шаблона
        /// </summary>
        private void HandleDeleteRow(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                var rowId = data?["rowId"]?.ToString();
                
                // Missing ids and a failed delete all send the same row-not-found text. The reply
                // echoes both ids along with the updated template.
                if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(rowId))
                {
                    SendError("Строка не найдена");
                    return;
                }
                
                if (!_templateStorage.DeleteRowFromTemplate(templateId, rowId))
                {
                    SendError("Строка не найдена");
                    return;
                }
                
                var template = _templateStorage.GetTemplateById(templateId);
                
                var response = new JObject
                {
                    ["templateId"] = templateId,
                    ["rowId"] = rowId,
                    ["template"] = JObject.FromObject(template),
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("RowDeleted", response);
                _logger.Debug($"Deleted row {rowId} from template {templateId}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting row");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Обновляет строку в шаблоне
        /// </summary>
        private void HandleUpdateRow(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                var rowData = data?["row"];
                
                if (string.IsNullOrEmpty(templateId) || rowData == null)
                {
                    SendError("Строка не найдена");
                    return;
                }
                
                // The posted row is deserialized and handed to UpdateRow with its Id. A row
                // without an Id is rejected before storage is touched.
                var row = rowData.ToObject<TemplateRow>();
                if (row == null || string.IsNullOrEmpty(row.Id))
                {
                    SendError("Строка не найдена");
                    return;
                }
                
                if (!_templateStorage.UpdateRow(templateId, row))
                {
                    SendError("Строка не найдена");
                    return;
                }
                
                var template = _templateStorage.GetTemplateById(templateId);
                
                // The reply echoes the posted row, while the template part comes from storage
                // after the update.
                var response = new JObject
                {
                    ["templateId"] = templateId,
                    ["row"] = JObject.FromObject(row),
                    ["template"] = JObject.FromObject(template),
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("RowUpdated", response);
                _logger.Debug($"Updated row {row.Id} in template {templateId}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error updating row");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Перемещает строку в шаблоне
        /// </summary>
        private void HandleMoveRow(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                var rowId = data?["rowId"]?.ToString();
                // newIndex is required, but its range is not checked here. Out-of-range handling
                // is left to TemplateStorage.MoveRow, whose false result is reported as
                // row-not-found.
                var newIndex = (int?)data?["newIndex"];
                
                if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(rowId) || !newIndex.HasValue)
                {
                    SendError("Строка не найдена");
                    return;
                }
                
                if (!_templateStorage.MoveRow(templateId, rowId, newIndex.Value))
                {
                    SendError("Строка не найдена");
                    return;
                }
                
                var template = _templateStorage.GetTemplateById(templateId);
                
                var response = new JObject
                {
                    ["templateId"] = templateId,
                    ["rowId"] = rowId,
                    ["newIndex"] = newIndex,
                    ["template"] = JObject.FromObject(template),
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("RowMoved", response);
                _logger.Debug($"Moved row {rowId} to index {newIndex} in template {templateId}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error moving row");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Выполняет шаблон для текущего объекта
        /// </summary>
        private void HandleExecuteTemplate(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                if (string.IsNullOrEmpty(templateId))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                var template = _templateStorage.GetTemplateById(templateId);
                if (template == null)
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // A template can exist while no object is loaded. _currentObjectInfo is set only
                // by the object-loading handlers and cleared by SendSelectionCleared, so the panel
                // has to request an object before executing.
                if (_currentObjectInfo == null)
                {
                    SendError("Нет выбранных объектов");
                    return;
                }
                
                // Execution runs against the cached info, not a fresh model read. Values changed
                // in the model since the last load are not seen until the object is reloaded, and
                // after a multiple selection the merged view is used.
                var result = _templateExecutor.Execute(template, _currentObjectInfo);
                var response = JObject.FromObject(result);
                
                ModulesWeb.SendMessage("ExecutionResult", response);
                _logger.Debug($"Executed template {templateId}: '{result.ResultValue}'");
                // Telemetry is published only after the result has been sent. An exception here is
                // still caught below and sends an execution error, even though the result has
                // already gone out.
                Velveren.Interface.Telemetry.Publish(this.Handling.Broker,
                    "Modules", 
                    "ExecuteTemplate", 
                    "{\"moduleId\":\"PropertyConstructor\"}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error executing template");
                SendError("Ошибка выполнения шаблона");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Возвращает список доступных источников для выбора
        /// </summary>
        private void HandleGetSourceOptions()
        {
            try
            {
                // Without a current object, the panel still gets a SourceOptions reply with an
                // empty list, so the reply has the same shape in both cases.
                if (_currentObjectInfo == null)
                {
                    // Если нет выбранного объекта, отправляем пустой список
                    var emptyResponse = new JObject
                    {
                        ["options"] = new JArray()
                    };
                    ModulesWeb.SendMessage("SourceOptions", emptyResponse);
                    return;
                }

                // Options come from the cached object info. They describe the object loaded last,
                // or the merged view of a multiple selection.
                var options = _templateExecutor.GetSourceOptions(_currentObjectInfo);
                var response = new JObject
                {
                    ["options"] = JArray.FromObject(options)
                };
                
                ModulesWeb.SendMessage("SourceOptions", response);
                _logger.Debug($"Sent {options.Count} source options");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting source options");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Записывает формулу в свойство выбранных объектов
        /// </summary>
        private void HandleWriteFormula(JToken data)
        {
            try
            {
                // data is indexed without a null check, so a request without Data throws here and
                // is reported by the catch. A missing or zero objectId, or any empty string field,
                // returns with only a log warning: no error is sent, just the job-done from
                // finally.
                var objectId = (int?)data["objectId"] ?? 0;
                var objectTypeGuid = data["objectTypeGuid"]?.ToString();
                var propertyId = data["propertyId"]?.ToString();
                var formula = data["formula"]?.ToString();
                
                if (objectId == 0 || string.IsNullOrEmpty(objectTypeGuid) || string.IsNullOrEmpty(propertyId) || string.IsNullOrEmpty(formula))
                {
                    _logger.Warn("Invalid data for WriteFormula");
                    return;
                }
                

                // A missing Import, project or PropertyManager ends the same way, with a warning
                // in the log and no message to the panel.
                var project = Handling.Import?.GetProject();
                if (project == null)
                {
                    _logger.Warn("Project is not available");
                    return;
                }

                var propertyManager = project.PropertyManager;
                if (propertyManager == null)
                {
                    _logger.Warn("PropertyManager is not available");
                    return;
                }

                // Записываем формулу в свойство
                var formulaToWrite = formula;
                
                try {
                    // The formula is set by property id and object type, without a project
                    // operation around the call, unlike the value writes in this class. It is
                    // written exactly as received, without trimming.
                    propertyManager.SetExpressionS(propertyId, objectTypeGuid, formulaToWrite);
                }
                catch (Exception ex) {
                    // Если была ошибка, проверяем, не записалась ли формула всё же
                     try {
                         // When SetExpressionS throws, the expression is read back, and a matching
                         // value counts as success instead of an error. A value equal to the
                         // formula or to its trimmed form matches: for ' a+b ', a stored 'a+b' is
                         // accepted.
                         bool verified = false;
                         Guid propertyUid;
                         Guid typeUid;
                         // Попытка преобразовать строки в GUID (самый надежный способ)
                         if (Guid.TryParse(propertyId, out propertyUid) && Guid.TryParse(objectTypeGuid, out typeUid)) {
                             // The GUID read-back runs only when both ids parse as GUIDs. Any
                             // error inside it is ignored, and the name-based read below then
                             // decides.
                             try {
                                 var val = propertyManager.GetExpression(propertyUid, typeUid);
                                 if (val == formulaToWrite || val == formulaToWrite.Trim())
                                 {
                                     _logger.Warn($"SetExpressionS threw exception but GetExpression returned the expected value. Suppressing error.");
                                     verified = true;
                                 }
                             }
                             catch {}
                         }

                         if (!verified)
                         {
                             // Проверяем значение по полному имени
                             var newFormulaValue = propertyManager.GetExpressionS(propertyId, objectTypeGuid);
                             
                             // Name-based read-back. When the write threw an SEHException, any
                             // non-empty stored value is accepted even if it differs from the
                             // formula, and the request continues as a success.
                             if (newFormulaValue == formulaToWrite || newFormulaValue == formulaToWrite.Trim())
                             {
                                 _logger.Warn($"SetExpressionS threw exception '{ex.Message}' but value appears to be set correctly. Suppressing error.");
                             }
                             else if (!string.IsNullOrEmpty(newFormulaValue) && ex is SEHException) 
                             {
                                 _logger.Warn($"SetExpressionS threw SEHException. Could not verify exact match due to GUID->Name conversion, but a value is present: '{newFormulaValue}'. Suppressing error based on user feedback.");
                             }
                             else
                             {
                                 // Если значения действительно разные и ошибка была, пробрасываем её
                                 _logger.Error($"SetExpressionS failed. Expected: '{formulaToWrite}', Actual: '{newFormulaValue}'");
                                 // The bare throw rethrows the write's exception ex. The checkEx
                                 // handler just below catches it, logs it and rethrows it, so the
                                 // outer catch reports the write error with the write's message.
                                 throw;
                             }
                         }
                     }
                     catch (Exception checkEx)
                     {
                         _logger.Error(checkEx, "Error checking property value after exception");
                         // ExceptionDispatchInfo rethrows the original write exception with its
                         // stack trace intact, not the exception raised during the check.
                         ExceptionDispatchInfo.Capture(ex).Throw();
                         throw;
                     }
                }
                
                _logger.Info($"Formula written to property {propertyId} of object type {objectTypeGuid}: {formulaToWrite}");
                _logger.Info($"Formula written to property {propertyId} of object type {objectTypeGuid}: {formulaToWrite}");
                
                // Обновляем панель свойств, чтобы отобразить изменения
                HandleGetSelectedObject();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error writing formula");
                // The underlying exception message is appended to the error text shown in the
                // panel.
                SendError("Ошибка при записи формулы: " + ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        
        /// <summary>
        /// Записывает значение в свойства выбранных объектов согласно шаблону
        /// </summary>
        private void HandleWritePropertyValue(JToken data)
        {
            _logger.Info("HandleWritePropertyValue called");
            try
            {
                var templateId = data?["templateId"]?.ToString();
                var propertyId = data?["propertyId"]?.ToString();
                
                _logger.Info($"HandleWritePropertyValue: templateId={templateId}, propertyId={propertyId}");
                
                // Both ids are required. propertyId must also parse as a GUID further down,
                // because each object's property container is looked up by Guid.
                if (string.IsNullOrEmpty(templateId) || string.IsNullOrEmpty(propertyId))
                {
                    _logger.Warn("HandleWritePropertyValue: templateId or propertyId is empty");
                    SendError("Не указан шаблон или свойство");
                    return;
                }
                
                // Получаем шаблон
                var template = _templateStorage.GetTemplateById(templateId);
                if (template == null)
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // Получаем выбранные объекты
                var selectedIds = _objectInfoService.GetSelectedObjectIds();
                // A null selection list is checked here and reported as no-objects, the same as an
                // empty one.
                if (selectedIds == null || selectedIds.Count == 0)
                {
                    SendError("Нет выбранных объектов");
                    return;
                }
                
                var project = Handling.Import?.GetProject();
                if (project == null)
                {
                    SendError("Проект не открыт");
                    return;
                }
                
                // The object collection is fetched once, before the operation starts, and is
                // reused to look up every selected id.
                var model = project.Model?.GetObjects();
                if (model == null)
                {
                    SendError("Не удалось получить коллекцию объектов модели");
                    return;
                }
                
                // Парсим GUID свойства для записи
                if (!Guid.TryParse(propertyId, out var propertyGuid))
                {
                    SendError("Неверный формат ID свойства");
                    return;
                }
                
                // Начинаем операцию для записи значений
                var operation = project.CreateOperation();
                // One operation covers all selected objects. Every successful write lands together
                // in a single Apply, and a run with no success leaves the model untouched through
                // Rollback.
                if (operation == null)
                {
                    SendError("Не удалось создать операцию редактирования");
                    return;
                }
                
                operation.Start();
                _logger.Info("Operation started for property value writing");
                
                // failCount counts every skipped or failed object. errors collects only template
                // error messages and exceptions, so errors can be shorter than failCount.
                int successCount = 0;
                int failCount = 0;
                var errors = new List<string>();
                
                try
                {
                    // Обрабатываем каждый выбранный объект
                     foreach (var objectId in selectedIds)
                    {
                        try
                        {
                            // Получаем ModelObject из модели (после начала операции)
                            var modelObject = model.GetById(objectId);
                             // A missing object, failed info load, failed or empty template
                             // result, missing property or failed write each add one to failCount
                             // and move on to the next id. One bad object never stops the loop.
                             if (modelObject == null)
                            {
                                _logger.Warn($"Object with ID {objectId} not found");
                                failCount++;
                                continue;
                            }
                            
                            // Получаем информацию об объекте для выполнения шаблона
                              var objectInfo = _objectInfoService.GetObjectInfo(objectId, true);
                            if (objectInfo == null)
                            {
                                _logger.Warn($"Could not get object info for ID {objectId}");
                                failCount++;
                                continue;
                            }
                            
                            // Выполняем шаблон для получения значения
                            var result = _templateExecutor.Execute(template, objectInfo);
                            // The template is evaluated per object on freshly loaded info,
                            // including referenced entities, so each object gets its own value. An
                            // empty result counts as a failure, just like an execution error.
                            if (!result.Success || string.IsNullOrEmpty(result.ResultValue))
                            {
                                _logger.Warn($"Template execution failed for object {objectId}: {result.ErrorMessage}");
                                failCount++;
                                if (!string.IsNullOrEmpty(result.ErrorMessage))
                                {
                                    errors.Add($"Объект {objectId}: {result.ErrorMessage}");
                                }
                                continue;
                            }
                            
                            // Получаем свойство объекта для записи
                               var properties = modelObject.GetProperties();
                               if (properties == null)
                            {
                                _logger.Warn($"Property container not found for object {objectId}");
                                failCount++;
                                continue;
                            }
                            
                               // Contains is checked before Get, so an object that lacks the
                               // target property is counted as a failure and skipped.
                               if (!properties.Contains(propertyGuid))
                            {
                                _logger.Warn($"Property {propertyId} not found on object {objectId}");
                                failCount++;
                                continue;
                            }
                            
                               var rengaProperty = properties.Get(propertyGuid);
                            if (rengaProperty == null)
                            {
                                _logger.Warn($"Could not get property {propertyId} from object {objectId}");
                                failCount++;
                                continue;
                            }
                            
                            // Записываем значение в зависимости от типа свойства
                            var writeResult = WritePropertyValue(rengaProperty, result.ResultValue);
                            // WritePropertyValue converts the text according to the property's
                            // type. False means parsing failed or the write raised an error that
                            // it caught.
                            if (writeResult)
                            {
                                successCount++;
                                _logger.Debug($"Successfully wrote value '{result.ResultValue}' to property {propertyId} of object {objectId}");
                            }
                            else
                            {
                                failCount++;
                                _logger.Warn($"Failed to write value to property {propertyId} of object {objectId}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A per-object exception is recorded with its message and the loop
                            // continues. The operation stays open for the remaining objects.
                            _logger.Error(ex, $"Error processing object {objectId}");
                            failCount++;
                            errors.Add($"Объект {objectId}: {ex.Message}");
                        }
                    }
                    
                    // Применяем операцию только если были успешные записи
                    if (successCount > 0)
                    {
                        // Partial success is applied. With 5 objects selected and 3 written, the 3
                        // values are kept, and the reply reports 3 successes and 2 failures out of
                        // 5.
                        operation.Apply();
                        _logger.Info($"Operation applied: {successCount} properties updated");
                    }
                    else
                    {
                        operation.Rollback();
                        _logger.Warn("Operation rolled back: no successful writes");
                    }
                }
                catch (Exception ex)
                {
                    // An exception escaping the loop itself rolls back the whole operation. An
                    // error from Rollback is ignored, so the original exception is the one
                    // rethrown to the outer catch.
                    _logger.Error(ex, "Error during property value writing, rolling back");
                    try
                    {
                        operation.Rollback();
                    }
                    catch {}
                    throw;
                }
                
                // Формируем ответ
                var response = new JObject
                {
                    ["successCount"] = successCount,
                    ["failCount"] = failCount,
                    ["totalCount"] = selectedIds.Count,
                    ["errors"] = JArray.FromObject(errors.Take(10)) // Ограничиваем список ошибок
                };
                
                // The errors array holds at most the first 10 entries, while the counts cover all
                // objects. The panel is then refreshed through HandleGetSelectedObject, which
                // sends its own job-done before this method's finally sends another.
                ModulesWeb.SendMessage("PropertyValueWritten", response);
                _logger.Info($"WritePropertyValue completed: {successCount} success, {failCount} failed out of {selectedIds.Count} objects");
                
                // Обновляем информацию о выбранном объекте
                HandleGetSelectedObject();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in HandleWritePropertyValue");
                SendError("Ошибка при записи значений: " + ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Обрабатывает ручное редактирование значения свойства
        /// </summary>
        private void HandleUpdatePropertyValue(JToken data)
        {
            try
            {
                // data is indexed directly, as in HandleWriteFormula. A missing id or value, a
                // missing project or an id that is not a GUID all return with no error sent, only
                // the job-done from finally.
                var objectId = (int?)data["objectId"] ?? 0;
                var entityId = (int?)data["entityId"];
                var collectionName = data["collectionName"]?.ToString();
                var propertyId = data["id"]?.ToString();
                var value = data["value"]?.ToString();
                
                if (string.IsNullOrEmpty(propertyId) || value == null)
                    return;
                
                var project = Handling.Import?.GetProject();
                if (project == null) return;
                
                Guid guid;
                if (!Guid.TryParse(propertyId, out guid)) return;

                IPropertyContainer container = null;
                
                // An entityId together with a collectionName selects a style entity through
                // GetStyleEntity, which must also be a property container. Otherwise objectId
                // picks a model object. With neither, the container stays null and the request
                // ends with a log warning.
                if (entityId.HasValue && !string.IsNullOrEmpty(collectionName))
                {
                    // Внутренняя сущность
                    container = Handling.Import?.GetStyleEntity(collectionName, entityId.Value) as IPropertyContainer;
                }
                else if (objectId != 0)
                {
                    // Основной объект
                    container = project.Model?.GetObjects()?.GetById(objectId)?.GetProperties();
                }
                
                if (container == null || !container.Contains(guid))
                {
                    _logger.Warn($"Property container not found or property {propertyId} not found");
                    return;
                }
                
                var operation = project.CreateOperation();
                // A single-write operation. It is applied and the panel refreshed only when the
                // write reports success; otherwise it is rolled back and an error is sent.
                operation.Start();
                
                try
                {
                    var property = container.Get(guid);
                    // WritePropertyValue reduces text such as '3000 мм' to its number for measured
                    // property types before writing.
                    var success = WritePropertyValue(property, value);
                    
                    if (success)
                    {
                        operation.Apply();
                        _logger.Info($"Updated property {propertyId} to '{value}'");
                        
                        // Обновляем UI
                        HandleGetSelectedObject();
                    }
                    else
                    {
                        operation.Rollback();
                        SendError("Не удалось записать значение свойства");
                    }
                }
                catch (Exception ex)
                {
                    // On an exception the operation is rolled back first. A rollback failure is
                    // only logged, and the original exception is rethrown with its stack intact
                    // for the outer catch to report.
                    try {
                         operation.Rollback();
                    } catch (Exception rbEx) {
                        _logger.Warn(rbEx, "Rollback failed in HandleUpdatePropertyValue");
                    }
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in HandleUpdatePropertyValue");
                SendError("Ошибка при обновлении свойства: " + ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Обрабатывает ручное редактирование значения параметра
        /// </summary>
        private void HandleUpdateParameterValue(JToken data)
        {
            try
            {
                // Follows the same flow as HandleUpdatePropertyValue, but with a parameter
                // container. The GUID parse below only rejects ids that are not GUIDs; the
                // parameter itself is fetched by the id string with GetS.
                var objectId = (int?)data["objectId"] ?? 0;
                var entityId = (int?)data["entityId"];
                var collectionName = data["collectionName"]?.ToString();
                var parameterId = data["id"]?.ToString();
                var value = data["value"]?.ToString();
                
                if (string.IsNullOrEmpty(parameterId) || value == null)
                    return;
                
                var project = Handling.Import?.GetProject();
                if (project == null) return;

                Guid guid;
                if (!Guid.TryParse(parameterId, out guid)) return;

                IParameterContainer container = null;

                // An entity with a collection name takes priority over objectId. A style entity
                // that is not a parameter container gives null and ends the request with a
                // warning.
                if (entityId.HasValue && !string.IsNullOrEmpty(collectionName))
                {
                    container = Handling.Import?.GetStyleEntity(collectionName, entityId.Value) as IParameterContainer;
                }
                else if (objectId != 0)
                {
                    container = project.Model?.GetObjects()?.GetById(objectId)?.GetParameters();
                }
                
                if (container == null)
                {
                    _logger.Warn("Parameter container not found");
                    return;
                }
                
                var operation = project.CreateOperation();
                operation.Start();
                
                try
                {
                    var parameter = container.GetS(parameterId);
                    // There is no Contains check before GetS. A null parameter is treated exactly
                    // like a failed write: the operation is rolled back and an error is sent.
                    if (parameter != null && WriteParameterValue(parameter, value))
                    {
                        operation.Apply();
                        _logger.Info($"Updated parameter {parameterId} to '{value}'");
                        
                        // Обновляем UI
                        HandleGetSelectedObject();
                    }
                    else
                    {
                        operation.Rollback();
                        SendError("Не удалось записать значение параметра");
                    }
                }
                catch (Exception ex)
                {
                    try {
                        operation.Rollback();
                    } catch (Exception rbEx) {
                        _logger.Warn(rbEx, "Rollback failed in HandleUpdateParameterValue");
                    }
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in HandleUpdateParameterValue");
                SendError("Ошибка при обновлении параметра: " + ex.Message);
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Converts the text to the parameter's value type and writes it, returning false instead
        /// of throwing. Int and double inputs pass through ExtractNumericPart first: '250 мм'
        /// becomes 250 and '1,5 м' becomes 1.5, but '12.5' fails for an integer parameter because
        /// int.TryParse rejects the decimal point. Text with no leading number becomes 0 and is
        /// written as zero.
        /// </summary>
        private bool WriteParameterValue(IParameter parameter, string value)
        {
            try
            {
                var valueType = parameter.ValueType;
                _logger.Info($"WriteParameterValue: Type={valueType}, Value='{value}'");
                
                switch (valueType)
                {
                    case ParameterValueType.ParameterValueType_String:
                        parameter.SetStringValue(value);
                        return true;
                        
                    case ParameterValueType.ParameterValueType_Int:
                        if (int.TryParse(ExtractNumericPart(value), out var intVal))
                        {
                            parameter.SetIntValue(intVal);
                            return true;
                        }
                        return false;
                        
                    case ParameterValueType.ParameterValueType_Double:
                        // Any comma left after extraction is replaced, and the number is parsed
                        // with the invariant culture, so '1.5' and '1,5' give the same value
                        // whatever the system locale.
                        if (double.TryParse(ExtractNumericPart(value).Replace(',', '.'),
                            System.Globalization.NumberStyles.Any, 
                            System.Globalization.CultureInfo.InvariantCulture, 
                            out var doubleVal))
                        {
                            parameter.SetDoubleValue(doubleVal);
                            return true;
                        }
                        return false;
                        
                    case ParameterValueType.ParameterValueType_Bool:
                        // Boolean parsing never fails. 'true' and 'да' match in any case, '1' and
                        // 'Yes' only exactly, and everything else, including 'YES' and 'false', is
                        // written as false.
                        var lower = value.ToLowerInvariant();
                        var boolVal = lower == "true" || 
                                     lower == "да" || 
                                     value == "1" || 
                                     value == "Yes";
                        parameter.SetBoolValue(boolVal);
                        return true;
                        
                    // Unsupported value types report false, so the caller rolls back and sends its
                    // write error.
                    default:
                        _logger.Warn($"Unsupported parameter value type: {valueType}");
                        return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error writing parameter value: " + value);
                return false;
            }
        }

        /// <summary>
        /// Записывает значение в свойство Renga
        /// </summary>
        private bool WritePropertyValue(IProperty property, string value)
        {
            try
            {
                // Dispatches on the property's type. Every branch either writes and returns true,
                // or returns false when the text does not parse. Exceptions from the setters are
                // logged and turned into false.
                var propertyType = property.Type;
                _logger.Info($"WritePropertyValue: Type={propertyType}, Value='{value}', PropertyId={property.Id}");
                
                switch (propertyType)
                {
                    case PropertyType.PropertyType_String:
                        _logger.Debug($"Setting string value: '{value}'");
                        property.SetStringValue(value);
                        _logger.Debug("String value set successfully");
                        return true;
                        
                    case PropertyType.PropertyType_Double:
                        // Double properties do not go through ExtractNumericPart. '3,5' parses as
                        // 3.5, but '3,5 м' fails and returns false, while the measured types below
                        // accept trailing unit text.
                        if (double.TryParse(value.Replace(',', '.'), 
                            System.Globalization.NumberStyles.Any, 
                            System.Globalization.CultureInfo.InvariantCulture, 
                            out var doubleValue))
                        {
                            property.SetDoubleValue(doubleValue);
                            return true;
                        }
                        _logger.Warn($"Could not parse '{value}' as double");
                        return false;
                        
                    case PropertyType.PropertyType_Integer:
                        // Integer properties take the leading number: '12 шт' becomes 12. '12.7'
                        // fails because int.TryParse rejects the decimal point.
                        var intStr = ExtractNumericPart(value);
                        if (int.TryParse(intStr, out var intValue))
                        {
                            property.SetIntegerValue(intValue);
                            return true;
                        }
                        _logger.Warn($"Could not parse '{value}' as integer");
                        return false;
                        
                    case PropertyType.PropertyType_Boolean:
                        var lowerValue = value.ToLowerInvariant();
                        // Unlike parameters, 'Yes' is not accepted here. Only 'true' or 'да' in
                        // any case, or exactly '1', give true; any other text writes false.
                        var boolValue = lowerValue == "true" || lowerValue == "да" || value == "1";
                        property.SetBooleanValue(boolValue);
                        return true;
                        
                    case PropertyType.PropertyType_Length:
                        // Measured values are written in fixed units: length in millimetres, area
                        // in square metres, volume in cubic metres, mass in kilograms, angle in
                        // degrees. The unit text is dropped, not converted, so '2,5 м' for a
                        // length is written as 2.5 mm.
                        var lengthStr = ExtractNumericPart(value).Replace(',', '.');
                        // Text with no leading number becomes '0' in ExtractNumericPart. 'n/a' is
                        // therefore written as 0 and reported as success; only leftovers such as a
                        // lone '-' fail the parse.
                        if (double.TryParse(lengthStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var lengthValue))
                        {
                            // Записываем в миллиметрах (стандартная единица)
                            property.SetLengthValue(lengthValue, LengthUnit.LengthUnit_Millimeters);
                            return true;
                        }
                        return false;
                        
                    case PropertyType.PropertyType_Area:
                        var areaStr = ExtractNumericPart(value).Replace(',', '.');
                        // Same pattern as length: '12,4 м²' gives '12.4' and is written as 12.4
                        // square metres.
                        if (double.TryParse(areaStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var areaValue))
                        {
                            property.SetAreaValue(areaValue, AreaUnit.AreaUnit_Meters2);
                            return true;
                        }
                        return false;
                        
                    case PropertyType.PropertyType_Volume:
                        var volumeStr = ExtractNumericPart(value).Replace(',', '.');
                        if (double.TryParse(volumeStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var volumeValue))
                        {
                            property.SetVolumeValue(volumeValue, VolumeUnit.VolumeUnit_Meters3);
                            return true;
                        }
                        return false;
                        
                    case PropertyType.PropertyType_Mass:
                        var massStr = ExtractNumericPart(value).Replace(',', '.');
                        if (double.TryParse(massStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var massValue))
                        {
                            property.SetMassValue(massValue, MassUnit.MassUnit_Kilograms);
                            return true;
                        }
                        return false;
                        
                    case PropertyType.PropertyType_Angle:
                        var angleStr = ExtractNumericPart(value).Replace(',', '.');
                        if (double.TryParse(angleStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var angleValue))
                        {
                            property.SetAngleValue(angleValue, AngleUnit.AngleUnit_Degrees);
                            return true;
                        }
                        return false;
                        
                    // Any other type is tried as a string. A throw from that attempt returns false
                    // instead of reaching the outer catch.
                    default:
                        _logger.Warn($"Unsupported property type: {propertyType}, attempting string write");
                        try
                        {
                            property.SetStringValue(value);
                            return true;
                        }
                        catch
                        {
                            return false;
                        }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error writing property value: " + value);
                return false;
            }
        }
        
        /// <summary>
        /// Извлекает числовую часть из строки (удаляет единицы измерения типа "мм", "м²", и т.д.)
        /// </summary>
        private string ExtractNumericPart(string value)
        {
            // Null or empty input gives '0', the same as input with no digits, so callers cannot
            // tell a missing value from zero.
            if (string.IsNullOrEmpty(value))
                return "0";
            
            // Извлекаем только цифры, точки, запятые и минус (в начале)
            var result = new System.Text.StringBuilder();
            bool hasDecimalPoint = false;
            bool isFirstChar = true;
            
            var trimmedValue = value.Trim();
            
            // Scans left to right, keeping digits, the first '.' or ',' (written as '.') and a
            // minus only as the first kept character. Spaces, later separators and later minus
            // signs are skipped, and any other character ends the scan. '-12,5 мм' gives '-12.5',
            // '1 000' gives '1000', '1.234,5' gives '1.2345' and '5-3' gives '53'.
            for (int i = 0; i < trimmedValue.Length; i++)
            {
                var c = trimmedValue[i];
                
                if (char.IsDigit(c))
                {
                    result.Append(c);
                    isFirstChar = false;
                }
                else if ((c == '.' || c == ',') && !hasDecimalPoint)
                {
                    // Конвертируем запятую в точку
                    result.Append('.');
                    hasDecimalPoint = true;
                    isFirstChar = false;
                }
                else if (c == '-' && isFirstChar)
                {
                    result.Append(c);
                    isFirstChar = false;
                }
                else if (!char.IsDigit(c) && c != '.' && c != ',' && c != '-' && c != ' ')
                {
                    // Остановка на неотносящихся символах
                    break;
                }
            }
            
            // A result made only of '-' or '.' is returned as is and then fails the callers'
            // TryParse, so those inputs are rejected instead of written.
            return result.Length > 0 ? result.ToString() : "0";
        }

        /// <summary>
        /// Экспортирует шаблон в JSON
        /// </summary>
        private void HandleExportTemplate(JToken data)
        {
            try
            {
                var templateId = data?["templateId"]?.ToString();
                if (string.IsNullOrEmpty(templateId))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // ExportTemplate returns the JSON text. A null or empty result is reported as an
                // unknown template.
                var json = _templateStorage.ExportTemplate(templateId);
                if (string.IsNullOrEmpty(json))
                {
                    SendError("Шаблон не найден");
                    return;
                }
                
                // The template is looked up again only for its name, which is sent as 'template'
                // when the lookup returns null.
                var template = _templateStorage.GetTemplateById(templateId);
                
                var response = new JObject
                {
                    ["templateId"] = templateId,
                    ["templateName"] = template?.Name ?? "template",
                    ["json"] = json
                };
                
                ModulesWeb.SendMessage("TemplateExported", response);
                _logger.Info($"Exported template: {templateId}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error exporting template");
                SendError("Ошибка в модуле 'Конструктор свойств'");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        /// <summary>
        /// Импортирует шаблон из JSON
        /// </summary>
        private void HandleImportTemplate(JToken data)
        {
            try
            {
                var json = data?["json"]?.ToString();
                if (string.IsNullOrEmpty(json))
                {
                    SendError("Ошибка импорта");
                    return;
                }
                
                // A null result covers any input ImportTemplate rejects. Errors it throws end in
                // the catch with the same import-error text, so the panel sees one message for
                // both.
                var template = _templateStorage.ImportTemplate(json);
                if (template == null)
                {
                    SendError("Ошибка импорта");
                    return;
                }
                
                var response = new JObject
                {
                    ["template"] = JObject.FromObject(template),
                    ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
                };
                
                ModulesWeb.SendMessage("TemplateImported", response);
                _logger.Info($"Imported template: {template.Id}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error importing template");
                SendError("Ошибка импорта");
            }
            finally
            {
                SendMessageJobDone();
            }
        }
        
        #endregion

        #region Send Methods

        /// <summary>
        /// Отправляет информацию об объекте в веб-интерфейс
        /// </summary>
        private void SendObjectInfo(ObjectInfo objectInfo)
        {
            try
            {
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.None
                };
                
                // Null members are omitted, so absent fields are missing from the JSON rather than
                // set to null. Errors here are only logged: no ObjectInfoError is sent, and
                // callers go on as if the send succeeded.
                var response = JObject.FromObject(objectInfo, JsonSerializer.Create(settings));
                ModulesWeb.SendMessage("ObjectInfo", response);
                
                _logger.Debug($"Sent object info for ID {objectInfo.Id}: {objectInfo.Name}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error sending object info");
            }
        }

        /// <summary>
        /// Отправляет уведомление об очистке выбора
        /// </summary>
        private void SendSelectionCleared()
        {
            // Clears the cached object as well. Until an object is loaded again, ExecuteTemplate
            // answers with its no-objects error and GetSourceOptions returns an empty list. The
            // message carries a null payload.
            _lastSelectedObjectId = null;
            _currentObjectInfo = null;
            
            ModulesWeb.SendMessage("SelectionCleared", null);
            _logger.Debug("Selection cleared");
        }

        /// <summary>
        /// Отправляет уведомление о множественном выборе
        /// </summary>
        private void SendMultipleSelection(List<int> selectedIds)
        {
            // Carries the count and the full id list in the order GetSelectedObjectIds returned
            // them.
            var payload = new JObject
            {
                ["count"] = selectedIds.Count,
                ["ids"] = JArray.FromObject(selectedIds)
            };
            
            ModulesWeb.SendMessage("MultipleSelection", payload);
            _logger.Debug($"Multiple selection: {selectedIds.Count} objects");
        }

        /// <summary>
        /// Отправляет данные шаблона в веб-интерфейс
        /// </summary>
        private void SendTemplateData(PropertyTemplate template)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None
            };
            
            // Unlike SendTemplateUpdated, the template is serialized with null members omitted,
            // and the reply carries the current unsaved flag.
            var response = new JObject
            {
                ["template"] = JObject.FromObject(template, JsonSerializer.Create(settings)),
                ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
            };
            
            ModulesWeb.SendMessage("TemplateData", response);
        }

        /// <summary>
        /// Отправляет событие обновления шаблона
        /// </summary>
        private void SendTemplateUpdated(PropertyTemplate template)
        {
            // Serialized with default settings, so null members appear as JSON nulls here, while
            // TemplateData omits them.
            var eventData = new JObject
            {
                ["template"] = JObject.FromObject(template),
                ["hasUnsavedChanges"] = _templateStorage.HasUnsavedChanges
            };
            
            ModulesWeb.SendMessage("TemplateUpdated", eventData);
        }

        /// <summary>
        /// Отправляет сообщение об ошибке в веб-интерфейс
        /// </summary>
        private void SendError(string errorMessage)
        {
            var errorData = new JObject
            {
                ["message"] = errorMessage
            };
            
            // Every error from this handler, template and write errors included, goes out under
            // the ObjectInfoError name, so the panel tells them apart only by the text.
            ModulesWeb.SendMessage("ObjectInfoError", errorData);
            _logger.Warn($"Sent error: {errorMessage}");
        }

        #endregion
    }
}
