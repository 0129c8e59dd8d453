using Velveren.Common;
using Velveren.Geometry;
using Velveren.Interface;
using RenteVo.ObjectManager.Services;
using Velveren.Transfer;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Renga;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static System.Collections.Specialized.BitVector32;
using Action = System.Action;
using Control = System.Windows.Forms.Control;
using Message = Velveren.Interface.Message;
using NlogLogger = NLog.Logger;
using Velveren.Config;
using IOFile = System.IO.File;
using IOPath = System.IO.Path;

namespace RenteVo.ObjectManager
{
    public partial class Handling : Velveren.Interface.IRengaPlugin, IDisposable, IBrokerClient, IRengaProjectLifecycleListener
    {
        private static readonly NlogLogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Copies the configured properties from one mesh of a device/controller pair to the other.
        /// Only "toControl" makes the device the donor; any other direction value makes the
        /// controller the donor and the device the target.
        /// </summary>
        public void SyncNumberingOnePair(int deviceId, int controlId, string direction)
        {
            logger.Info($"Синхронизация нумерации: device={deviceId}, control={controlId}, direction={direction}");
            try
            {
                var donorId = direction == "toControl" ? deviceId : controlId;
                var targetId = direction == "toControl" ? controlId : deviceId;
                // Both meshes are loaded with their properties in one call, so the donor and the
                // target are read from the same model state.
                var meshes = import.GetMeshesWithParamById(
                    new List<int> { donorId, targetId },
                    true, false, false, null, null, false, null, null);
                var donor = meshes.FirstOrDefault(m => m.id == donorId);
                var target = meshes.FirstOrDefault(m => m.id == targetId);
                // If either mesh or its property list is missing, the method logs and returns
                // without writing anything.
                if (donor == null || target == null || donor.properties == null || target.properties == null)
                {
                    logger.Warn($"Синхронизация: не удалось загрузить меши device={deviceId} control={controlId}");
                    return;
                }
                var config = Configuration<Config>.Instance.ConfigObject;
                // With no configured property list there is nothing to copy, so the target is left
                // as it is.
                if (config?.copyProperty?.listName == null) return;
                var names = config.copyProperty.listName;
                var list = new List<string>(names);
                // When synonyms are enabled, each configured name is expanded with its synonyms.
                // Distinct keeps a name reached twice from being matched twice.
                if (config.copyProperty.withSinonim)
                {
                    foreach (var pr in names)
                    {
                        var s = sinonims.SynonymToArray(pr);
                        if (s != null) list.AddRange(s);
                    }
                    names = list.Distinct().ToArray();
                }
                var updates = new Dictionary<Guid, object>();
                foreach (var donorProp in donor.properties)
                {
                    // A donor property with a null value is skipped, so the target keeps its
                    // current value for that name.
                    if (donorProp.Value == null || !names.Contains(donorProp.Name)) continue;
                    var targetProp = target.properties.FirstOrDefault(p => p.Name == donorProp.Name);
                    // A null Name marks the default result of FirstOrDefault. That means the
                    // target has no property with that name, so nothing is written for it.
                    if (targetProp.Name != null)
                        updates[targetProp.Id] = donorProp.Value;
                }
                // Only the target mesh is written, and all of its matched properties go in a
                // single call.
                if (updates.Count > 0)
                {
                    var dict = new Dictionary<int, Dictionary<Guid, object>>
                    {
                        { targetId, updates }
                    };
                    import.SetMeshesPropertyValues(dict, false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка синхронизации нумерации одной пары");
            }
        }

        /// <summary>
        /// This can run more than once. The request handler, the lifecycle subscription and the
        /// journal and view handlers are removed before being added again, so an event is not
        /// delivered twice.
        /// </summary>
        public void InitBrokerClient(IMessageBroker broker)
        {
            _broker = broker;
            try { _broker.Unsubscribe("renga/request/objectmanager", GetMessage); } catch { }
            _broker.Subscribe("renga/request/objectmanager", GetMessage);

            _lifecycleSubscription?.Dispose();
            _lifecycleSubscription = RengaProjectLifecycle.Subscribe(_broker, this, PluginName);

            if (_journalHandler != null)
            {
                try { _broker.Unsubscribe("renga/event/navigator/journalRawDelta", _journalHandler); } catch { }
            }

            _journalHandler = OnJournalRawDelta;
            _broker.Subscribe("renga/event/navigator/journalRawDelta", _journalHandler);

            if (_viewHandler != null)
            {
                try { _broker.Unsubscribe("renga/event/view/changed", _viewHandler); } catch { }
            }

            _viewHandler = _ => FormNumeratorOverlay.SyncWithActiveView();
            _broker.Subscribe("renga/event/view/changed", _viewHandler);
        }

        /// <summary>
        /// Структура / p21 из отсечения по дельте → панель объектов; только p21 → точечный PATCH
        /// (через отдельный debounce).
        /// </summary>
        private void OnJournalRawDelta(Velveren.Interface.Message message)
        {
            try
            {
                // A payload that cannot be parsed is ignored.
                if (!RengaJournalRawDelta.TryParse(message?.Payload, out var structAdd, out var structRm, out var p21)) return;

                // Structure additions and removals go to the panel at once. Only p21 edits wait
                // for the debounce.
                if (structAdd.Count > 0 || structRm.Count > 0)
                {
                    var panel = ObjectManagerWeb.GetInstanceIfExists();
                    if (panel != null && !panel.IsDisposed)
                        panel.OnJournalStructureChanged(structAdd.Count, structRm.Count);
                }

                if (p21.Count == 0) return;

                // The pending set is shared with the debounced flush, so every access to it is
                // made under _journalLock.
                lock (_journalLock)
                {
                    foreach (var u in p21)
                    {
                        if (string.IsNullOrWhiteSpace(u)) continue;
                        _pendingEditedUniqueIds.Add(u);
                    }
                }

                // Each delta re-arms the debounce, so a burst of edits ends in one flush
                // SelectionDebounceMs after the last one.
                ArmJournalPatchDebounce();
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "ObjectManager OnJournalRawDelta failed");
            }
        }

        private void ArmJournalPatchDebounce()
        {
            if (_journalDebounce == null)
                _journalDebounce = new RengaSelectionDebounce();
            var panel = ObjectManagerWeb.GetInstanceIfExists();
            // The panel is passed as the control the flush runs through, and null is passed when
            // it is closed.
            _journalDebounce.Arm(
                SelectionDebounceMs,
                FlushJournalMeshesPatch,
                panel != null && !panel.IsDisposed ? (Control)panel : null);
        }

        private void CancelJournalDebounce()
        {
            _journalDebounce?.Cancel();
            // Pending ids are dropped so that edits from a closing project are never applied to
            // the next one.
            lock (_journalLock) { _pendingEditedUniqueIds.Clear(); }
        }

        private void FlushJournalMeshesPatch()
        {
            List<string> batch;
            // The batch is taken and the set cleared under the lock. Edits that arrive while the
            // batch is applied are kept for the next flush.
            lock (_journalLock)
            {
                if (_pendingEditedUniqueIds.Count == 0) return;
                batch = _pendingEditedUniqueIds.ToList();
                _pendingEditedUniqueIds.Clear();
            }
            var panel = ObjectManagerWeb.GetInstanceIfExists();
            // Without a live panel the batch is dropped, not requeued.
            if (panel == null || panel.IsDisposed) return;

            import?.ComGuard.TryHeal();
            // If the model cannot be queried, the batch is put back and the debounce re-armed.
            // Retries go on until a query is possible or the debounce is cancelled.
            if (import == null || !import.ComGuard.CanQueryModel())
            {
                lock (_journalLock)
                {
                    foreach (var u in batch) _pendingEditedUniqueIds.Add(u);
                }
                ArmJournalPatchDebounce();
                return;
            }

            try
            {
                // When the panel does not accept the batch, it is requeued the same way as when
                // the model is unavailable.
                if (!panel.TryApplyJournalEditedUniqueIds(batch))
                {
                    lock (_journalLock)
                    {
                        foreach (var u in batch) _pendingEditedUniqueIds.Add(u);
                    }
                    ArmJournalPatchDebounce();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "ObjectManager FlushJournalMeshesPatch failed");
            }
        }

        public void OnProjectBeforeClose()
        {
            try
            {
                // Pending debounces are cancelled before the hook is disposed, so no delayed flush
                // reaches a project that is closing.
                CancelJournalDebounce();
                CancelSelectionDebounce();
                FormNumeratorOverlay.Suspend();
                DisposeHook();
            }
            catch (Exception ex) { logger.Error(ex, "ObjectManager BeforeProjectClose DisposeHook failed"); }
        }

        public void OnProjectOpened(string filePath)
        {
            try
            {
                if (import == null) return;
                // The old hook is disposed before a new one is made, so only one hook is active
                // per opened project.
                DisposeHook();
                InitHook();
                FormNumeratorOverlay.EnsureFromConfig();
                if (NeedSelectionUi())
                    SelectionAction(null, EventArgs.Empty);
            }
            catch (Exception ex) { logger.Error(ex, "ObjectManager project opened InitHook restore failed"); }
        }

        public void OnProjectClosed()
        {
            try
            {
                CancelJournalDebounce();
                CancelSelectionDebounce();
                logger.Info("Project closed - resetting ObjectManager configuration");
                FormNumeratorOverlay.Suspend();
                // The singleton is reset and reloaded from the config file, so the next project
                // starts from the file's settings and not from values left in memory.
                Configuration<Config>.ResetInstance();
                ToolPackageConventions.EnsureToolConfigLayout("ObjectManager");
                Configuration<Config>.Instance.LoadConfig(Const.fileConfig, true);

                var panel = ObjectManagerWeb.GetInstanceIfExists();
                if (panel != null && !panel.IsDisposed)
                {
                    try
                    {
                        // Invoke runs the clear on the panel's UI thread and blocks until it
                        // finishes.
                        panel.Invoke(new System.Action(() => panel.ClearSelectionState()));
                    }
                    catch (Exception uiEx)
                    {
                        logger.Error(uiEx, "Error clearing ObjectManager selection on project close");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error resetting configuration on project close");
            }
        }

        public void GetMessage(Message message)
        {
            string topic = message.Topic;
            // Parse is outside the try, so malformed JSON gets no response. A message without
            // "action" is also ignored with no response.
            JObject body = JObject.Parse(message.Payload);
            if (body["action"] != null)
            {
                string action = (string)body["action"];
                string source = (string)body["source"];
                // The id cast is outside the inner try as well, so a request without a valid "id"
                // gets no response.
                Guid id = (Guid?)body["id"] ?? Guid.Empty; // 005 шлёт copytext без id
                string payload;
                try
                {
                    switch (action)
                    {
                        case "autonumerator":
                            AutoNumerator(null);
                            break;
                        case "setroutedata":
                            SetRouteData(null);
                            break;
                        case "setroomtomesh":
                            SetRoomToMesh(null);
                            break;
                        case "copypropertyfromobjstoctrls":
                            CopyPropertyFromObjsToCtrls(null);
                            break;
                        case "copypropertyfromctrlstoobjs":
                            CopyPropertyFromCtrlsToObjs(null);
                            break;
                        case "getTextWithGeometry":
                            var textsWithGeometry = GetTextWithGeometry(body);
                            payload = JsonConvert.SerializeObject(new { result = "ok", id = id.ToString(), objects = textsWithGeometry });
                            _broker.Publish(new Message($"renga/response/{source}", payload));
                            // This returns early because the response, with its objects, has
                            // already been published. Falling through would send a second "ok".
                            return;
                       case "copytext":
                            var textIds = body["ids"] is JArray idsArr && idsArr.Count > 0
                                ? idsArr.ToObject<List<int>>()
                                : null;
                            // Without "ids" an empty list is passed, and the handling of that case
                            // is left to CopyTextFromRichTextToProperty.
                            CopyTextFromRichTextToProperty(textIds ?? new List<int>());
                            break;
                    }
                    payload = JsonConvert.SerializeObject(new { result = "ok", id = id.ToString() });
                }
                catch (Exception e)
                {
                    payload = JsonConvert.SerializeObject(new { result = "error", id = id.ToString(), error = e.Message });
                }
                // Every handled action, including failures, gets exactly one response on
                // renga/response/{source}, carrying the request id.
                _broker.Publish(new Message($"renga/response/{source}", payload));
            }
        }

        /// <summary>
        /// Получает все объекты Text с их геометрией (границами)
        /// </summary>
        /// <param name="json">JSON объект из сообщения, может содержать массив "ids"</param>
        /// <returns>Список объектов с данными для плагина Numerator</returns>
        private List<object> GetTextWithGeometry(JObject json)
        {
            var result = new List<object>();
            
            // Определяем объекты для обработки
            List<int> ids = null;
            // Ids from the request take precedence. Otherwise the live selection is used, then the
            // cached current_selection.
            if (json["ids"] is JArray idsArray && idsArray.Count > 0)
            {
                ids = idsArray.ToObject<List<int>>();
            }
            
            if (ids == null || ids.Count == 0)
            {
                ids = import.GetSelectedObjects();
                if (ids == null)
                    ids = import.current_selection ?? new List<int>();
            }
            
            if (ids == null || ids.Count == 0)
            {
                return result;
            }
            
            Renga.IProject project = import.GetProject();
            if (project == null)
            {
                logger.Warn("GetTextWithGeometry: проект недоступен");
                return result;
            }
            
            Renga.IModelObjectCollection objects = project.Model.GetObjects();
            // Only objects of this type id are reported. Any other object in the list is skipped
            // silently.
            Guid textTypeGuid = new Guid("da557027-f243-4331-bb5b-853abc437cd7");
            
            foreach (int id in ids)
            {
                try
                {
                    Renga.IModelObject modelObject = objects.GetById(id);
                    if (modelObject == null || modelObject.ObjectType != textTypeGuid)
                        continue;
                    
                    Renga.ITextObject textObject = modelObject as Renga.ITextObject;
                    if (textObject == null)
                        continue;

                    Renga.IRichTextDocument document = textObject.GetRichTextDocument();
                    if (document == null)
                        continue;
                    string text = ExtractTextFromRichText(document);
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    Renga.Rect bounds = textObject.BoundRect;
                    double left = bounds.Left;
                    double right = bounds.Right;
                    double bottom = bounds.Bottom;
                    double top = bounds.Top;
                    
                    // Нормализуем границы (Left < Right, Bottom < Top)
                    if (left > right)
                    {
                        var temp = left;
                        left = right;
                        right = temp;
                    }
                    if (bottom > top)
                    {
                        var temp = bottom;
                        bottom = top;
                        top = temp;
                    }
                    
                    // Применяем офсет уровня, если объект на уровне
                    Renga.ILevelObject levelObject = modelObject as Renga.ILevelObject;
                    if (levelObject != null)
                    {
                        // The level origin is added after normalizing. For example, bounds from 10
                        // to 30 on a level with origin X = 100 become 110 to 130. Only X and Y are
                        // shifted.
                        Renga.IPlacement3D levelPlacement = levelObject.GetPlacement();
                        if (levelPlacement != null)
                        {
                            Renga.Point3D levelOrigin = levelPlacement.Origin;
                            left += levelOrigin.X;
                            right += levelOrigin.X;
                            bottom += levelOrigin.Y;
                            top += levelOrigin.Y;
                        }
                    }
                    
                    result.Add(new 
                    { 
                        id = id,
                        text = text.Trim(),
                        geometry = new { left = left, right = right, bottom = bottom, top = top }
                    });
                }
                catch (Exception ex)
                {
                    // A failure on one object is logged at Debug and skips only that object.
                    logger.Debug(ex, $"GetTextWithGeometry: ошибка для id={id}");
                }
            }
            
            return result;
        }

        /// <summary>
        /// Извлекает данные нумерации из текста.
        /// Возвращает результат разбора или null
        /// </summary>
        private (string contype, int cab, int lin, int dev)? ParseNumberingFromText(string text)
        {
            // Returns null when the text holds no numbering.
            var parsed = TextNumberingTransferService.ParseNumberingFromText(text);
            return parsed == null ? null : (parsed.Contype, parsed.Cab, parsed.Lin, parsed.Dev);
        }

        /// <summary>
        /// Извлекает текст из IRichTextDocument
        /// </summary>
        private string ExtractTextFromRichText(Renga.IRichTextDocument document)
        {
            return TextNumberingTransferService.ExtractTextFromRichText(document);
        }
        /// <summary>
        /// Выделяет из всех Mesh`ей одного Entity все имена групп <see cref="Aw.Geometry.Property"/>
        /// </summary>
        /// <param name="m">Один Entity</param>
        /// <returns>Список имен групп</returns>
        private IEnumerable<object> GetGroupValues(Mesh m) =>
            from p in m.properties
            where sinonims.similary["grp"].Contains(p.Name)
            select p.Value;

        /// <summary>
        /// Получение значения числового свойства шкафа, линии или устройства из списка синонимов
        /// </summary>
        /// <param name="mesh">Объект <see cref="Mesh"/>, который будем изучать на наличие нужного свойства.</param>
        /// <param name="synonyms">Сипсок синонимов названия этого свойства в модели.</param>
        /// <returns>Либо значение свойства, либо null, если параметр не найден. </returns>
        internal static int? GetIntValue(Mesh mesh, string[] synonyms)
        {
            if (mesh?.properties == null) return null;
            // The first property whose name is in the synonym list wins. Property order decides
            // this, not synonym order.
            var prop = mesh.properties.FirstOrDefault(pp => synonyms.Contains(pp.Name));

            // Вернём значение или null, если параметр не найден.
            if (prop.Name == null || prop.Value == null) return null;

            var val = prop.Value.ToString();
            if (int.TryParse(val, out var iv))
                return iv;
            // If the value is not an integer, it is parsed as a double and truncated toward zero,
            // so "12.7" gives 12 and "-3.9" gives -3.
            if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var dv))
                return (int)dv;
            return null;
        }

        private string GetConnectionType(Mesh mesh)
        {
            if (mesh?.properties == null) return "";
            // With no "contype" synonyms configured, every mesh has an empty connection type.
            if (!sinonims.similary.TryGet("contype", out string[] vs)) return "";
            var prop = mesh.properties
                .FirstOrDefault(pp => sinonims.similary["contype"].Contains(pp.Name));

            if (prop.Name == null || prop.Value == null)
                return "";

            var value = prop.Value.ToString().Trim();
            // A value that is only whitespace becomes "".
            return string.IsNullOrEmpty(value) ? "" : value;
        }
        private string GetGroupName(Mesh mesh)
        {
            if (mesh?.properties == null) return null;
            var prop = mesh.properties.FirstOrDefault(pp => sinonims.similary["grp"].Contains(pp.Name));

            // Вернём значение или null, если параметр не найден.
            if (prop.Name == null || prop.Value == null) return null;
            return prop.Value.ToString();
        }

#if false // повтор GetLevelId(Mesh): действует форма из Handling.PairLookup
        internal static int? GetLevelId(Mesh mesh)
        {
            if (mesh?.properties == null) return null;
            var prop = mesh.properties.FirstOrDefault(pp => pp.Name == "LevelId");

            // A missing or non-integer LevelId gives null.
            return prop.Name != null && prop.Value != null && int.TryParse(prop.Value.ToString(), out var val) ? val : (int?)null;
           
        }
#endif

        

        /// <summary>
        /// The label value must equal "Контрол" exactly: the comparison is ordinal, with no
        /// trimming and no case folding.
        /// </summary>
        private bool IsController(Mesh mesh) =>
            mesh?.properties != null && mesh.properties.Any(y => sinonims.similary["label"].Contains(y.Name) && y.Value != null && y.Value.ToString() == "Контрол");


        /// <summary>
        /// This needs the exact label value "Устройство DALI".
        /// </summary>
        private bool IsDaliDevice(Mesh mesh) =>
            mesh?.properties != null && mesh.properties.Any(y => sinonims.similary["label"].Contains(y.Name) && y.Value != null && y.Value.ToString() == "Устройство DALI");


        /// <summary>
        /// Позволяет определить, является ли пара "УГО" и "Линия" объектов парой Устройство - Контрлоллер указанного бренда.
        /// </summary>
        /// <param name="device">УГО устройства</param>
        /// <param name="control">УГО контроллера</param>
        /// <returns>True - если пара является парой УГО - Линия и оба меша содержат одинаковые значения имени шкафа, имени линии и номера подключения.</returns>
        private bool IsDeviceControllerPair(Mesh device, Mesh control)
        {
            // Находим значения имени шкафа, имени линии и номера подключения УГО устройства
            var cabD = GetIntValue(device, sinonims.similary["cab"]);
            // A pair needs all six numbers to be present and equal. For example, device 1/2/3 and
            // controller 1/2/3 match, but a missing line number on either side never matches.
            var linD = GetIntValue(device, sinonims.similary["lin"]);
            var devD = GetIntValue(device, sinonims.similary["dev"]);
            // Находим значения имени шкафа, имени линии и номера подключения УГО контроллера
            var cabC = GetIntValue(control, sinonims.similary["cab"]);
            var linC = GetIntValue(control, sinonims.similary["lin"]);
            var devC = GetIntValue(control, sinonims.similary["dev"]);
            // Имя шкафа, имя линии и номер подключения УГО устройства действительны
            if (!(cabD is null || linD is null || devD is null))
            {
                // Имя шкафа, имя линии и номер подключения УГО контроллера действительны
                if (!(cabC is null || linC is null || devC is null))
                {
                    // Все параметры УГО устройства и линии совпадают. Значит - объекты пары
                    if (cabD == cabC && linD == linC && devD == devC)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool HaveSameConnectionType(Mesh first, Mesh second)
        {
            if (first == null || second == null) return false;
            var l1 = (GetConnectionType(first) ?? "").Trim();
            var l2 = (GetConnectionType(second) ?? "").Trim();
            // An empty connection type on either side counts as compatible. Only two non-empty
            // types that differ keep the pair apart.
            if (l1.Length == 0 || l2.Length == 0) return true;
            return string.Equals(l1, l2, StringComparison.Ordinal);
        }
        private bool IsControllerProperty(Property y) => sinonims.similary["label"].Contains(y.Name) && y.Value != null && y.Value.ToString() == "Контрол";
        private bool IsDaliDeviceProperty(Property y) => sinonims.similary["label"].Contains(y.Name) && y.Value != null && y.Value.ToString() == "Устройство DALI";

        /// <summary>
        /// Meshes in the list that are missing from data.geometry keep their grids.
        /// </summary>
#if false // не вызывается; тип cc нигде не объявлен
        static void RestoreGrids(IEnumerable<Mesh> list, ref cc data)
        {
            foreach (var mesh in data.geometry)
            {
                var meshOld = list.FirstOrDefault(m => m.id == mesh.id);
                if (meshOld != null && meshOld.id == mesh.id)
                {
                    // Заново устанавливаем грани геометрии, т.к. их затирают
                    meshOld.grids = mesh.grids;
                }
            }
        }
#endif

        /// <summary>
        /// Ключ для поиска пары управляющего устройства и контроллера именно в одном помещении.
        /// Имена шкафа/линии/контроллера и тип совпадают — без высоты уровня разные помещения сливаются в один ключ.
        /// </summary>
        private readonly struct PairLookupKey : IEquatable<PairLookupKey>
        {
            public PairLookupKey(string groupName, float? levelHeight)
            {
                GroupName = groupName;
                LevelHeight = levelHeight;
            }

            public string GroupName { get; }
            public float? LevelHeight { get; }

            public bool Equals(PairLookupKey other)
            {
                // A key without a level height is never equal to any key, not even an identical
                // one. Dictionary lookups with such a key always miss.
                if (!LevelHeight.HasValue || !other.LevelHeight.HasValue) return false;
                return string.Equals(GroupName, other.GroupName, StringComparison.Ordinal)
                    && Math.Abs(LevelHeight.Value - other.LevelHeight.Value) < 0.001f;
            }

            public override bool Equals(object obj) => obj is PairLookupKey k && Equals(k);

            public override int GetHashCode()
            {
                // The hash rounds the height to three decimals, so heights that are equal under
                // the tolerance usually share a bucket.
                var h = System.HashCode.Combine(GroupName ?? "",
                    LevelHeight.HasValue ? Math.Round(LevelHeight.Value, 3).GetHashCode() : 0);
                return h;
            }
        }
    }
}
