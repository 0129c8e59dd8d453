/*
 * Finds which ports of Renga model objects are joined to routes, and which object pairs a route
 * connects. A process-wide three-state flag records whether the per-port route query works.
 * TryIsPortConnectedToRoute sets that flag on its first answer or failure, and every other method
 * branches on it. While the query works, objects are visited port by port, and each connected
 * port's route is resolved through GetById and matched to its end with TryGetRouteEndpoint; once
 * the query has failed, a scan of every route object in the model takes its place. Results are
 * merged into caller-owned dictionaries and sets, NormalizeObjectPair gives order-free pair keys,
 * and an optional callback receives each link found.
 */
using System;
using System.Collections.Generic;

namespace RenteVo.Generator.Infrastructure
{
     /// <summary>Кэш привязки маршрутов к портам объекта (рекомендации Renga API §3.5, кэширование вычислений ready()).</summary>
     internal readonly struct PortRouteLinkInfo
     {
          /// <summary>
          /// Holds one end of a route as seen from an object: OtherObjectId is the object at the
          /// opposite end, and IsSourceEndpoint is true when this object is the route's source.
          /// ScopedRouteScan is the only code here that builds one.
          /// </summary>
          public PortRouteLinkInfo(int routeId, int portIndex, int otherObjectId, int systemStyleId, bool isSourceEndpoint)
          {
               RouteId = routeId;
               PortIndex = portIndex;
               OtherObjectId = otherObjectId;
               SystemStyleId = systemStyleId;
               IsSourceEndpoint = isSourceEndpoint;
          }

          public int RouteId { get; }
          public int PortIndex { get; }
          public int OtherObjectId { get; }
          public int SystemStyleId { get; }
          public bool IsSourceEndpoint { get; }
     }

     /// <summary>Результат одного прохода <see cref="RengaPortRouteHelper.MergePortRouteDataForObjects"/>.</summary>
     internal sealed class PortRouteQueryResult
     {
          /// <summary>Сколько объектов модели проанализировано (<see cref="Renga.IModelObjectCollection.GetById"/>).</summary>
          public int ObjectCount { get; set; }
          /// <summary>Сколько портов объекта опрошено (<see cref="Renga.IPort.HasConnectionWithRoute"/>).</summary>
          public int PortCount { get; set; }
          /// <summary>Сколько привязок «объект ↔ маршрут» найдено (ResConfig §9.6.4).</summary>
          public int LinkCount { get; set; }
          /// <summary>Использовался legacy-скан маршрутов (Renga 4.0–4.2).</summary>
          public bool UsedLegacyFallback { get; set; }
     }

     /// <summary>
     /// Привязка портов к маршрутам Renga API 4.2+ через <see cref="Renga.IPort.ConnectedRouteId"/>
     /// (ResConfig §9.6.4, рекомендации ResConfig_API_runtime.md §3.5).
     /// Legacy-скан всех маршрутов — только Renga 4.0–4.2 (при ошибке COM).
     /// </summary>
     internal static class RengaPortRouteHelper
     {
          /// <summary>
          /// 1 = <see cref="Renga.IPort.HasConnectionWithRoute"/> работает,
          /// -1 = отсутствует или вернул ошибку (Renga 4.0–4.2, legacy-скан маршрутов).
          /// </summary>
          private static int _portRouteApiState; // 0=неизвестно, 1=OK, -1=недоступен

          /// <summary>Renga 4.0–4.2: полный скан маршрутов вместо точечного запроса по порту.</summary>
          internal static bool IsLegacyPortRouteRuntime => _portRouteApiState < 0;

