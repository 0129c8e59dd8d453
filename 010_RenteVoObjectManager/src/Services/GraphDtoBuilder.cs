using System;
using System.Collections.Generic;
using System.Globalization;
using Velveren.Geometry;
using RenteVo.ObjectManager.Model;

namespace RenteVo.ObjectManager.Services
{
    /// <summary>
    /// Сборка графа связей из уже загруженных <see cref="Mesh"/> (Mesh.route + порты).
    ///
    /// Чистая функция: без Renga API, без диалогов, без сети. Вызывающий
    /// предоставляет источники данных (свойства объектов, порты, трассы) —
    /// так построение в области видимости и всей модели сводится к подбору
    /// таких источников и не дублирует работу.
    ///
    /// Prop-ключи: cab, lin, grp; тип — Mesh.type.
    /// RouteId ребра — отдельный mesh трассы.
    /// </summary>
    internal static class GraphDtoBuilder
    {
        /// <summary>Группа, присваиваемая объектам трассы, у которых grp не задан.</summary>
        internal const string RouteGrpTitle = "Трасса";

        // Направление порта: вход, выход, двунаправленный.
        private const int FlowIn = 0;
        private const int FlowOut = 1;
        private const int FlowBi = 2;

        /// <summary>
        /// Строит GraphDto из меш-объектов.
        /// </summary>
        /// <param name="meshes">объекты области видимости / модели;</param>
        /// <param name="prop">значение свойства объекта (name = "cab"|"lin"|"grp");
        /// возвращает "" если свойство не задано;</param>
        /// <param name="scope">область построения графа или null;</param>
        /// <param name="portsOf">порты узла или null;</param>
        /// <param name="routeMembersOf">id <b>всех</b> объектов трассы (кабель +
        /// коробки + НИП/ИЕ) по id её mesh-а, или null.</param>
        internal static GraphDto Build(IReadOnlyList<Mesh> meshes, Func<Mesh, string, string> prop,
                                       string scope = null,
                                       Func<int, IReadOnlyList<Port>> portsOf = null,
                                       Func<int, IReadOnlyCollection<int>> routeMembersOf = null)
        {
            // Scope is set before the empty check, so an empty or null mesh list still returns a
            // graph carrying the caller's scope.
            var dto = new GraphDto { Scope = scope };
            if (meshes == null || meshes.Count == 0) return dto; // пустой граф
            // A null prop source is treated as every property being unset, so the calls below
            // never need a null check.
            prop ??= (m, k) => "";

            // ── 1) Узлы (объекты; mesh трассы — тоже узел, если есть в выборке) ──
            var deg = new Dictionary<int, int>();
            // Degrees are counted before any node is built because KindOf needs them to classify
            // junctions. A route whose ends are the same object bumps that object twice.
            foreach (var m in meshes)
                if (IsRouteMesh(m))            // степень узлов по концам трасс
                {
                    Bump(deg, m.route.SourceId);
                    Bump(deg, m.route.TargetId);
                }

            var ids = new HashSet<int>();
            foreach (var m in meshes)
            {
                // Null meshes, non-positive ids and repeated ids are skipped, so the first mesh
                // with a given id wins and every later one is dropped.
                if (m == null || m.id <= 0 || !ids.Add(m.id)) continue;
                var grp = prop(m, "grp") ?? "";
                // Only a route with no grp value gets the default group; an explicit grp is kept.
                if (grp.Length == 0 && IsRouteMesh(m))
                    grp = RouteGrpTitle;

                dto.Nodes.Add(new GraphNodeDto
                {
                    Id    = m.id,
                    Kind  = KindOf(m, deg),
                    Name  = string.IsNullOrWhiteSpace(m.name) ? m.id.ToString(CultureInfo.InvariantCulture) : m.name,
                    Cab   = prop(m, "cab") ?? "",
                    Lin   = prop(m, "lin") ?? "",
                    Grp   = grp,
                    Type  = m.type ?? "",
                    Level = m.levelId
                });
            }

            // ── 2) Рёбра: по структурированной трассе (Mesh.route) ──
            foreach (var m in meshes)
            {
                // Edges come only from route meshes. The route mesh itself is recorded as RouteId,
                // not as an endpoint.
                if (!IsRouteMesh(m)) continue;
                int s = m.route.SourceId, t = m.route.TargetId;
                // Self-loops and unset ends give no edge, even though they still counted toward
                // degree above.
                if (s <= 0 || t <= 0 || s == t) continue;
                // A route whose far end lies outside the supplied meshes is dropped, so a scoped
                // graph never points to missing nodes.
                if (!ids.Contains(s) || !ids.Contains(t)) continue;   // оба конца должны быть узлами

                var edge = new GraphEdgeDto
                {
                    Source = s,
                    Target = t,
                    RouteId = m.id,
                    Direction = "source-to-target",
                    SourcePort = m.route.SourcePortIndex,
                    TargetPort = m.route.TargetPortIndex
                };

                // If the port cannot be resolved, the direction keeps whatever default
                // GraphEdgeDto gives it. IssueOf judges only when both directions are
                // non-negative.
                if (TryPort(portsOf, s, edge.SourcePort, out var sp)) { edge.SourceDir = sp.Direction; edge.SourcePortName = sp.Name; }
                if (TryPort(portsOf, t, edge.TargetPort, out var tp)) { edge.TargetDir = tp.Direction; edge.TargetPortName = tp.Name; }

                edge.Issue = IssueOf(edge.SourceDir, edge.TargetDir);
                if (routeMembersOf != null)
                {
                    var members = routeMembersOf(m.id);
                    if (members != null && members.Count > 0)
                    {
                        // The route mesh id is always first in ObjectIds. Members equal to it or
                        // non-positive are skipped, so it is never listed twice.
                        edge.ObjectIds = new List<int>(members.Count + 1) { m.id };
                        foreach (var mid in members)
                            if (mid > 0 && mid != m.id) edge.ObjectIds.Add(mid);
                    }
                }
                dto.Edges.Add(edge);
            }

            // ── 3) Порты узлов: полные списки портов для узлов, участвующих в рёбрах,
            // и для всех прочих узлов, кроме не связанных трасс и кабелей.
            if (portsOf != null)
            {
                var inGraph = new HashSet<int>();
                foreach (var e in dto.Edges) { inGraph.Add(e.Source); inGraph.Add(e.Target); }

                foreach (var n in dto.Nodes)
                {
                    // Routes and cables that ended up in no edge get no ports. Other unconnected
                    // nodes, such as isolated devices, still list theirs.
                    if (!inGraph.Contains(n.Id) && (n.Kind == "route" || n.Kind == "cable")) continue;
                    foreach (var p in portsOf(n.Id) ?? Array.Empty<Port>())
                        n.Ports.Add(new GraphPortDto { Index = p.Index, Direction = p.Direction, Name = p.Name });
                }
            }

            return dto;
        }

