/*
 * Handles the auto-numbering panel's WebView messages. It reports the current selection and the
 * String/Integer properties of one selected object, and writes consecutive numbers into a chosen
 * property of every selected object inside a single Renga operation. Handle dispatches on the
 * message "Name" to private handlers, and each of them sends the job-done reply from a finally
 * block. Selection watching subscribes to model selection changes; each event restarts a one-shot
 * 200 ms timer, and when the timer fires it hops back to the control's thread through BeginInvoke
 * to re-read the model and push both replies. The subscription handle and the pending timer are
 * the state these paths share, and the timer is only touched under _debounceLock.
 */
using Velveren.Import.Renga;
using RenteVo.Modules.Handlers;
using RenteVo.Modules.PropertyConstructor;
using Newtonsoft.Json.Linq;
using NLog;
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;

using static RenteVo.Modules.AutoNumbering.AutoNumberingConstants;

namespace RenteVo.Modules.AutoNumbering
{
    /// <summary>
    /// Обработчик сообщений для модуля "Автонумератор универсальный"
    /// </summary>
    internal class AutoNumberingHandler : BaseHandler, IModulesMessageHandler
    {
        #region Поля и константы

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Source of the selected object ids and of per-object property info for every read in this
        /// class; it is created once in the constructor from the same plugin object.
        /// </summary>
        private readonly ObjectInfoService _objectInfoService;
        /// <summary>
        /// Non-null only while a selection watch is active; disposing it is how the watch ends, so
        /// start and stop both dispose it before clearing it.
        /// </summary>
        private IDisposable _selectionSubscription;
        /// <summary>
        /// At most one pending debounce timer exists; null means no push is scheduled.
        /// </summary>
        private System.Threading.Timer _selectionPushTimer;

        /// <summary>
        /// Пауза после последнего события SelectionChanged перед чтением модели и отправкой в UI.
        /// </summary>
        private const int SelectionPushDebounceMs = 200;
        /// <summary>
        /// Guards every replace and dispose of _selectionPushTimer, because scheduling can run on
        /// the UI thread while the timer callback runs on a thread-pool thread.
        /// </summary>
        private readonly object _debounceLock = new object();

        #endregion

        #region Конструктор

        /// <summary>
        /// Инициализирует экземпляр <see cref="AutoNumberingHandler"/>.
        /// </summary>
        /// <param name="modulesWeb">Слой работы с WebView и сообщениями.</param>
        /// <param name="handling">Основной плагин модуля.</param>
        public AutoNumberingHandler(ModulesWeb modulesWeb, Modules handling)
            : base(modulesWeb, handling)
        {
            _objectInfoService = new ObjectInfoService(handling);
        }

        #endregion

        #region Методы

        /// <summary>
        /// Проверяет, может ли обработчик обработать сообщение
        /// </summary>
        public bool CanHandle(string messageName)
        {
            // Must name exactly the messages the switch in Handle covers; a name accepted here but
            // missing there falls to the default branch, which only logs and replies.
            return messageName == MSG_GET_SELECTED_OBJECTS ||
                   messageName == MSG_GET_AVAILABLE_PROPERTIES ||
                   messageName == MSG_NUMBER_OBJECTS ||
                   messageName == MSG_START_SELECTION_WATCH ||
                   messageName == MSG_STOP_SELECTION_WATCH;
        }