          /// <summary>
          /// Возвращает <c>true</c>, если порт соединён с маршрутом.
          /// При <c>true</c> устанавливает <paramref name="routeId"/> из <see cref="Renga.IPort.ConnectedRouteId"/>.
          /// </summary>
          internal static bool TryIsPortConnectedToRoute(Renga.IPort port, out int routeId)
          {
               // The out value is cleared first, so every false return leaves routeId at 0.
               routeId = 0;
               if (port == null) return false;
               // Once the query is marked unavailable it is not tried again, and nothing in this
               // class resets the flag. Every later call returns false and callers go to the route
               // scan.
               if (_portRouteApiState < 0) return false;
               try
               {
                    bool connected = port.HasConnectionWithRoute();
                    // The first call that returns without throwing marks the API as working,
                    // whether or not the port is connected.
                    if (_portRouteApiState == 0)
                         _portRouteApiState = 1;
                    if (!connected)
                         return false;
                    routeId = port.ConnectedRouteId();
                    // A connected port whose reported route id is not positive counts as
                    // unconnected, but the working state stays set.
                    return routeId > 0;
               }
               catch (MissingMethodException)
               {
                    // A missing method or a COM failure is taken to mean this runtime lacks the
                    // query. Setting -1 makes IsLegacyPortRouteRuntime true for all later calls,
                    // including ones inside a loop that is already running.
                    _portRouteApiState = -1;
                    return false;
               }
               catch (System.Runtime.InteropServices.COMException)
               {
                    _portRouteApiState = -1;
                    return false;
               }
               catch (Exception)
               {
                    // Any other exception is treated as a failure of this port only: false is
                    // returned and the flag is left as it was, so the next port still gets the
                    // query.
                    return false;
               }
          }

          /// <summary>
          /// Один раз проверить ABI <see cref="Renga.IPort.HasConnectionWithRoute"/> на первом порту выбранного объекта.
          /// </summary>
          internal static void EnsurePortRouteApiProbed(Renga.IModelObjectCollection objects, params int[] probeObjectIds)
          {
               // Runs only while the state is unknown; once any probe has settled it, further
               // calls return at once.
               if (_portRouteApiState != 0 || objects == null || probeObjectIds == null)
                    return;
               foreach (int probeId in probeObjectIds)
               {
                    if (probeId <= 0)
                         continue;
                    try
                    {
                         // Only the first port of each probe object is queried, because one answer
                         // settles the flag for the whole process.
                         var withPorts = objects.GetById(probeId) as Renga.IEntityWithPorts;
                         if (withPorts == null || withPorts.Count == 0)
                              continue;
                         var port = withPorts.GetByIndex(0);
                         if (port == null)
                              continue;
                         TryIsPortConnectedToRoute(port, out _);
                         // Stops at the first probe that settled the flag. A probe that threw a
                         // non-COM exception leaves the flag at 0, so the next id is tried.
                         if (_portRouteApiState != 0)
                              break;
                    }
                    catch
                    {
                         // следующий объект-зонд
                    }
               }
          }

          /// <summary>
          /// Возвращает <c>true</c>, если на указанном порту объекта есть маршрут.
          /// </summary>
          internal static bool TryGetRouteIdAtPort(
               Renga.IModelObjectCollection objects,
               int objectId,
               int portIndex,
               out int routeId)
          {
               routeId = 0;
               if (objects == null || objectId <= 0 || portIndex < 0)
                    return false;
               // In legacy mode no per-port query is made, so false here does not prove the port
               // is free.
               if (IsLegacyPortRouteRuntime)
                    return false;
               try
               {
                    var withPorts = objects.GetById(objectId) as Renga.IEntityWithPorts;
                    // A portIndex beyond the port count gives false instead of asking the
                    // collection for a missing index.
                    if (withPorts == null || portIndex >= withPorts.Count)
                         return false;
                    var port = withPorts.GetByIndex(portIndex);
                    return port != null && TryIsPortConnectedToRoute(port, out routeId);
               }
               catch
               {
                    return false;
               }
          }

