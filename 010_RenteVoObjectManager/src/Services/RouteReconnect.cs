/*
 * Reconnects, reverses, swaps and creates engineering routes between ports of Renga model objects,
 * with each change inside one undoable operation. Every entry point that changes the model follows
 * the same order: read the current route and ports, check flow direction and occupancy with
 * PortAccepts, refuse ring-closing connections through CheckLoop, and derive a system category
 * from the route style. It then deletes the old route or routes and calls the
 * EngineeringObjectConnector through dynamic binding. The new route id is looked up at its ports
 * before Apply; any early return or exception leaves the operation uncommitted, and the finally
 * block rolls it back. The style is written afterwards in a second operation, and LastLoopRouteId
 * is static state that CheckLoop sets and each mutating call resets.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Renga;
using NLog;

namespace RenteVo.ObjectManager.Services
{
    // Переподключение трасс через EngineeringObjectConnector:
    // старая трасса удаляется, соединение создаётся заново в одной
    // операции с откатом при сбое. Категорию берём из стиля своей трассы.
    // Отказ Renga читается из LastError.
    internal static class RouteReconnect
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Id of the route parameter that AssignStyle and SetStyleParam write the style id into
        /// through SetIntValue.
        /// </summary>
        private static readonly Guid SystemStyleParameterId = new Guid("ef1c119d-5ec0-417e-9376-7475f155f018");

        /// <summary>
        /// ConnectionParameters writes this height and offset into every parameter set it builds,
        /// for main and branch lines alike in the duct and pipe variants.
        /// </summary>
        private const double HeightMm = 2400;
        private const double OffsetMm = -20;

        /// <summary>
        /// CheckLoop returns exactly this text on a first ring refusal; when a ring remains after
        /// deleting the offered break route, a different text is returned.
        /// </summary>
        internal const string LoopMessage = "Соединение замкнёт кольцо";

        // Перенос одного конца трассы на другой порт.
        // moveSource: true - двигается начало трассы, false - конец трассы.
        internal static bool TryMoveEnd(
            Renga.Application app,
            int routeId,
            bool moveSource,
            int objectId,
            int portIndex,
            out int newRouteId,
            out string error,
            int breakRouteId = 0)
        {
            // Outputs and the static loop id are cleared first, so every failure returns zero ids
            // and a loop id left by an earlier call cannot be read as this call's.
            newRouteId = 0;
            error = null;
            LastLoopRouteId = 0;
            if (app == null) { error = "Нет приложения Renga."; return false; }

            IProject project = app.Project;
            IModel model = project?.Model;
            IModelObjectCollection objects = model?.GetObjects();
            if (project == null || model == null || objects == null)
            { error = "Нет открытого проекта."; return false; }
            // Nothing has been changed yet, so refusing here needs no rollback.
            if (project.HasActiveOperation())
            { error = "В проекте уже есть активная операция."; return false; }

            IRouteParams route = objects.GetById(routeId) as IRouteParams;
            if (route == null) { error = "Трасса не найдена."; return false; }

            // The four current endpoints are copied and only one side is overwritten below, so the
            // other end stays put. Example: moving the source of route 40 (10:0 → 20:1) to object
            // 30 port 2 gives 30:2 → 20:1.
            int fromId = route.SourceModelObjectId;
            int fromPort = route.SourcePortIndex;
            int toId = route.TargetModelObjectId;
            int toPort = route.TargetPortIndex;
            // Stays 0 when the route has no style or reading it throws; then the category stays
            // Pipeline and no style is written after the connection.
            int styleId = 0;
            // Стиль трассы нужен, чтобы новая трасса получила тот же стиль, что и старая.
            try { styleId = route.SystemStyleId; } catch { }

            if (moveSource) { fromId = objectId; fromPort = portIndex; }
            else { toId = objectId; toPort = portIndex; }

            // Runs on the new endpoints, so moving an end onto the object already at the other end
            // is refused, as are non-positive ids and negative port indexes.
            if (fromId <= 0 || toId <= 0 || fromId == toId
                || fromPort < 0 || toPort < 0)
            {
                error = "Нельзя соединить объект с самим собой.";
                return false;
            }

            // An unchanged target returns success with the original route id and opens no
            // operation.
            if (fromId == route.SourceModelObjectId && fromPort == route.SourcePortIndex
                && toId == route.TargetModelObjectId && toPort == route.TargetPortIndex)
            {
                newRouteId = routeId;
                return true;
            }

            // Направление и занятость портов проверяются как при обычном соединении.
            if (!PortAccepts(objects, fromId, fromPort, true, routeId, out error)) return false;
            // Passing routeId lets the ports that the moving route holds now count as free.
            if (!PortAccepts(objects, toId, toPort, false, routeId, out error)) return false;

            // Новое положение конца не должно замкнуть кольцо.
            if (!CheckLoop(objects, moveSource ? toId : fromId, objectId,
                    new HashSet<int> { routeId }, ref breakRouteId, out error))
                return false;

            // Pipeline is the fallback; TryCategory replaces it only when the style manager knows
            // the style.
            SystemCategory category = SystemCategory.Pipeline;
            if (styleId > 0) TryCategory(project, styleId, ref category);
            // Clears LastError before connecting, so the text Invoke reads afterwards can only
            // come from this connection.
            SetLastError(app, "");

            IOperation operation = project.CreateOperationWithUndo(model.Id);
            if (operation == null) { error = "Не удалось создать операцию."; return false; }
            operation.Start();
            // Any return or exception before Apply leaves this false, and the finally block then
            // rolls back the deletions as well.
            bool committed = false;
            try
            {
                // The old route is deleted inside the operation, so a rollback restores it.
                model.DeleteObjectById(routeId);
                // breakRouteId is positive here only if CheckLoop confirmed that deleting it opens
                // the ring; CheckLoop reset it to 0 when there was no ring.
                if (breakRouteId > 0) model.DeleteObjectById(breakRouteId);
                object connector = EngineeringConnector(project);
                object parameters = ConnectionParameters(connector, category);
                string rejected;
                // The category is taken back from Invoke because the electrical branch may redo
                // the connection in a fallback category; rejected is set only by that branch.
                category = Invoke(app, connector, parameters, category,
                    fromId, fromPort, toId, toPort, out rejected);
                // Returning inside try still runs the finally block, which rolls the deletion
                // back.
                if (rejected != null) { error = rejected; return false; }
                // The collection is fetched again before Apply so that a missing new route also
                // rolls back; the route id is found through the new source port first, then
                // through the target port.
                objects = model.GetObjects();
                if (!TryRouteAtPort(objects, fromId, fromPort, out newRouteId))
                    TryRouteAtPort(objects, toId, toPort, out newRouteId);
                if (newRouteId <= 0) { error = "Renga не создала трассу."; return false; }
                operation.Apply();
                committed = true;
            }
            catch (Exception ex)
            {
                // This includes the InvalidOperationException from EngineeringConnector and binder
                // errors from the dynamic calls; all of them end in a rollback.
                Logger.Warn(ex, "Route reconnect failed {0} -> {1}:{2} {3}:{4}",
                    routeId, fromId, fromPort, toId, toPort);
                error = "Не удалось переподключить трассу.";
                return false;
            }
            finally
            {
                if (!committed)
                {
                    // A rollback failure is swallowed so the caller still gets the original error
                    // text.
                    try { operation.Rollback(); } catch { }
                }
            }

            // Runs as its own operation after the connection is applied, so a failed style write
            // never undoes the new route and the method still returns true.
            if (styleId > 0) AssignStyle(project, model, newRouteId, styleId);
            return true;
        }

        // Подходит ли направление порта для начала (wantOut) или конца трассы.
        private static bool DirOk(IModelObjectCollection objects, int objectId, int portIndex, bool wantOut)
        {
            // Same direction test as PortAccepts without the occupancy check; a missing object, an
            // out-of-range index, a null port (empty flow text) or any exception gives false.
            try
            {
                IEntityWithPorts entity = objects.GetById(objectId) as IEntityWithPorts;
                if (entity == null || portIndex < 0 || portIndex >= entity.Count)
                    return false;
                IPort port = entity.GetByIndex(portIndex);
                string flow = port?.FlowDirection.ToString() ?? "";
                // Direction is read from the text of the enum name: a name containing
                // Bidirectional, Both, or both In and Out passes either way; otherwise Out is
                // needed for a source end and In for a target end, ignoring case.
                bool bidirectional = flow.IndexOf("Bidirectional", StringComparison.OrdinalIgnoreCase) >= 0
                    || flow.IndexOf("Both", StringComparison.OrdinalIgnoreCase) >= 0
                    || (flow.IndexOf("In", StringComparison.OrdinalIgnoreCase) >= 0
                        && flow.IndexOf("Out", StringComparison.OrdinalIgnoreCase) >= 0);
                return wantOut
                    ? bidirectional || flow.IndexOf("Out", StringComparison.OrdinalIgnoreCase) >= 0
                    : bidirectional || flow.IndexOf("In", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        // Сколько концов трассы стоят на портах неподходящего направления.
        private static int BadEnds(IModelObjectCollection objects, int sourceId, int sourcePort,
            int targetId, int targetPort)
        {
            // Result is 0, 1 or 2: one point for a source on a port that cannot send and one for a
            // target on a port that cannot receive.
            return (!DirOk(objects, sourceId, sourcePort, true) ? 1 : 0)
                + (!DirOk(objects, targetId, targetPort, false) ? 1 : 0);
        }

        // Обмен трасс на двух портах одного объекта в одной операции.
        // План общий и для предпросмотра, и для исполнения.
        private struct SwapPlan
        {
            /// <summary>
            /// Object ids are the current ones; only port indexes on the swapped object are
            /// remapped. BadBefore and BadAfter each range from 0 to 4 across both routes.
            /// </summary>
            public int RouteA, RouteB, StyleA, StyleB;
            public int ASrc, ASrcPort, ATgt, ATgtPort;
            public int BSrc, BSrcPort, BTgt, BTgtPort;
            public int BadBefore, BadAfter;
        }

        /// <summary>
        /// Builds the swap plan without touching the model, so PreviewSwap and TrySwapPorts see the
        /// same endpoints and counts.
        /// </summary>
        private static bool PlanSwap(IModelObjectCollection objects, int objectId,
            int portA, int portB, out SwapPlan plan, out string error)
        {
            // Remaps only ends that sit on objectId. Example: with portA 1 and portB 2, an end at
            // objectId:1 becomes objectId:2, an end at objectId:3 stays, and ends on other objects
            // keep their port.
            int MapSwap(int obj, int port)
            {
                if (obj != objectId) return port;
                if (port == portA) return portB;
                if (port == portB) return portA;
                return port;
            }

            plan = new SwapPlan();
            error = null;
            // Refuses a non-positive object id, negative ports or the same port twice before any
            // route lookup.
            if (objectId <= 0 || portA < 0 || portB < 0 || portA == portB)
            { error = "Нужны два разных порта одного объекта."; return false; }

            int idA, idB;
            // Both ports must carry a route; a free port ends the plan here.
            if (!TryRouteAtPort(objects, objectId, portA, out idA)
                || !TryRouteAtPort(objects, objectId, portB, out idB))
            { error = "Оба порта должны быть заняты трассами."; return false; }

            IRouteParams rA, rB;
            // The assignments inside the condition run only when the ids differ, so rA and rB are
            // set whenever the plan continues.
            if (idA == idB
                || (rA = objects.GetById(idA) as IRouteParams) == null
                || (rB = objects.GetById(idB) as IRouteParams) == null)
            { error = "Нельзя поменять: это одна и та же трасса."; return false; }

            plan.RouteA = idA;
            plan.RouteB = idB;
            try { plan.StyleA = rA.SystemStyleId; } catch { }
            try { plan.StyleB = rB.SystemStyleId; } catch { }
            // Source and target object ids are copied unchanged; the swap moves ends between ports
            // of one object, not between objects.
            plan.ASrc = rA.SourceModelObjectId;
            plan.ASrcPort = MapSwap(rA.SourceModelObjectId, rA.SourcePortIndex);
            plan.ATgt = rA.TargetModelObjectId;
            plan.ATgtPort = MapSwap(rA.TargetModelObjectId, rA.TargetPortIndex);
            plan.BSrc = rB.SourceModelObjectId;
            plan.BSrcPort = MapSwap(rB.SourceModelObjectId, rB.SourcePortIndex);
            plan.BTgt = rB.TargetModelObjectId;
            plan.BTgtPort = MapSwap(rB.TargetModelObjectId, rB.TargetPortIndex);

            // число концов на портах неподходящего направления до и после обмена
            plan.BadBefore = BadEnds(objects, rA.SourceModelObjectId,
                rA.SourcePortIndex, rA.TargetModelObjectId, rA.TargetPortIndex)
                + BadEnds(objects, rB.SourceModelObjectId, rB.SourcePortIndex,
                rB.TargetModelObjectId, rB.TargetPortIndex);
            // Example: route A from an Out port on objectId to a pump, and route B from an In port
            // on objectId; after the swap A's source lands on the In port, so BadAfter counts one
            // more end than BadBefore.
            plan.BadAfter = BadEnds(objects, plan.ASrc, plan.ASrcPort,
                plan.ATgt, plan.ATgtPort) + BadEnds(objects, plan.BSrc,
                plan.BSrcPort, plan.BTgt, plan.BTgtPort);
            return true;
        }

        /// <summary>
        /// Read-only: opens no operation, does not check for an active one and does not reset
        /// LastLoopRouteId.
        /// </summary>
        internal static bool PreviewSwap(Renga.Application app, int objectId,
            int portA, int portB, out int routeA, out int routeB,
            out int badBefore, out int badAfter, out string error)
        {
            routeA = routeB = badBefore = badAfter = 0;
            var objects = app?.Project?.Model?.GetObjects();
            if (objects == null) { error = "Нет открытого проекта."; return false; }
            SwapPlan plan;
            if (!PlanSwap(objects, objectId, portA, portB, out plan, out error))
                return false;
            routeA = plan.RouteA;
            routeB = plan.RouteB;
            badBefore = plan.BadBefore;
            badAfter = plan.BadAfter;
            return true;
        }

        internal static bool TrySwapPorts(
            Renga.Application app,
            int objectId,
            int portA,
            int portB,
            out int newRouteA,
            out int newRouteB,
            out int oldRouteA,
            out int oldRouteB,
            out string error)
        {
            // Old route ids are reported as soon as the plan succeeds, so they are set even when a
            // later check refuses.
            newRouteA = newRouteB = oldRouteA = oldRouteB = 0;
            LastLoopRouteId = 0;

            IProject project = app?.Project;
            IModel model = project?.Model;
            IModelObjectCollection objects = model?.GetObjects();
            if (project == null || model == null || objects == null)
            { error = "Нет открытого проекта."; return false; }
            // Refusing before the plan means no model reads are wasted while another operation is
            // open.
            if (project.HasActiveOperation())
            { error = "В Renga уже идёт другая операция."; return false; }

            SwapPlan plan;
            if (!PlanSwap(objects, objectId, portA, portB, out plan, out error))
                return false;
            oldRouteA = plan.RouteA;
            oldRouteB = plan.RouteB;

            // проверка кольца для обеих новых трасс, старые трассы обмена исключены
            int at = 0;
            var exclude = new HashSet<int> { plan.RouteA, plan.RouteB };
            // Route A's check excludes both old routes, while route B's check excludes only old
            // route B; at stays 0, so no break route is offered and a ring refuses the swap.
            if (!CheckLoop(objects, plan.ASrc, plan.ATgt, exclude, ref at, out error))
                return false;
            if (!CheckLoop(objects, plan.BSrc, plan.BTgt,
                    new HashSet<int> { plan.RouteB }, ref at, out error))
                return false;

            // Each new route keeps the category of its own old route's style, falling back to
            // Pipeline separately for each.
            SystemCategory catA = SystemCategory.Pipeline;
            SystemCategory catB = SystemCategory.Pipeline;
            if (plan.StyleA > 0) TryCategory(project, plan.StyleA, ref catA);
            if (plan.StyleB > 0) TryCategory(project, plan.StyleB, ref catB);
            SetLastError(app, "");

            IOperation operation = project.CreateOperationWithUndo(model.Id);
            if (operation == null) { error = "Не удалось начать операцию."; return false; }
            operation.Start();
            bool committed = false;
            try
            {
                // Both old routes go before either is created, so each pair of swapped ports is
                // free when the connector runs.
                model.DeleteObjectById(plan.RouteA);
                model.DeleteObjectById(plan.RouteB);
                object connector = EngineeringConnector(project);
                string rejected;
                // The category returned by Invoke is not kept here; a rejection of the first
                // connection stops before the second is attempted.
                Invoke(app, connector, ConnectionParameters(connector, catA), catA,
                    plan.ASrc, plan.ASrcPort, plan.ATgt, plan.ATgtPort, out rejected);
                if (rejected != null) { error = rejected; return false; }
                Invoke(app, connector, ConnectionParameters(connector, catB), catB,
                    plan.BSrc, plan.BSrcPort, plan.BTgt, plan.BTgtPort, out rejected);
                if (rejected != null) { error = rejected; return false; }
                // Both new routes must be found before Apply; a missing one rolls the swap back.
                objects = model.GetObjects();
                if (!TryRouteAtPort(objects, plan.ASrc, plan.ASrcPort, out newRouteA))
                    TryRouteAtPort(objects, plan.ATgt, plan.ATgtPort, out newRouteA);
                if (!TryRouteAtPort(objects, plan.BSrc, plan.BSrcPort, out newRouteB))
                    TryRouteAtPort(objects, plan.BTgt, plan.BTgtPort, out newRouteB);
                if (newRouteA <= 0 || newRouteB <= 0) { error = "Renga не создала трассу."; return false; }
                operation.Apply();
                committed = true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Route port swap failed obj={0} {1}<->{2}",
                    objectId, portA, portB);
                error = "Не удалось поменять трассы местами.";
                return false;
            }
            finally
            {
                if (!committed)
                {
                    try { operation.Rollback(); } catch { }
                }
            }

            // Each style write is its own operation; the first one completes before the second
            // starts, so the active-operation check in AssignStyle does not block the second.
            if (newRouteA > 0 && plan.StyleA > 0) AssignStyle(project, model, newRouteA, plan.StyleA);
            if (newRouteB > 0 && plan.StyleB > 0) AssignStyle(project, model, newRouteB, plan.StyleB);
            // Logs old and new route ids together with the bad-end counts from the plan.
            Logger.Info("Route port swap obj={0} {1}<->{2} routes {3},{4} -> {5},{6} bad {7}->{8}",
                objectId, portA, portB, plan.RouteA, plan.RouteB, newRouteA, newRouteB,
                plan.BadBefore, plan.BadAfter);
            return true;
        }

        // Разворот трассы: вход и выход меняются, трубу перечерчиваем заново.
        internal static bool TryReverse(
            Renga.Application app,
            int routeId,
            out int newRouteId,
            out int sourceId,
            out int targetId,
            out string error)
        {
            // sourceId and targetId are assigned once the route is found and keep their values
            // even when a later check fails.
            newRouteId = 0;
            sourceId = 0;
            targetId = 0;
            error = null;
            LastLoopRouteId = 0;

            IProject project = app?.Project;
            IModel model = project?.Model;
            IModelObjectCollection objects = model?.GetObjects();
            if (project == null || model == null || objects == null)
            {
                error = "Нет открытого проекта.";
                return false;
            }
            if (project.HasActiveOperation())
            {
                error = "В Renga уже идёт другая операция.";
                return false;
            }

            IRouteParams route = objects.GetById(routeId) as IRouteParams;
            if (route == null)
            {
                error = "Трасса не найдена.";
                return false;
            }

            // поменять местами: был вход станет выходом и наоборот
            int oldTargetId = route.TargetModelObjectId;
            int oldTargetPort = route.TargetPortIndex;
            int oldSourceId = route.SourceModelObjectId;
            int oldSourcePort = route.SourcePortIndex;
            // Reversal reports the old target as the new source and the old source as the new
            // target.
            sourceId = oldTargetId;
            targetId = oldSourceId;
            int styleId = 0;
            try { styleId = route.SystemStyleId; } catch { }

            // Both ends must sit on ports of two different objects; a route with a free or
            // self-connected end cannot be reversed.
            if (oldTargetId <= 0 || oldSourceId <= 0 || oldTargetId == oldSourceId
                || oldTargetPort < 0 || oldSourcePort < 0)
            {
                error = "У трассы нет двух концов на портах.";
                return false;
            }

            // Разворот запрещён, если порты не допускают обратного направления.
            string outBoardError = null;
            string inBoardError = null;
            // The old target port must be able to send and the old source port must be able to
            // receive; the route itself counts as free in the occupancy test. Short-circuiting
            // means only the first failing message is logged.
            if (!PortAccepts(objects, oldTargetId, oldTargetPort, true, routeId, out outBoardError)
                || !PortAccepts(objects, oldSourceId, oldSourcePort, false, routeId, out inBoardError))
            {
                error = "Нельзя развернуть: порты не позволяют (вход/выход).";
                Logger.Info("Route reverse refused route={0} ports: {1}", routeId,
                    outBoardError ?? inBoardError);
                return false;
            }

            // Развёрнутая трасса тоже не должна замкнуть кольцо.
            int rn = 0;
            // rn starts at 0, so no break route can be used; a ring refusal only records
            // LastLoopRouteId for the caller.
            if (!CheckLoop(objects, oldTargetId, oldSourceId,
                    new HashSet<int> { routeId }, ref rn, out error))
                return false;

            SystemCategory category = SystemCategory.Pipeline;
            if (styleId > 0) TryCategory(project, styleId, ref category);
            SetLastError(app, "");

            IOperation operation = project.CreateOperationWithUndo(model.Id);
            if (operation == null) { error = "Не удалось начать операцию."; return false; }
            operation.Start();
            bool committed = false;
            try
            {
                // The old route is deleted first inside the operation so the reversed connection
                // is built on the same two ports.
                model.DeleteObjectById(routeId);
                object connector = EngineeringConnector(project);
                object parameters = ConnectionParameters(connector, category);
                string rejected;
                // Endpoints are passed swapped: old target as source and old source as target.
                category = Invoke(app, connector, parameters, category,
                    oldTargetId, oldTargetPort, oldSourceId, oldSourcePort,
                    out rejected);
                if (rejected != null) { error = rejected; return false; }
                // A missing new route is found before Apply, so the deletion is rolled back.
                objects = model.GetObjects();
                if (!TryRouteAtPort(objects, oldTargetId, oldTargetPort, out newRouteId))
                    TryRouteAtPort(objects, oldSourceId, oldSourcePort, out newRouteId);
                if (newRouteId <= 0) { error = "Renga не создала трассу."; return false; }
                operation.Apply();
                committed = true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Route reverse failed {0}: {1}:{2} -> {3}:{4}",
                    routeId, oldTargetId, oldTargetPort, oldSourceId, oldSourcePort);
                error = "Не удалось развернуть трассу.";
                return false;
            }
            finally
            {
                if (!committed)
                {
                    try { operation.Rollback(); } catch { }
                }
            }

            if (styleId > 0) AssignStyle(project, model, newRouteId, styleId);
            return true;
        }

        // Обычное соединение двух портов. Если к целевому порту уже была
        // подключена трасса, она будет удалена внутри той же операции.
        internal static bool TryConnect(
            Renga.Application app,
            int fromId,
            int fromPort,
            int toId,
            int toPort,
            bool startIsSource,
            out int newRouteId,
            out int replacedRouteId,
            out string error,
            int breakRouteId = 0)
        {
            // replacedRouteId reports the route that occupied the target port, or 0 when the port
            // was free.
            newRouteId = 0;
            replacedRouteId = 0;
            error = null;
            LastLoopRouteId = 0;

            IProject project = app?.Project;
            IModel model = project?.Model;
            IModelObjectCollection objects = model?.GetObjects();
            if (project == null || model == null || objects == null)
            {
                error = "Нет открытого проекта.";
                return false;
            }
            if (project.HasActiveOperation())
            {
                error = "В Renga уже идёт другая операция.";
                return false;
            }
            // Uses the same id and port rules as TryMoveEnd, checked before any port lookup.
            if (fromId <= 0 || toId <= 0 || fromId == toId
                || fromPort < 0 || toPort < 0)
            {
                error = "Нельзя соединить объект сам с собой.";
                return false;
            }

            // Тянуть можно только от свободного порта.
            int fromRoute;
            // The starting port must be free; a route there refuses the call instead of being
            // replaced.
            if (TryRouteAtPort(objects, fromId, fromPort, out fromRoute) && fromRoute > 0)
            {
                error = "Тянуть можно только от свободного порта.";
                return false;
            }
            // The route at the "to" port, if any, is taken for replacement regardless of
            // startIsSource; it is deleted inside the operation.
            TryRouteAtPort(objects, toId, toPort, out replacedRouteId);

            // Maps the drag direction onto the route direction. Example: from 10:0 to 20:3 with
            // startIsSource false gives source 20:3 and target 10:0.
            int sourceId = startIsSource ? fromId : toId;
            int sourcePort = startIsSource ? fromPort : toPort;
            int targetId = startIsSource ? toId : fromId;
            int targetPort = startIsSource ? toPort : fromPort;

            // The replaced route is ignored in the occupancy test, so a target port held only by
            // it still passes.
            if (!PortAccepts(objects, sourceId, sourcePort, true, replacedRouteId, out error))
                return false;
            if (!PortAccepts(objects, targetId, targetPort, false, replacedRouteId, out error))
                return false;

            // Соединение, замыкающее кольцо, отклоняется до создания,
            // если не указана трасса кольца для удаления.
            int loopRouteId = breakRouteId;
            // The ring search uses the drag ends and is undirected, so swapping source and target
            // does not change the result; breakRouteId is the only route CheckLoop may offer to
            // delete.
            if (!CheckLoop(objects, fromId, toId,
                    new HashSet<int> { replacedRouteId }, ref loopRouteId, out error))
                return false;

            // Style comes from the replaced route first, then from the first styled route found on
            // the start object, then on the end object; 0 keeps Pipeline and skips restyling.
            int desiredStyleId = StyleOf(objects, replacedRouteId);
            if (desiredStyleId <= 0) desiredStyleId = StyleOfObjectRoutes(objects, fromId);
            if (desiredStyleId <= 0) desiredStyleId = StyleOfObjectRoutes(objects, toId);
            SystemCategory category = SystemCategory.Pipeline;
            if (desiredStyleId > 0) TryCategory(project, desiredStyleId, ref category);
            SetLastError(app, "");

            IOperation operation = project.CreateOperationWithUndo(model.Id);
            if (operation == null) { error = "Не удалось начать операцию."; return false; }
            operation.Start();
            bool committed = false;
            try
            {
                // Deletions happen before the connector call, so both ports are free of the old
                // routes when it runs.
                if (replacedRouteId > 0)
                    model.DeleteObjectById(replacedRouteId);
                if (loopRouteId > 0)
                    model.DeleteObjectById(loopRouteId);

                object connector = EngineeringConnector(project);
                object parameters = ConnectionParameters(connector, category);
                string rejected;
                category = Invoke(app, connector, parameters, category,
                    sourceId, sourcePort, targetId, targetPort, out rejected);
                if (rejected != null) { error = rejected; return false; }
                // A missing new route is found before Apply, so the deletions are rolled back.
                objects = model.GetObjects();
                if (!TryRouteAtPort(objects, sourceId, sourcePort, out newRouteId))
                    TryRouteAtPort(objects, targetId, targetPort, out newRouteId);
                if (newRouteId <= 0) { error = "Renga не создала трассу."; return false; }
                operation.Apply();
                committed = true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Route connect failed {0}:{1} -> {2}:{3} replace={4}",
                    sourceId, sourcePort, targetId, targetPort, replacedRouteId);
                error = "Не удалось создать трассу.";
                return false;
            }
            finally
            {
                if (!committed)
                {
                    try { operation.Rollback(); } catch { }
                }
            }

            if (desiredStyleId > 0) AssignStyle(project, model, newRouteId, desiredStyleId);
            return true;
        }

        private static int StyleOf(IModelObjectCollection objects, int routeId)
        {
            // Non-positive ids, non-route objects and exceptions all give 0, which callers treat
            // as "no style".
            if (routeId <= 0) return 0;
            try
            {
                IRouteParams route = objects.GetById(routeId) as IRouteParams;
                return route != null ? route.SystemStyleId : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static int StyleOfObjectRoutes(IModelObjectCollection objects, int objectId)
        {
            try
            {
                // Scans ports in index order and returns the style of the first connected route
                // with a positive style; 0 if there is none or anything throws.
                IEntityWithPorts ports = objects.GetById(objectId) as IEntityWithPorts;
                if (ports == null) return 0;
                for (int i = 0; i < ports.Count; i++)
                {
                    int id;
                    if (!TryRouteAtPort(objects, objectId, i, out id)) continue;
                    int style = StyleOf(objects, id);
                    if (style > 0) return style;
                }
            }
            catch { }
            return 0;
        }

        // Ставит стиль трассы через параметр объекта, без своей операции.
        private static void SetStyleParam(IModelObjectCollection objects, int routeId, int styleId)
        {
            // Performs the same parameter write as AssignStyle but without Start, Apply or
            // Rollback; a missing object, a missing or read-only parameter leaves the route
            // unchanged, and exceptions are only logged.
            try
            {
                IModelObject routeModelObject = objects != null ? objects.GetById(routeId) : null;
                if (routeModelObject != null)
                {
                    var pars = routeModelObject.GetParameters();
                    IParameter p = null;
                    try { p = pars != null ? pars.Get(SystemStyleParameterId) : null; }
                    catch { }
                    if (p != null && !p.IsReadOnly)
                        p.SetIntValue(styleId);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Route connect style assign failed route={0}", routeId);
            }
        }

        private static bool PortAccepts(
            IModelObjectCollection objects,
            int objectId,
            int portIndex,
            bool wantOut,
            int routeId,
            out string error)
        {
            // Negative port indexes are not tested here; every caller rejects them before calling.
            error = null;
            IEntityWithPorts entity = objects.GetById(objectId) as IEntityWithPorts;
            if (entity == null || portIndex >= entity.Count)
            {
                error = "Порт не найден.";
                return false;
            }
            IPort port = entity.GetByIndex(portIndex);
            if (port == null)
            {
                error = "Порт не найден.";
                return false;
            }

            // The direction rules match DirOk, but each failure here returns its own message for
            // the start end or the end of the route.
            string flow = port.FlowDirection.ToString();
            bool bidirectional = flow.IndexOf("Bidirectional", StringComparison.OrdinalIgnoreCase) >= 0
                || flow.IndexOf("Both", StringComparison.OrdinalIgnoreCase) >= 0
                || (flow.IndexOf("In", StringComparison.OrdinalIgnoreCase) >= 0
                    && flow.IndexOf("Out", StringComparison.OrdinalIgnoreCase) >= 0);
            bool outPort = bidirectional || flow.IndexOf("Out", StringComparison.OrdinalIgnoreCase) >= 0;
            bool inPort = bidirectional || flow.IndexOf("In", StringComparison.OrdinalIgnoreCase) >= 0;
            if (wantOut && !outPort)
            {
                error = "Начало трассы можно посадить только на исходящий порт.";
                return false;
            }
            if (!wantOut && !inPort)
            {
                error = "Конец трассы можно посадить только на входящий порт.";
                return false;
            }

            try
            {
                // A port held by a route other than routeId is refused; a routeId of 0 makes any
                // connected route count as occupying the port.
                if (port.HasConnectionWithRoute())
                {
                    int connectedRouteId = port.ConnectedRouteId();
                    if (connectedRouteId > 0 && connectedRouteId != routeId)
                    {
                        error = "Порт уже занят другой трассой.";
                        return false;
                    }
                }
            }
            catch (MissingMethodException)
            {
            }
            catch (COMException)
            {
            }
            // A MissingMethodException or COMException from the occupancy query is swallowed, so
            // the port then passes on direction alone.
            return true;
        }

        /// <summary>
        /// Leaves category unchanged when there is no manager, the style is unknown, the style is
        /// null or anything throws.
        /// </summary>
        private static void TryCategory(IProject project, int styleId, ref SystemCategory category)
        {
            try
            {
                ISystemStyleManager manager = project.SystemStyleManager;
                if (manager != null && manager.Contains(styleId))
                {
                    ISystemStyle style = manager.GetSystemStyle(styleId);
                    if (style != null)
                        category = style.SystemCategory;
                }
            }
            catch { }
        }

        /// <summary>
        /// Fetches the connector through dynamic binding; a null value or a missing member both
        /// become InvalidOperationException, which the callers' catch turns into a logged,
        /// rolled-back failure.
        /// </summary>
        private static object EngineeringConnector(IProject project)
        {
            try
            {
                dynamic p = project;
                object connector = p.EngineeringObjectConnector;
                if (connector == null)
                    throw new InvalidOperationException(
                        "EngineeringObjectConnector недоступен.");
                return connector;
            }
            catch (RuntimeBinderException ex)
            {
                throw new InvalidOperationException(
                    "EngineeringObjectConnector недоступен.", ex);
            }
        }

        private static object ConnectionParameters(
            object connector, SystemCategory category)
        {
            dynamic c = connector;
            dynamic parameters;
            int ct = (int)category;
            // Branches on the numeric ranges of SystemCategory values, so the choice depends on
            // the declaration order of that enum.
            if (ct >= (int)SystemCategory.VentilationSupply
                && ct <= (int)SystemCategory.VentilationExhaust)
            {
                // Воздуховодные категории: параметры соединения воздуховодов.
                parameters = c.CreateDuctSystemConnectionParameters();
                // Main and branch lines get the same height and offset, and enclosing structures
                // are ignored for both.
                parameters.HeightMagistral = HeightMm;
                parameters.HeightBranch = HeightMm;
                parameters.OffsetMagistral = OffsetMm;
                parameters.OffsetBranch = OffsetMm;
                parameters.ConsiderEnclosingStructuresMagistral = false;
                parameters.ConsiderEnclosingStructuresBranch = false;
            }
            else if (ct >= (int)SystemCategory.Heating
                && ct <= (int)SystemCategory.WaterCooling)
            {
                parameters = c.CreatePipeSystemConnectionParameters();
                parameters.HeightMagistral = HeightMm;
                parameters.HeightBranch = HeightMm;
                parameters.OffsetMagistral = OffsetMm;
                parameters.OffsetBranch = OffsetMm;
                parameters.ConsiderEnclosingStructuresMagistral = false;
                parameters.ConsiderEnclosingStructuresBranch = false;
            }
            else
            {
                // Все прочие категории, включая категорию по умолчанию,
                // соединяются через электрические параметры.
                parameters = c.CreateElectricalSystemConnectionParameters();
                // The electrical parameter set has a single height, offset and
                // enclosing-structures flag instead of separate main and branch values.
                parameters.Height = HeightMm;
                parameters.offset = OffsetMm;
                parameters.ConsiderEnclosingStructures = false;
            }
            return parameters;
        }

        // Конкретный вызов Engineering под категорию. Возвращает категорию,
        // в которой фактически прошло соединение: если категорию по умолчанию
        // порты не принимают, пробуем запасную. Текст отказа Renga (LastError)
        // электрического соединения уходит в rejected.
        private static SystemCategory Invoke(
            Renga.Application app,
            object connector,
            object parameters,
            SystemCategory category,
            int fromId,
            int fromPort,
            int toId,
            int toPort,
            out string rejected)
        {
            // rejected stays null in the duct and pipe branches, because only the electrical
            // branch reads LastError; failures there surface through the new-route lookup.
            rejected = null;
            dynamic c = connector;
            dynamic p = parameters;
            int ct = (int)category;
            if (ct >= (int)SystemCategory.VentilationSupply
                && ct <= (int)SystemCategory.VentilationExhaust)
            {
                c.CreateDuctSystemConnection(
                    p, fromId, fromPort, toId, toPort, category);
            }
            else if (ct >= (int)SystemCategory.Heating
                && ct <= (int)SystemCategory.WaterCooling)
            {
                c.CreatePipeSystemConnection(
                    p, fromId, fromPort, toId, toPort, category);
            }
            else
            {
                c.CreateElectricalSystemConnection(
                    p, fromId, fromPort, toId, toPort, category);
                // Example: a Pipeline connection whose LastError contains the category rejection
                // text is retried once as Sewerage with the same parameter object, and Sewerage is
                // returned.
                string err = GetLastError(app);
                if (!string.IsNullOrWhiteSpace(err)
                    && category == SystemCategory.Pipeline
                    && err.IndexOf(
                           "can't be connected in desired system category",
                           StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // категория по умолчанию не принята портами - повтор в запасной
                    category = SystemCategory.Sewerage;
                    SetLastError(app, "");
                    c.CreateElectricalSystemConnection(
                        p, fromId, fromPort, toId, toPort, category);
                    err = GetLastError(app);
                }
                // Any remaining error text, from the first attempt or the retry, is passed back as
                // the rejection.
                if (!string.IsNullOrWhiteSpace(err))
                    rejected = err;
            }
            return category;
        }

        // Id трассы, из-за которой последнее соединение замкнуло кольцо.
        // 0, если последний отказ не кольцевой (или его не было).
        internal static int LastLoopRouteId { get; private set; }

        // Человекочитаемый маршрут: "Источник → Приёмник (#id)".
        internal static string DescribeRoute(Renga.Application app, int routeId, out int sourceId, out int targetId)
        {
            // Falls back to "#id" when the id is not a route or anything throws; the out ids stay
            // 0 in that case.
            sourceId = 0;
            targetId = 0;
            try
            {
                var objects = app?.Project?.Model?.GetObjects();
                var r = objects?.GetById(routeId) as IRouteParams;
                if (r == null) return "#" + routeId;
                sourceId = r.SourceModelObjectId;
                targetId = r.TargetModelObjectId;
                return NameOf(objects, sourceId) + " → " + NameOf(objects, targetId)
                    + " (#" + routeId + ")";
            }
            catch { return "#" + routeId; }
        }

        private static string NameOf(IModelObjectCollection objects, int id)
        {
            try
            {
                string nm = objects.GetById(id)?.Name;
                // Example: an object named Pump with id 12 gives "Pump #12"; an empty or blank
                // name gives "#12".
                return string.IsNullOrWhiteSpace(nm) ? "#" + id : nm + " #" + id;
            }
            catch { return "#" + id; }
        }

        // Проверка кольца: если между объектами уже есть путь по трассам
        // (кроме исключённых), новая трасса замкнёт кольцо. Указанная
        // трасса breakRouteId может быть удалена, чтобы разомкнуть его.
        private static bool CheckLoop(IModelObjectCollection objects, int fromId, int toId,
            HashSet<int> exclude, ref int breakRouteId, out string error)
        {
            error = null;
            // With no path between the two objects outside the excluded routes, the connection
            // cannot close a ring.
            int loopRouteId = FindLoopRoute(objects, fromId, toId, exclude);
            if (loopRouteId <= 0)
            {
                // Clearing breakRouteId tells the caller there is nothing to delete, even if it
                // offered a route.
                breakRouteId = 0;
                return true;
            }

            // A break route counts only if it is positive, not already excluded and still a route
            // in the model.
            bool canBreak = breakRouteId > 0 && !exclude.Contains(breakRouteId);
            if (canBreak)
            {
                try { canBreak = objects.GetById(breakRouteId) is IRouteParams; }
                catch { canBreak = false; }
            }
            if (!canBreak)
            {
                // Without a usable break route, the route id found on the path is published so the
                // caller can offer it for deletion.
                LastLoopRouteId = loopRouteId;
                error = LoopMessage;
                Logger.Info("Route loop refused {0} -> {1} offer={2}", fromId, toId, loopRouteId);
                return false;
            }

            // Adds the break route to the caller's set, then searches again to see whether another
            // path still closes a ring.
            exclude.Add(breakRouteId);
            int nextRouteId = FindLoopRoute(objects, fromId, toId, exclude);
            if (nextRouteId > 0)
            {
                // Another path remains, so that route is published as the next candidate and the
                // connection is refused.
                LastLoopRouteId = nextRouteId;
                error = "Соединение замкнёт кольцо и после удаления выбранной связи";
                Logger.Info("Route loop persists {0} -> {1} break={2} next={3}",
                    fromId, toId, breakRouteId, nextRouteId);
                return false;
            }
            Logger.Info("Route loop broken {0} -> {1} delete={2}", fromId, toId, breakRouteId);
            // On success breakRouteId keeps its value and the caller deletes it inside its
            // operation.
            return true;
        }

        // Обход графа объектов по трассам в ширину. Возвращает трассу,
        // по которой достигнут toId, или 0, если пути нет.
        private static int FindLoopRoute(IModelObjectCollection objects, int fromId, int toId,
            HashSet<int> exclude)
        {
            // Identical or non-positive ends return 0, which CheckLoop reads as "no ring".
            if (objects == null || fromId <= 0 || toId <= 0 || fromId == toId)
                return 0;

            var visited = new HashSet<int> { fromId };
            var queue = new Queue<int>();
            queue.Enqueue(fromId);
            // The search stops once 50000 objects have been visited and then returns 0, which
            // CheckLoop treats as no ring.
            while (queue.Count > 0 && visited.Count < 50000)
            {
                int current = queue.Dequeue();
                IEntityWithPorts entity;
                try { entity = objects.GetById(current) as IEntityWithPorts; }
                catch { continue; }
                if (entity == null) continue;

                int count;
                try { count = entity.Count; }
                catch { continue; }

                for (int i = 0; i < count; i++)
                {
                    int routeId;
                    // Free ports, unreadable ports and excluded routes are skipped; excluded
                    // routes act as if already deleted.
                    if (!TryRouteAtPort(objects, current, i, out routeId) || exclude.Contains(routeId))
                        continue;
                    int source, target;
                    try
                    {
                        IRouteParams route = objects.GetById(routeId) as IRouteParams;
                        if (route == null) continue;
                        source = route.SourceModelObjectId;
                        target = route.TargetModelObjectId;
                    }
                    catch { continue; }

                    // Routes are followed in both directions. Example: A–r1–B–r2–C searched from A
                    // to C: A reaches B through r1, then B reaches C through r2, so r2 is
                    // returned.
                    int other = source == current ? target : source;
                    if (other <= 0) continue;
                    // The returned route is the last one on the path found, not necessarily one
                    // attached to fromId.
                    if (other == toId) return routeId;
                    if (visited.Add(other)) queue.Enqueue(other);
                }
            }
            return 0;
        }

        private static bool TryRouteAtPort(
            IModelObjectCollection objects,
            int objectId,
            int portIndex,
            out int routeId)
        {
            // Returns true only for a positive connected route id; any missing object, bad index,
            // free port or exception leaves routeId at 0 and returns false.
            routeId = 0;
            try
            {
                IEntityWithPorts entity = objects?.GetById(objectId) as IEntityWithPorts;
                if (entity == null || portIndex < 0 || portIndex >= entity.Count)
                    return false;
                IPort port = entity.GetByIndex(portIndex);
                if (port == null || !port.HasConnectionWithRoute())
                    return false;
                routeId = port.ConnectedRouteId();
                return routeId > 0;
            }
            catch
            {
                return false;
            }
        }

        private static void AssignStyle(
            IProject project,
            IModel model,
            int routeId,
            int styleId)
        {
            // Silently skips when another operation is open or none can be created, so the route
            // then keeps whatever style Renga gave it.
            if (project.HasActiveOperation())
                return;
            IOperation operation = project.CreateOperationWithUndo(model.Id);
            if (operation == null)
                return;

            operation.Start();
            bool committed = false;
            try
            {
                IModelObject routeObject = model.GetObjects()?.GetById(routeId);
                if (routeObject != null)
                {
                    var pars = routeObject.GetParameters();
                    IParameter p = null;
                    try { p = pars != null ? pars.Get(SystemStyleParameterId) : null; }
                    catch { }
                    if (p != null && !p.IsReadOnly)
                        p.SetIntValue(styleId);
                }
                // Apply runs even when the route or parameter was not found, committing an empty
                // operation.
                operation.Apply();
                committed = true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Route reconnect style assign failed route={0}", routeId);
            }
            finally
            {
                if (!committed)
                {
                    try { operation.Rollback(); } catch { }
                }
            }
        }

        private static void SetLastError(Renga.Application app, string value)
        {
            // Written through dynamic binding; null becomes an empty string and any binder or COM
            // error is ignored.
            try { dynamic m = app; m.LastError = value ?? ""; }
            catch { }
        }

        private static string GetLastError(Renga.Application app)
        {
            // Null text and any failure to read the property both give an empty string, which
            // Invoke treats as "no error".
            try { return (string)((dynamic)app).LastError ?? ""; }
            catch { return ""; }
        }
    }
}
