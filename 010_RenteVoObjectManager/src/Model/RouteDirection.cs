/*
 * Data types for a route direction check: each issue records a route, its two end objects and
 * their port names and directions, and a result collects the issues together with a route total. A
 * separate request type names a device and a control to sync.
 */
using System.Collections.Generic;

namespace RenteVo.ObjectManager.Model
{
    /// <summary>
    /// Проблема направления портов на маршруте
    /// </summary>
    public class RouteDirectionIssue
    {
        public int RouteMeshId { get; set; }
        public int SourceId { get; set; }
        public int TargetId { get; set; }
        public string SourcePortName { get; set; }
        public string TargetPortName { get; set; }
        public int SourcePortDirection { get; set; }
        public int TargetPortDirection { get; set; }
        public string IssueType { get; set; }
    }

    /// <summary>
    /// Результат проверки направлений маршрутов
    /// </summary>
    public class RouteDirectionResult
    {
        public int TotalRoutes { get; set; }

        /// <summary>
        /// Computed from Issues with no setter, so it cannot drift from the list; returns 0 when
        /// Issues is null.
        /// </summary>
        public int IssueCount => Issues?.Count ?? 0;

        public List<RouteDirectionIssue> Issues { get; set; } = new List<RouteDirectionIssue>();
    }

    /// <summary>
    /// Запрос на синхронизацию пары устройство + контроль
    /// </summary>
    public class SyncPairRequest
    {
        public int DeviceId { get; set; }
        public int ControlId { get; set; }
        /// <summary>
        /// Direction is a plain string; this type places no limits on its value.
        /// </summary>
        public string Direction { get; set; }
    }
}