          /// <summary>
          /// Decides which end of a route belongs to the given object and port, and reports the
          /// opposite end. Example: for a route from object 10 port 1 to object 20 port 0, querying
          /// (20, 0) matches the target branch and returns other object 10, other port 1,
          /// objectIsSource false. Querying (20, 1) matches neither branch and returns false.
          /// </summary>
          internal static bool TryGetRouteEndpoint(
               Renga.IRouteParams route,
               int objectId,
               int portIndex,
               out int otherObjectId,
               out int otherPortIndex,
               out bool objectIsSource)
          {
               otherObjectId = 0;
               otherPortIndex = -1;
               objectIsSource = false;
               if (route == null || objectId <= 0)
                    return false;

               // The source end is checked first, so a route whose two ends are this same object
               // and port is reported as source.
               if (route.SourceModelObjectId == objectId && route.SourcePortIndex == portIndex)
               {
                    objectIsSource = true;
                    otherObjectId = route.TargetModelObjectId;
                    otherPortIndex = route.TargetPortIndex;
                    // When the other side has a non-positive object id, the out values are still
                    // filled but the result is false.
                    return otherObjectId > 0;
               }

               if (route.TargetModelObjectId == objectId && route.TargetPortIndex == portIndex)
               {
                    objectIsSource = false;
                    otherObjectId = route.SourceModelObjectId;
                    otherPortIndex = route.SourcePortIndex;
                    return otherObjectId > 0;
               }

               return false;
          }

          /// <summary>
          /// Runs MergePortRouteDataForObjects with only the occupancy dictionary supplied, so no
          /// links, pairs or processed set are kept. Route objects among the ids mark both of their
          /// ends. Returns a fresh dictionary keyed by object id, empty on null input.
          /// </summary>
          internal static Dictionary<int, HashSet<int>> CollectOccupiedPortsForObjects(
               Renga.IModelObjectCollection modelObjects,
               IEnumerable<int> objectIds)
          {
               var result = new Dictionary<int, HashSet<int>>();
               if (modelObjects == null || objectIds == null)
                    return result;

               MergePortRouteDataForObjects(modelObjects, objectIds, null, result, null, null, null, true);
               return result;
          }

          /// <summary>Объединяет занятые порты в переданный <paramref name="usedPortsByObject"/>.</summary>
          internal static void SeedUsedPortsFromObjects(
               Renga.IModelObjectCollection modelObjects,
               IEnumerable<int> objectIds,
               Dictionary<int, HashSet<int>> usedPortsByObject)
          {
               if (modelObjects == null || objectIds == null || usedPortsByObject == null)
                    return;
               // Each collected set is either copied into a new entry or unioned into the caller's
               // existing set, so ports the caller already recorded stay marked.
               foreach (var kv in CollectOccupiedPortsForObjects(modelObjects, objectIds))
               {
                    if (!usedPortsByObject.TryGetValue(kv.Key, out var existing))
                    {
                         usedPortsByObject[kv.Key] = new HashSet<int>(kv.Value);
                         continue;
                    }
                    foreach (int idx in kv.Value)
                         existing.Add(idx);
               }
          }