        /// <summary>
        /// Обрабатывает входящее сообщение от WebView
        /// </summary>
        public void Handle(JObject messageData)
        {
            try
            {
                // A missing "Name" gives null, which reaches the default branch; "Data" may also
                // be null, and only HandleNumberObjects reads it, with null-conditional access.
                var messageName = messageData["Name"]?.ToString();
                var data = messageData["Data"];

                _logger.Info($"AutoNumberingHandler received message: {messageName}");

                switch (messageName)
                {
                    case MSG_GET_SELECTED_OBJECTS:
                        HandleGetSelectedObjects();
                        break;

                    case MSG_GET_AVAILABLE_PROPERTIES:
                        HandleGetAvailableProperties();
                        break;

                    case MSG_NUMBER_OBJECTS:
                        HandleNumberObjects(data);
                        break;

                    case MSG_START_SELECTION_WATCH:
                        HandleStartSelectionWatch();
                        break;

                    case MSG_STOP_SELECTION_WATCH:
                        HandleStopSelectionWatch();
                        break;

                    default:
                        _logger.Warn($"Unknown message in AutoNumberingHandler: {messageName}");
                        // An unknown message still gets the same completion reply that every named
                        // branch sends from its finally block.
                        SendMessageJobDone();
                        break;
                }
            }
            catch (Exception ex)
            {
                // The handlers catch their own errors, so this mainly sees failures while reading
                // messageData, plus exceptions from HandleStopSelectionWatch, which has no catch
                // of its own.
                HandleError("AutoNumberingHandler", ex, ERROR_NUMBERING_FAILED);
            }
        }

