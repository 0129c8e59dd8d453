/*
 * Checks each structured route for flow-direction mismatches between its two end ports and
 * collects the offending routes. Routes come from the import's GetRoutes. Each end's port list
 * comes from GetPortsByMeshId, and the route's stored port indices pick one port from each list. A
 * route passes when its source port can emit (out or bidirectional) and its target port can
 * receive (in or bidirectional). Any exception is logged and swallowed, so the caller always gets
 * a result object.
 */
using System;
using System.Collections.Generic;
using Velveren.Geometry;
using RenteVo.ObjectManager.Model;
using NLog;

namespace RenteVo.ObjectManager.Services
{
    /// <summary>
    /// Анализ трасс: проверяет корректность направлений портов (IN/OUT).
    /// Порт направления: 0=IN, 1=OUT, 2=Bidirectional.
    /// Трасса корректна: Source.OUT/Bidirectional→Target.IN/Bidirectional ИЛИ оба Bidirectional.
    /// </summary>
    public class RouteDirectionAnalyzer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const int FlowDirectionIn = 0;
        private const int FlowDirectionOut = 1;
        private const int FlowDirectionBidirectional = 2;

        private readonly Handling _handling;

        public RouteDirectionAnalyzer(Handling handling)
        {
            _handling = handling;
        }

        /// <summary>
        /// Анализирует все структуированные трассы на корректность направлений портов.
        /// </summary>
        public RouteDirectionResult AnalyzeRouteDirections()
        {
            var result = new RouteDirectionResult();
            var issues = new List<RouteDirectionIssue>();

            try
            {
                var routes = _handling.import.GetRoutes(null, null);
                // TotalRoutes counts every returned route, including ones skipped below for
                // missing ports or bad indices, so it can exceed the number of routes actually
                // judged.
                result.TotalRoutes = routes?.Count ?? 0;

                if (routes == null || routes.Count == 0)
                    return result;

                foreach (var route in routes)
                {
                    var sourcePorts = _handling.import.GetPortsByMeshId(route.SourceId);
                    var targetPorts = _handling.import.GetPortsByMeshId(route.TargetId);

                    // A route with no ports on either end is skipped silently: it is neither
                    // reported as an issue nor counted separately.
                    if (sourcePorts == null || sourcePorts.Count == 0
                        || targetPorts == null || targetPorts.Count == 0)
                        continue;

                    var sourcePortIndex = route.SourcePortIndex;
                    var targetPortIndex = route.TargetPortIndex;

                    if (sourcePortIndex < 0 || targetPortIndex < 0)
                        continue;

                    // An index past the end of its port list is treated like a missing port, so no
                    // exception is thrown for stale indices.
                    if (sourcePortIndex >= sourcePorts.Count || targetPortIndex >= targetPorts.Count)
                        continue;

                    var sourcePort = sourcePorts[sourcePortIndex];
                    var targetPort = targetPorts[targetPortIndex];

                    var srcDir = sourcePort.Direction;
                    var tgtDir = targetPort.Direction;

                    // Трасса корректна если: оба Bidirectional ИЛИ Source=OUT(1/2)→Target=IN(0/2)
                    if (srcDir == FlowDirectionBidirectional && tgtDir == FlowDirectionBidirectional)
                        continue;

                    // Direction values outside 0–2 fail both checks below and are reported like
                    // any wrong direction.
                    var issueFound = false;
                    string issueType = null;

                    // Source должен быть OUT или Bidirectional
                    if (srcDir != FlowDirectionOut && srcDir != FlowDirectionBidirectional)
                    {
                        issueFound = true;
                        issueType = "SourceShouldBeOut";
                    }

                    // Target должен быть IN или Bidirectional
                    if (tgtDir != FlowDirectionIn && tgtDir != FlowDirectionBidirectional)
                    {
                        issueFound = true;
                        // The second check upgrades an earlier source failure. For example, srcDir
                        // 0 with tgtDir 1 gives SourceShouldBeOut, then SourceAndTarget; srcDir 1
                        // with tgtDir 1 gives only TargetShouldBeIn.
                        issueType = issueType != null ? "SourceAndTarget" : "TargetShouldBeIn";
                    }

                    if (issueFound)
                    {
                        issues.Add(new RouteDirectionIssue
                        {
                            RouteMeshId = route.MeshId,
                            SourceId = route.SourceId,
                            TargetId = route.TargetId,
                            SourcePortName = sourcePort.Name ?? $"Порт {sourcePortIndex}",
                            TargetPortName = targetPort.Name ?? $"Порт {targetPortIndex}",
                            SourcePortDirection = srcDir,
                            TargetPortDirection = tgtDir,
                            IssueType = issueType ?? "Unknown"
                        });
                    }
                }

                // Issues is assigned only after the whole loop finishes; if an exception occurs
                // earlier, the returned result keeps whatever Issues value it was created with.
                result.Issues = issues;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Ошибка анализа направлений трасс");
            }

            return result;
        }
    }
}