          /// <summary>
          /// Один проход по выбранным объектам: занятые порты и привязки портов к маршрутам.
          /// <paramref name="processedObjectIds"/> — не повторять тяжёлый скан каждого элемента в батче (ResConfig §9.6.4, РЕСУРСЫ §4).
          /// </summary>
          internal static PortRouteQueryResult MergePortRouteDataForObjects(
               Renga.IModelObjectCollection modelObjects,
               IEnumerable<int> objectIds,
               HashSet<int> processedObjectIds,
               Dictionary<int, HashSet<int>> occupiedPortIndexesByObject,
               Dictionary<int, List<PortRouteLinkInfo>> routeLinksByObject,
               HashSet<(int, int)> connectedRoutePairs,
               Action<int, int, int, int, Renga.IRouteParams, bool> addRouteLink,
               bool markRouteEndpoints = true)
          {
               // Counters start at zero, and this empty result is returned on null input or when
               // no id is positive.
               var queryResult = new PortRouteQueryResult();
               if (modelObjects == null || objectIds == null)
                    return queryResult;

               // Ids are deduplicated and filtered to positive values, so each object is visited
               // at most once per call.
               var ids = new HashSet<int>();
               foreach (int objectId in objectIds)
               {
                    if (objectId > 0)
                         ids.Add(objectId);
               }
               if (ids.Count == 0)
                    return queryResult;

               // Copy of the objects handled before this call. The port loop adds the objects it
               // links fully, and the legacy scan skips link creation for every id in it. Because
               // it is a copy, adding here does not change the caller's set.
               var linkedObjectIds = processedObjectIds != null ? new HashSet<int>(processedObjectIds) : new HashSet<int>();

               if (!IsLegacyPortRouteRuntime)
               {
                    foreach (int objectId in ids)
                    {
                         // Add both checks and records the object. An id already in the caller's
                         // processed set is skipped entirely and is not counted in ObjectCount.
                         if (processedObjectIds != null && !processedObjectIds.Add(objectId))
                              continue;
                         queryResult.ObjectCount++;
                         try
                         {
                              var obj = modelObjects.GetById(objectId);
                              if (obj == null)
                                   continue;

                              // When the selected object is itself a route, its own two ends are
                              // marked occupied and its pair recorded, apart from the port loop
                              // below.
                              if (obj is Renga.IRouteParams routeParams && markRouteEndpoints)
                                   MergeRouteEndpointOccupancy(routeParams, occupiedPortIndexesByObject, connectedRoutePairs);

                              if (!(obj is Renga.IEntityWithPorts withPorts) || withPorts.Count <= 0)
                                   continue;

                              for (int portIndex = 0; portIndex < withPorts.Count; portIndex++)
                              {
                                   // PortCount also counts ports that fail to load or are not
                                   // connected.
                                   queryResult.PortCount++;
                                   Renga.IPort port;
                                   try
                                   {
                                        port = withPorts.GetByIndex(portIndex);
                                   }
                                   catch
                                   {
                                        continue;
                                   }

                                   // If this call switches the runtime to legacy, this port and
                                   // later ports return false, and the object is left for the scan
                                   // below.
                                   if (port == null || !TryIsPortConnectedToRoute(port, out int routeId))
                                        continue;

                                   // The port is marked occupied before its route is resolved, so
                                   // it stays occupied even if the route object cannot be read or
                                   // does not match this end.
                                   MarkOccupiedPort(occupiedPortIndexesByObject, objectId, portIndex);

                                   // The route id taken from the port is looked up as a model
                                   // object; only a route object can give the opposite end.
                                   if (!(modelObjects.GetById(routeId) is Renga.IRouteParams route))
                                        continue;

                                   if (!TryGetRouteEndpoint(route, objectId, portIndex, out int otherObjectId, out _, out bool objectIsSource))
                                        continue;

                                   // The pair is stored in sorted order, so links found from
                                   // either end land on the same key.
                                   connectedRoutePairs?.Add(NormalizeObjectPair(objectId, otherObjectId));
                                   // On this path links reach the caller only through
                                   // addRouteLink; routeLinksByObject is not written here.
                                   addRouteLink?.Invoke(routeId, objectId, portIndex, otherObjectId, route, objectIsSource);
                                   queryResult.LinkCount++;
                              }
                              // An object counts as linked only if the flag still says working
                              // after all its ports. If it switched midway, the object stays out
                              // of the set and the legacy scan links it.
                              if (!IsLegacyPortRouteRuntime)
                                   linkedObjectIds.Add(objectId);
                         }
                         catch
                         {
                              // пропускаем объект
                         }
                    }
               }

               // Checked again rather than using else, because the port loop above can switch the
               // state to legacy on its first COM error; the scan then covers the same ids in one
               // pass and links those that the port loop or an earlier call did not.
               if (IsLegacyPortRouteRuntime)
               {
                    // The scan walks every object in the model once, keeping routes that touch
                    // ids. Its count covers only links handed to addRouteLink, so with a null
                    // callback UsedLegacyFallback stays false even though the scan ran.
                    int legacyLinks = ScopedRouteScan(
                         modelObjects,
                         ids,
                         occupiedPortIndexesByObject,
                         routeLinksByObject,
                         connectedRoutePairs,
                         addRouteLink,
                         markRouteEndpoints,
                         linkedObjectIds);
                    // All requested ids now count as processed, so later calls that share this set
                    // create no new links for them.
                    processedObjectIds?.UnionWith(ids);
                    if (legacyLinks > 0)
                    {
                         queryResult.UsedLegacyFallback = true;
                         queryResult.LinkCount += legacyLinks;
                    }
               }

               return queryResult;
          }