        /// <summary>
        /// Получает информацию о выбранных объектах.
        /// </summary>
        private void HandleGetSelectedObjects()
        {
            try
            {
                SendSelectedObjectsFromCurrentSelection();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting selected objects");
                // Any failure while reading the selection is reported to the UI with the "no
                // selection" text, whatever the real cause was.
                SendError(ERROR_NO_SELECTION);
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Получает список свойств, доступных для нумерации, по текущему выделению.
        /// </summary>
        private void HandleGetAvailableProperties()
        {
            try
            {
                SendAvailablePropertiesFromCurrentSelection();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error getting available properties");
                SendError("Ошибка при получении списка свойств");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Подписывается на события выделения в модели Renga и сразу отправляет текущее состояние.
        /// </summary>
        private void HandleStartSelectionWatch()
        {
            try
            {
                // The pending timer is cancelled and the old subscription disposed before
                // subscribing again, so repeated start messages neither stack subscriptions nor
                // let a stale timer fire.
                CancelDebouncedSelectionPush();
                _selectionSubscription?.Dispose();
                _selectionSubscription = null;

                // Without Import no subscription is made, but the current state is still pushed;
                // PushSelectionState itself returns early if the model cannot be queried.
                var import = Handling.Import;
                if (import != null)
                {
                    _selectionSubscription = import.SubscribeModelSelectionChanged(OnModelSelectionChanged);
                }

                // The first push happens right away, so the UI gets the selection without waiting
                // for a selection event.
                PushSelectionState();
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the UI still receives the job-done reply from
                // finally.
                _logger.Warn(ex, "AutoNumbering: StartSelectionWatch failed");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Останавливает подписку на выделение (например, при переключении на другой модуль).
        /// </summary>
        private void HandleStopSelectionWatch()
        {
            try
            {
                // The subscription is disposed before the timer is cancelled, so no late event can
                // schedule a new timer after the cancel.
                _selectionSubscription?.Dispose();
                _selectionSubscription = null;
                CancelDebouncedSelectionPush();
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Реагирует на изменение выделения в модели: планирует отложенную отправку
        /// SelectedObjectsInfo и AvailableProperties, чтобы не читать модель на каждое событие.
        /// </summary>
        private void OnModelSelectionChanged(object sender, EventArgs e)
        {
            // The event can arrive on any thread; when a synchronization context exists,
            // scheduling is posted to it asynchronously, otherwise it runs on the caller's thread,
            // and the lock covers both cases.
            var ctx = ModulesWeb.synchronizationContext;
            if (ctx != null)
            {
                ctx.Post(_ => ScheduleDebouncedPushSelectionState(), null);
            }
            else
            {
                ScheduleDebouncedPushSelectionState();
            }
        }

        /// <summary>
        /// Перезапускает таймер: последняя серия событий выделения даёт одну проверку свойств.
        /// </summary>
        private void ScheduleDebouncedPushSelectionState()
        {
            // Each event disposes the pending timer and starts a new one-shot timer (period
            // Infinite), so events at 0, 50 and 120 ms produce a single fire at about 320 ms.
            lock (_debounceLock)
            {
                _selectionPushTimer?.Dispose();
                _selectionPushTimer = new System.Threading.Timer(
                    OnSelectionPushTimerFired,
                    null,
                    SelectionPushDebounceMs,
                    System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The timer reference is cleared first, so a later event
        /// schedules a fresh timer instead of disposing this finished one.
        /// </summary>
        private void OnSelectionPushTimerFired(object state)
        {
            try
            {
                lock (_debounceLock)
                {
                    _selectionPushTimer?.Dispose();
                    _selectionPushTimer = null;
                }

                // BeginInvoke needs a live window handle, so the push is dropped when the control
                // is gone or has no handle yet.
                if (ModulesWeb == null || ModulesWeb.IsDisposed || !ModulesWeb.IsHandleCreated)
                {
                    return;
                }

                // Model reads and SendMessage run on the control's thread; failures there are
                // logged only at debug level, because this is a background refresh with no reply
                // owed.
                ModulesWeb.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        PushSelectionState();
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "AutoNumbering: PushSelectionState failed");
                    }
                }));
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "AutoNumbering: selection push timer");
            }
        }

        /// <summary>
        /// Used by both the start and stop handlers, so no debounced push outlives a watch being
        /// restarted or ended.
        /// </summary>
        private void CancelDebouncedSelectionPush()
        {
            lock (_debounceLock)
            {
                _selectionPushTimer?.Dispose();
                _selectionPushTimer = null;
            }
        }

        /// <summary>
        /// Отправляет в WebView актуальные SelectedObjectsInfo и AvailableProperties по текущему выделению.
        /// </summary>
        private void PushSelectionState()
        {
            // CanQueryRengaModel comes from the base handler; when the model is not ready, nothing
            // is sent at all, not even empty lists.
            if (!CanQueryRengaModel())
            {
                return;
            }

            SendSelectedObjectsFromCurrentSelection();
            SendAvailablePropertiesFromCurrentSelection();
        }

        private void SendSelectedObjectsFromCurrentSelection()
        {
            // A null or empty selection is reported as an empty id list with count 0, not as an
            // error.
            var objectIds = _objectInfoService.GetSelectedObjectIds();
            if (objectIds == null || objectIds.Count == 0)
            {
                SendSelectedObjectsInfo(new List<int>(), 0);
                return;
            }

            // Сортируем по Id: API Renga не гарантирует порядок по возрастанию.
            var orderedIds = objectIds.OrderBy(id => id).ToList();
            SendSelectedObjectsInfo(orderedIds, orderedIds.Count);
        }

        private void SendAvailablePropertiesFromCurrentSelection()
        {
            // The selection is read again here rather than shared with
            // SendSelectedObjectsFromCurrentSelection, so the two replies may reflect slightly
            // different moments.
            var objectIds = _objectInfoService.GetSelectedObjectIds();
            if (objectIds == null || objectIds.Count == 0)
            {
                SendAvailableProperties(new List<PropertyInfo>());
                return;
            }

            // Only the first id in the service's unsorted order is inspected, so the list reflects
            // that one object; a property missing on other objects shows up later as a per-object
            // failure during numbering.
            var firstObjectId = objectIds[0];
            var objectInfo = _objectInfoService.GetObjectInfo(firstObjectId, false);

            if (objectInfo == null || objectInfo.Properties == null)
            {
                SendAvailableProperties(new List<PropertyInfo>());
                return;
            }

            // Keeps only String and Integer properties, the two types WritePropertyValue can
            // write. Id carries the property GUID as text, which HandleNumberObjects parses back,
            // and names are sorted for display.
            var availableProperties = objectInfo.Properties
                .Where(p => p.TypeName == "String" || p.TypeName == "Integer")
                .Select(p => new PropertyInfo
                {
                    Id = p.Id.ToString(),
                    Name = p.Name,
                    TypeName = p.TypeName
                })
                .OrderBy(p => p.Name)
                .ToList();

            SendAvailableProperties(availableProperties);
        }

        /// <summary>
        /// Обрабатывает запрос на нумерацию выбранных объектов
        /// </summary>
        private void HandleNumberObjects(JToken data)
        {
            try
            {
                // A missing or null startNumber defaults to 1; a value that cannot be read as an
                // int throws, and the outer catch then reports the error.
                var propertyId = data?["propertyId"]?.ToString();
                var startNumber = data?["startNumber"]?.Value<int>() ?? 1;

                // The checks run in a fixed order: property chosen, GUID format, selection,
                // project, model readiness, object collection. Each failure sends one error and
                // returns, and finally still sends job done.
                if (string.IsNullOrEmpty(propertyId))
                {
                    SendError(ERROR_PROPERTY_NOT_SELECTED);
                    return;
                }

                // Парсим GUID свойства
                if (!System.Guid.TryParse(propertyId, out var propertyGuid))
                {
                    SendError("Неверный формат ID свойства");
                    return;
                }

                var objectIds = _objectInfoService.GetSelectedObjectIds();
                if (objectIds == null || objectIds.Count == 0)
                {
                    SendError(ERROR_NO_SELECTION);
                    return;
                }

                var project = Handling.Import?.GetProject();
                if (project == null)
                {
                    SendError(ERROR_PROJECT_NOT_OPEN);
                    return;
                }

                if (!CanQueryRengaModel())
                {
                    SendError("Модель Renga ещё не готова — повторите через несколько секунд");
                    return;
                }

                var modelObjects = project.Model?.GetObjects();
                if (modelObjects == null)
                {
                    SendError("Не удалось получить коллекцию объектов модели");
                    return;
                }

                // Numbers follow ascending id order, the same order shown in SelectedObjectsInfo;
                // for example, start 10 over ids [7, 3, 5] gives 3→10, 5→11, 7→12.
                var orderedObjectIds = objectIds.OrderBy(id => id).ToList();

                // Создаём операцию в Renga для корректного обновления UI
                var operation = project.CreateOperation();
                if (operation == null)
                {
                    SendError("Не удалось создать операцию редактирования");
                    return;
                }

                // Every write below happens between Start and either Apply or Rollback.
                operation.Start();
                _logger.Info("Operation started for numbering objects");

                int successCount = 0;
                int failCount = 0;
                var errors = new List<string>();

                try
                {
                    // Per-object failures are counted, collected as messages and skipped, and the
                    // loop continues with the next object.
                    for (int i = 0; i < orderedObjectIds.Count; i++)
                    {
                        try
                        {
                            var objectId = orderedObjectIds[i];
                            // The number comes from the position in the sorted list, so a failed
                            // object still uses up its number: with start 1 and a missing second
                            // object, the numbers written are 1 and 3.
                            var number = startNumber + i;

                            // Получаем модельный объект из коллекции
                            var modelObject = modelObjects.GetById(objectId);
                            if (modelObject == null)
                            {
                                _logger.Warn($"Object {objectId} not found");
                                failCount++;
                                errors.Add($"Объект {objectId}: не найден");
                                continue;
                            }

                            // Получаем контейнер свойств
                            var propertyContainer = modelObject.GetProperties();
                            if (propertyContainer == null)
                            {
                                _logger.Warn($"Property container not found for object {objectId}");
                                failCount++;
                                errors.Add($"Объект {objectId}: контейнер свойств не найден");
                                continue;
                            }

                            // Проверяем наличие свойства
                            if (!propertyContainer.Contains(propertyGuid))
                            {
                                _logger.Warn($"Property {propertyId} not found on object {objectId}");
                                failCount++;
                                errors.Add($"Объект {objectId}: свойство не найдено");
                                continue;
                            }

                            // Получаем свойство по GUID
                            var property = propertyContainer.Get(propertyGuid);
                            if (property == null)
                            {
                                _logger.Warn($"Could not get property {propertyId} from object {objectId}");
                                failCount++;
                                errors.Add($"Объект {objectId}: не удалось получить свойство");
                                continue;
                            }

                            // Записываем номер в свойство
                            var success = WritePropertyValue(property, number.ToString());
                            if (success)
                            {
                                successCount++;
                                _logger.Debug($"Successfully wrote number '{number}' to property {propertyId} of object {objectId}");
                            }
                            else
                            {
                                failCount++;
                                _logger.Warn($"Failed to write number to property {propertyId} of object {objectId}");
                                errors.Add($"Объект {objectId}: не удалось записать значение");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, $"Error processing object {orderedObjectIds[i]}");
                            failCount++;
                            errors.Add($"Объект {orderedObjectIds[i]}: {ex.Message}");
                        }
                    }

                    // Применяем операцию только если были успешные записи
                    if (successCount > 0)
                    {
                        operation.Apply();
                        _logger.Info($"Operation applied: {successCount} objects numbered");
                    }
                    else
                    {
                        operation.Rollback();
                        _logger.Warn("Operation rolled back: no successful writes");
                    }
                }
                catch (Exception ex)
                {
                    // Covers exceptions thrown outside the per-object catch: the operation is
                    // rolled back, and the rethrow reaches the outer catch, which sends an error
                    // instead of a result.
                    operation.Rollback();
                    _logger.Error(ex, "Error during numbering operation");
                    throw;
                }

                // The result and the telemetry event are sent only when the operation was applied
                // or rolled back without throwing.
                SendNumberingResult(successCount, failCount, errors);
                Velveren.Interface.Telemetry.Publish(Handling.Broker, "Modules", "AutoNumber", "{\"moduleId\":\"AutoNumbering\"}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in HandleNumberObjects");
                SendError($"Ошибка при нумерации: {ex.Message}");
            }
            finally
            {
                SendMessageJobDone();
            }
        }

        /// <summary>
        /// Записывает значение в свойство
        /// </summary>
        private bool WritePropertyValue(IProperty property, string value)
        {
            // Never throws: any type other than String or Integer, a value that cannot be parsed,
            // or an API exception gives false, which the caller counts as a failure.
            try
            {
                var propType = property.Type;
                _logger.Debug($"WritePropertyValue: Type={propType}, Value='{value}'");

                // Записываем значение в зависимости от типа свойства
                switch (propType)
                {
                    case PropertyType.PropertyType_String:
                        property.SetStringValue(value);
                        return true;

                    case PropertyType.PropertyType_Integer:
                        if (int.TryParse(value, out var intValue))
                        {
                            property.SetIntegerValue(intValue);
                            return true;
                        }
                        _logger.Warn($"Could not parse '{value}' as integer");
                        return false;

                    default:
                        _logger.Warn($"Unsupported property type: {propType}");
                        return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error writing property value: {value}");
                return false;
            }
        }

        /// <summary>
        /// Отправляет информацию о выбранных объектах в WebView
        /// </summary>
        private void SendSelectedObjectsInfo(List<int> objectIds, int count)
        {
            // Both callers pass count equal to the list length.
            var response = new JObject
            {
                ["objectIds"] = JArray.FromObject(objectIds),
                ["count"] = count
            };

            ModulesWeb.SendMessage(MSG_SELECTED_OBJECTS_INFO, response);
        }

        /// <summary>
        /// Отправляет список доступных свойств в WebView
        /// </summary>
        private void SendAvailableProperties(List<PropertyInfo> properties)
        {
            var response = new JObject
            {
                ["properties"] = JArray.FromObject(properties)
            };

            ModulesWeb.SendMessage(MSG_AVAILABLE_PROPERTIES, response);
        }

        /// <summary>
        /// Отправляет результат нумерации в WebView
        /// </summary>
        private void SendNumberingResult(int successCount, int failCount, List<string> errors)
        {
            var response = new JObject
            {
                ["successCount"] = successCount,
                ["failCount"] = failCount,
                ["errors"] = JArray.FromObject(errors)
            };

            ModulesWeb.SendMessage(MSG_NUMBERING_RESULT, response);
        }

        /// <summary>
        /// Отправляет сообщение об ошибке в WebView
        /// </summary>
        private void SendError(string errorMessage)
        {
            // Wraps the text in an Exception so that errors from this module go through the base
            // HandleError reporting path.
            HandleError("AutoNumbering", new Exception(errorMessage), errorMessage);
        }

        #endregion
    }

    /// <summary>
    /// Информация о свойстве для отправки в UI
    /// </summary>
    internal class PropertyInfo
    {
        /// <summary>
        /// The property GUID as a string, parsed back in HandleNumberObjects.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
    }
    
}