        private static bool TryPort(Func<int, IReadOnlyList<Port>> portsOf, int nodeId, int index, out Port port)
        {
            port = default;
            // A negative index means the route end has no port, so portsOf is not even called.
            if (portsOf == null || index < 0) return false;
            var list = portsOf(nodeId);
            if (list == null || index >= list.Count) return false;
            port = list[index];
            return true;
        }

        /// <summary>null если направления совместимы или одно из них не задано (−1).</summary>
        private static string IssueOf(int sourceDir, int targetDir)
        {
            // Any negative direction means the side is unknown. No issue is raised rather than
            // guessing.
            if (sourceDir < 0 || targetDir < 0) return null;          // порт не найден — не судим
            if (sourceDir == FlowBi && targetDir == FlowBi) return null; // би↔би совместимы
            var srcOk = sourceDir == FlowOut || sourceDir == FlowBi;  // источник может выдавать
            var tgtOk = targetDir == FlowIn || targetDir == FlowBi;   // приёмник может принимать
            // For example, source 1 (out) to target 0 (in) passes, while source 0 to target 1
            // gives "SourceAndTarget".
            if (srcOk && tgtOk) return null;                          // in/out pairing is fine
            if (!srcOk && !tgtOk) return "SourceAndTarget";           // оба нестыкуемы
            return srcOk ? "TargetShouldBeIn" : "SourceShouldBeOut";  // только один не стыкуется
        }

        // ───────────────────────── классификация kind ─────────────────────────
        private static string KindOf(Mesh mesh, Dictionary<int, int> degree)
        {
            // Order matters: type checks win over degree. A route mesh with three or more
            // connected ends is still "route", not "junction".
            if (IsCabinetMesh(mesh)) return "cabinet";
            if (IsCableMesh(mesh))   return "cable";
            if (IsRouteMesh(mesh))   return "route";
            degree.TryGetValue(mesh?.id ?? 0, out var d);
            // A junction needs at least three route ends and the wiring accessory type. With only
            // two ends, an accessory stays a "device".
            if (d >= 3 && mesh != null && string.Equals(mesh.type, "wiring accessory", StringComparison.OrdinalIgnoreCase))
                return "junction";
            return "device";
        }

        private static bool IsCabinetMesh(Mesh mesh)
            => mesh != null && string.Equals(mesh.type, "electric distribution board", StringComparison.OrdinalIgnoreCase);

        private static bool IsCableMesh(Mesh mesh)
        {
            if (mesh == null || string.IsNullOrEmpty(mesh.type)) return false;
            return string.Equals(mesh.type, "electrical circuit line", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mesh.type, "line electrical circuit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mesh.type, "electrical conductor", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRouteMesh(Mesh mesh)
            => mesh != null && string.Equals(mesh.type, "route", StringComparison.OrdinalIgnoreCase);

        private static void Bump(Dictionary<int, int> degree, int id)
        {
            // Non-positive ids are unset route ends and are not counted.
            if (id <= 0) return;
            degree.TryGetValue(id, out var d);
            degree[id] = d + 1;
        }
    }
}