          /// <summary>
          /// Связаны ли два объекта маршрутом через порты (API 4.2+): сначала порты <paramref name="objectA"/>,
          /// при промахе — порты <paramref name="objectB"/>.
          /// </summary>
          internal static bool TryFindRouteBetweenObjects(
               Renga.IModelObjectCollection objects,
               int objectA,
               int objectB,
               out int routeId)
          {
               routeId = 0;
               if (objects == null || objectA <= 0 || objectB <= 0)
                    return false;

               // While the port query works, the ports of objectA are searched first and those of
               // objectB only on a miss.
               if (!IsLegacyPortRouteRuntime)
                    return TryFindRouteFromObjectPorts(objects, objectA, objectB, out routeId)
                           || TryFindRouteFromObjectPorts(objects, objectB, objectA, out routeId);

               // Legacy path: every model object is inspected, and the first route whose two ends
               // are exactly these objects, in either direction, wins.
               var ids = new HashSet<int> { objectA, objectB };
               for (int i = 0; i < objects.Count; i++)
               {
                    if (!(objects.GetByIndex(i) is Renga.IRouteParams route))
                         continue;
                    int src = route.SourceModelObjectId;
                    int tgt = route.TargetModelObjectId;
                    if (!ids.Contains(src) && !ids.Contains(tgt))
                         continue;
                    if ((src == objectA && tgt == objectB) || (src == objectB && tgt == objectA))
                    {
                         // The id is read from the collection entry itself, not from the
                         // route-parameter interface.
                         routeId = objects.GetByIndex(i).Id;
                         return true;
                    }
               }
               return false;
          }

          /// <summary>
          /// Walks each port of objectId, follows any connected route and returns its id if the
          /// route's other end is otherObjectId. A port whose route does not end at this exact
          /// object and port index is ignored.
          /// </summary>
          private static bool TryFindRouteFromObjectPorts(
               Renga.IModelObjectCollection objects,
               int objectId,
               int otherObjectId,
               out int routeId)
          {
               routeId = 0;
               if (!(objects.GetById(objectId) is Renga.IEntityWithPorts withPorts) || withPorts.Count <= 0)
                    return false;

               for (int portIndex = 0; portIndex < withPorts.Count; portIndex++)
               {
                    Renga.IPort port;
                    try
                    {
                         port = withPorts.GetByIndex(portIndex);
                    }
                    catch
                    {
                         continue;
                    }
                    if (port == null || !TryIsPortConnectedToRoute(port, out int linkedRouteId))
                         continue;
                    if (!(objects.GetById(linkedRouteId) is Renga.IRouteParams route))
                         continue;
                    if (!TryGetRouteEndpoint(route, objectId, portIndex, out int other, out _, out _))
                         continue;
                    // Only the far object is compared; its port index is not checked, so any port
                    // of otherObjectId matches.
                    if (other != otherObjectId)
                         continue;
                    routeId = linkedRouteId;
                    return true;
               }
               return false;
          }

