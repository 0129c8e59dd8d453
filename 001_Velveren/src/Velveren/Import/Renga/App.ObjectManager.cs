using Renga;
using Velveren.Config;
using Velveren.Geometry;

namespace Velveren.Import.Renga
{
    // Члены, которые зовёт менеджер объектов (010)
    public partial class App
    {
        public global::Renga.Application RengaApp => renga;

        /// <summary>Все трассы модели</summary>
        public List<Route> GetRoutes() => GetRoutes(null);

        /// <summary>
        /// Объекты по id без объектов из filteredTypes (типы Helper.GetTypeOfModelObject)
        /// </summary>
        public List<Mesh> GetMeshesWithParamById(List<int> ids, bool withPropParam, bool withPorts, bool withStyles,
            List<string> filteredTypes, List<Route> routes = null) =>
            GetMeshesWithParamById(ids, withPropParam, withPorts, withStyles).Where(m => filteredTypes == null || !filteredTypes.Contains(m.type)).ToList();

        /// <summary>
        /// Объекты по idFilter (или idList); v1 - со свойствами, v2 - с портами, v3 - со стилями,
        /// grids - с геометрией
        /// </summary>
        public List<Mesh> GetMeshesWithParamById(List<int> idFilter, bool v1, bool v2, bool v3, object direction, List<int> idList, bool grids, object objcts)
        {
            var meshes = GetMeshesWithParamById(idFilter ?? idList, v1, v2, v3);
            if (grids)
                foreach (var g in GetMeshGeometryByIds(meshes.Select(m => m.id).ToList()))
                    g.AddGeometryInMeshes(meshes);
            return meshes;
        }

        /// <summary>Объекты по id (9 аргументов: как 4-аргументная форма, остальные не используются)</summary>
        public List<Mesh> GetMeshesWithParamById(List<int> ids, bool withPropParam, bool withPorts, bool withStyles,
            List<Guid> paramIds, List<Route> routes, bool getExternalId, ICollection<string> filteredTypes, object extra) =>
            GetMeshesWithParamById(ids, withPropParam, withPorts, withStyles);

        /// <summary>Трассы линии, на которой стоит объект seed (или трасса seed)</summary>
        public List<Route> CollectRoutesForLineSelection(List<Route> routes, int seed)
        {
            int start = routes.Any(r => r.MeshId == seed) ? routes.First(r => r.MeshId == seed).TargetId : seed;
            if (!routes.Any(r => r.TargetId == start)) return GetRoutesDown(routes, start);
            return GetRoutesLine(routes, start).Where(r => r.MeshId != 0).Distinct().ToList();
        }

        /// <summary>Трасса к объекту seed и все трассы ниже него</summary>
        public List<Route> CollectRoutesForBranchSelection(List<Route> routes, int seed)
        {
            int start = routes.Any(r => r.MeshId == seed) ? routes.First(r => r.MeshId == seed).TargetId : seed;
            return routes.Where(r => r.TargetId == start).Concat(GetRoutesDown(routes, start)).Distinct().ToList();
        }

        /// <summary>Добавляет объекты, стоящие на трассах (кабели, линии)</summary>
        public void AppendRouteMemberIds(IEnumerable<int> routeIds, ICollection<int> resultIds)
        {
            var objects = GetProject()?.Model?.GetObjects();
            foreach (var routeId in routeIds)
                if (objects?.GetById(routeId) is IRouteParams rp)
                    for (int i = 0; i < rp.GetObjectOnRouteCount(); i++)
                        resultIds.Add(rp.GetObjectOnRoutePlacement(i).Id);
        }

        /// <summary>Линии электросети, стоящие на трассе</summary>
        public IReadOnlyList<int> GetElectricalLineIdsForRoute(int routeId)
        {
            var ids = new List<int>();
            AppendRouteMemberIds(new[] { routeId }, ids);
            var objects = GetProject().Model.GetObjects();
            return ids.Where(id => objects.GetById(id)?.ObjectType == ObjectTypes.LineElectricalCircuit).ToList();
        }

        public bool IsCabinetObject(int id) =>
            GetProject()?.Model?.GetObjects()?.GetById(id)?.ObjectType == ObjectTypes.ElectricDistributionBoard;

        /// <summary>
        /// Нумерация одной линии: устройства на трассах line по порядку от щита получают шкаф cab,
        /// линию lin и номера с startDev
        /// </summary>
        public List<DeviceTree> SetNumberToObjectForLine(List<Mesh> meshes, List<Route> line, int cab, int lin, Sinonim sinonim, int startDev)
        {
            var tree = new DeviceTree();
            var board = meshes.FirstOrDefault(m => m.type == "electric distribution board");
            if (board == null) return new List<DeviceTree> { tree };
            int dev = startDev;
            foreach (var route in GetRoutesDown(line, board.id))
            {
                var mesh = meshes.FirstOrDefault(m => m.id == route.TargetId);
                if (mesh == null || tree.deviceNodes.Any(n => n.Id == mesh.id)) continue;
                tree.deviceNodes.Add(new DeviceNode(mesh.id, mesh.uid, mesh.name, new List<string>(), route.SourceId, route.Style, mesh.id)
                {
                    Dali = new DaliId(cab, lin, dev++)
                });
            }
            return new List<DeviceTree> { tree };
        }

        /// <summary>Удаляет объекты одной операцией; возвращает id удалённых</summary>
        public IReadOnlyList<int> DeleteObjectsBatch(IEnumerable<int> ids)
        {
            var project = GetProject();
            var objects = project.Model.GetObjects();
            var existing = ids.Where(id => objects.GetById(id) != null).Distinct().ToList();
            if (existing.Count == 0) return existing;
            var operation = project.CreateOperation();
            operation.Start();
            try
            {
                foreach (var id in existing) project.Model.DeleteObjectById(id);
                operation.Apply();
                return existing;
            }
            catch
            {
                operation.Rollback();
                throw;
            }
        }

        /// <summary>Пишет значение свойства propertyId выделенным объектам; число записанных</summary>
        public int ApplyPropertyStampToSelection(List<int> ids, string propertyId, string value) =>
            ApplyPropertyStampToSelectionBatch(ids, propertyId, value).AppliedUniqueIds.Count;
    }
}