          /// <summary>
          /// Все пары переданных в <paramref name="objectIds"/> объектов, которые связаны маршрутом.
          /// Порядок пар: <c>(idA, idB)</c>, <c>(idA, idC)</c>, <c>(idB, idC)</c> — сначала порядок объектов в входном перечислении.
          /// </summary>
          internal static List<(int, int)> CollectExistingRoutesAmongObjects(Renga.IModelObjectCollection objects, IEnumerable<int> objectIds)
          {
               // Returns an empty list for null input.
               var pairs = new List<(int, int)>();
               if (objects == null || objectIds == null)
                    return pairs;

               // Keeps first-seen order while dropping duplicates and non-positive ids; this order
               // fixes the order of pairs in the result.
               var orderedIds = new List<int>();
               var seen = new HashSet<int>();
               foreach (int id in objectIds)
               {
                    if (id <= 0)
                         continue;
                    if (seen.Add(id))
                         orderedIds.Add(id);
               }

               // Every unordered pair is tested once: 4 ids give 6 calls to
               // TryFindRouteBetweenObjects, and in legacy mode each of those calls walks the
               // whole model.
               for (int i = 0; i < orderedIds.Count; i++)
               {
                    for (int j = i + 1; j < orderedIds.Count; j++)
                    {
                         if (TryFindRouteBetweenObjects(objects, orderedIds[i], orderedIds[j], out _))
                              pairs.Add((orderedIds[i], orderedIds[j]));
                    }
               }

               return pairs;
          }

          /// <summary>
          /// Тяжёлый fallback Renga &lt; 4.2: один проход по всем маршрутам модели,
          /// только при ошибке в <see cref="Renga.IPort.HasConnectionWithRoute"/>.
          /// </summary>
          private static int ScopedRouteScan(
               Renga.IModelObjectCollection modelObjects,
               HashSet<int> relevantObjectIds,
               Dictionary<int, HashSet<int>> occupiedPortIndexesByObject,
               Dictionary<int, List<PortRouteLinkInfo>> routeLinksByObject,
               HashSet<(int, int)> connectedRoutePairs,
               Action<int, int, int, int, Renga.IRouteParams, bool> addRouteLink,
               bool markRouteEndpoints,
               HashSet<int> processedObjectIds)
          {
               int linkCount = 0;
               for (int i = 0; i < modelObjects.Count; i++)
               {
                    // Only route objects are considered, and a route is kept if either of its ends
                    // is among the relevant ids.
                    if (!(modelObjects.GetByIndex(i) is Renga.IRouteParams routeParams))
                         continue;

                    int sourceId = routeParams.SourceModelObjectId;
                    int targetId = routeParams.TargetModelObjectId;
                    if (!relevantObjectIds.Contains(sourceId) && !relevantObjectIds.Contains(targetId))
                         continue;

                    // Falls back to 0 when the route object does not expose a model id, and that 0
                    // is passed on in the links.
                    int routeModelObjectId = (routeParams as Renga.IModelObject)?.Id ?? 0;

                    // Both ends are marked, including an end whose object was not requested, so
                    // occupancy can cover objects outside relevantObjectIds.
                    if (markRouteEndpoints)
                    {
                         MarkOccupiedPort(occupiedPortIndexesByObject, sourceId, routeParams.SourcePortIndex);
                         MarkOccupiedPort(occupiedPortIndexesByObject, targetId, routeParams.TargetPortIndex);
                    }
                    // The pair is recorded even when markRouteEndpoints is false.
                    connectedRoutePairs?.Add(NormalizeObjectPair(sourceId, targetId));

                    // Without a callback nothing is linked or counted, and routeLinksByObject is
                    // not written either.
                    if (addRouteLink == null)
                         continue;

                    // A negative port index on an end means no link is made for it, in line with
                    // MarkOccupiedPort, which also ignores negative indexes.
                    if (relevantObjectIds.Contains(sourceId) && routeParams.SourcePortIndex >= 0)
                    {
                         // With a processed set, objects already linked by the port loop or an
                         // earlier call are skipped here; a null set accepts every relevant end.
                         if (processedObjectIds == null || !processedObjectIds.Contains(sourceId))
                         {
                              addRouteLink(routeModelObjectId, sourceId, routeParams.SourcePortIndex, targetId, routeParams, true);
                              AppendRouteLink(routeLinksByObject, sourceId, new PortRouteLinkInfo(
                                   routeModelObjectId,
                                   routeParams.SourcePortIndex,
                                   targetId,
                                   routeParams.SystemStyleId,
                                   isSourceEndpoint: true));
                              linkCount++;
                         }
                    }

                    if (relevantObjectIds.Contains(targetId) && routeParams.TargetPortIndex >= 0)
                    {
                         if (processedObjectIds == null || !processedObjectIds.Contains(targetId))
                         {
                              // The target end mirrors the source end, with the source object as
                              // the other side and IsSourceEndpoint false. A route whose two ends
                              // are both relevant yields two links and adds 2 to the count.
                              addRouteLink(routeModelObjectId, targetId, routeParams.TargetPortIndex, sourceId, routeParams, false);
                              AppendRouteLink(routeLinksByObject, targetId, new PortRouteLinkInfo(
                                   routeModelObjectId,
                                   routeParams.TargetPortIndex,
                                   sourceId,
                                   routeParams.SystemStyleId,
                                   isSourceEndpoint: false));
                              linkCount++;
                         }
                    }
               }

               return linkCount;
          }

          /// <summary>
          /// Marks both ends of a route object as occupied and records their pair. MarkOccupiedPort
          /// drops any end with a non-positive object id or a negative port.
          /// </summary>
          private static void MergeRouteEndpointOccupancy(
               Renga.IRouteParams routeParams,
               Dictionary<int, HashSet<int>> occupiedPortIndexesByObject,
               HashSet<(int, int)> connectedRoutePairs)
          {
               MarkOccupiedPort(occupiedPortIndexesByObject, routeParams.SourceModelObjectId, routeParams.SourcePortIndex);
               MarkOccupiedPort(occupiedPortIndexesByObject, routeParams.TargetModelObjectId, routeParams.TargetPortIndex);
               connectedRoutePairs?.Add(NormalizeObjectPair(routeParams.SourceModelObjectId, routeParams.TargetModelObjectId));
          }

          private static void MarkOccupiedPort(
               Dictionary<int, HashSet<int>> occupiedPortIndexesByObject,
               int objectId,
               int portIndex)
          {
               // A null dictionary makes marking a no-op, which lets callers gather link data
               // without occupancy.
               if (occupiedPortIndexesByObject == null || objectId <= 0 || portIndex < 0)
                    return;
               // The set is created on first use, so an object appears as a key only once it has
               // an occupied port.
               if (!occupiedPortIndexesByObject.TryGetValue(objectId, out var occupied))
               {
                    occupied = new HashSet<int>();
                    occupiedPortIndexesByObject[objectId] = occupied;
               }
               occupied.Add(portIndex);
          }

          private static void AppendRouteLink(
               Dictionary<int, List<PortRouteLinkInfo>> routeLinksByObject,
               int objectId,
               PortRouteLinkInfo link)
          {
               // Null means the caller keeps no per-object link lists.
               if (routeLinksByObject == null)
                    return;
               if (!routeLinksByObject.TryGetValue(objectId, out var links))
               {
                    links = new List<PortRouteLinkInfo>();
                    routeLinksByObject[objectId] = links;
               }
               links.Add(link);
          }

          /// <summary>
          /// Orders a pair smallest first, so (7, 3) and (3, 7) both become (3, 7). This gives one
          /// key per connected pair in the HashSet, whichever end found it.
          /// </summary>
          internal static (int, int) NormalizeObjectPair(int objectA, int objectB)
          {
               if (objectA > objectB)
                    return (objectB, objectA);
               return (objectA, objectB);
          }
     }
}
