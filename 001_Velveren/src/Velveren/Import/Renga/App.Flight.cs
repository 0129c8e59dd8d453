using Renga;

namespace Velveren.Import.Renga
{
    /// <summary>
    /// Члены App для инструмента «Полёт» (004) и др.: проект и его папка, UniqueId объектов,
    /// видимость и стили объектов активного вида, стиль вида, снимок вида
    /// </summary>
    public partial class App
    {
        public bool HasProject() => renga != null && renga.HasProject();

        public string GetProjectUniqueIdS() => HasProject() ? renga.Project.ProjectInfo.UniqueIdS : null;

        public string GetProjectDirectory()
        {
            var path = GetProjectName();
            return string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Id объекта модели по его UniqueId; false, если такого объекта нет
        /// </summary>
        public bool TryResolveModelObjectIdFromUniqueId(string uniqueId, out int objectId)
        {
            objectId = 0;
            if (!HasProject() || !Guid.TryParse(uniqueId, out var guid)) return false;
            var objects = renga.Project.Model.GetObjects();
            for (int i = 0; i < objects.Count; i++)
            {
                var o = objects.GetByIndex(i);
                if (o.UniqueId == guid)
                {
                    objectId = o.Id;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Объекты проекта - объекты его модели
        /// </summary>
        public bool TryResolveObjectIdFromUniqueId(string uniqueId, out int objectId) =>
            TryResolveModelObjectIdFromUniqueId(uniqueId, out objectId);

        /// <summary>
        /// UniqueId объектов по их id (объекты, которых нет в модели, пропускаются)
        /// </summary>
        public Dictionary<int, string> GetUniqueIds(List<int> ids)
        {
            var result = new Dictionary<int, string>();
            var objects = GetProject()?.Model?.GetObjects();
            if (objects == null || ids == null) return result;
            foreach (var id in ids)
            {
                var o = objects.GetById(id);
                if (o != null) result[id] = o.UniqueId.ToString();
            }
            return result;
        }

        private IModelView ActiveModelView => GetActiveView() as IModelView;

        /// <summary>
        /// Id объектов модели, видимых в активном виде модели
        /// </summary>
        public List<int> GetVisibleObjects()
        {
            var view = ActiveModelView;
            return view == null ? new List<int>() : GetObjectIdsInModel().Where(view.IsObjectVisible).ToList();
        }

        public void SetObjectsVisibilityBatch(List<int> idsToShow, List<int> idsToHide)
        {
            var view = ActiveModelView;
            if (view == null) return;
            if (idsToShow?.Count > 0) view.SetObjectsVisibility(idsToShow.ToArray(), true);
            if (idsToHide?.Count > 0) view.SetObjectsVisibility(idsToHide.ToArray(), false);
        }

        /// <summary>
        /// Показывает только эти объекты: остальные объекты модели скрываются
        /// </summary>
        public void IsolateObjects(List<int> ids)
        {
            if (ids == null || ids.Count == 0) return;
            SetObjectsVisibilityBatch(ids, GetObjectIdsInModel().Except(ids).ToList());
        }

        // Код стиля, как в MeshChangeVisualStyle: 1 - одноцветный, 2 - цветной, 3 - текстуры,
        // 4 - каркас; 0 - не задан
        private static readonly VisualStyle[] StyleByCode =
        {
            VisualStyle.VisualStyle_Undefined, VisualStyle.VisualStyle_Monochrome, VisualStyle.VisualStyle_Color,
            VisualStyle.VisualStyle_Textured, VisualStyle.VisualStyle_Wireframe
        };

        private static byte StyleCode(VisualStyle style) => (byte)Math.Max(0, Array.IndexOf(StyleByCode, style));

        private static VisualStyle StyleOf(byte code) => code < StyleByCode.Length ? StyleByCode[code] : VisualStyle.VisualStyle_Monochrome;

        public byte GetActiveViewVisualStyle() => ActiveModelView == null ? (byte)0 : StyleCode(ActiveModelView.VisualStyle);

        public void SetActiveViewVisualStyle(byte styleId)
        {
            var view = ActiveModelView;
            if (view != null && styleId != 0) view.VisualStyle = StyleOf(styleId);
        }

        /// <summary>
        /// Код стиля каждого объекта в активном виде
        /// </summary>
        public Dictionary<int, byte> GetObjectVisualStyleState(List<int> ids)
        {
            var view = ActiveModelView;
            var result = new Dictionary<int, byte>();
            if (view == null || ids == null) return result;
            foreach (var id in ids) result[id] = StyleCode(view.GetObjectVisualStyle(id));
            return result;
        }

        /// <summary>
        /// Стили объектов: код стиля - id объектов
        /// </summary>
        public void SetObjectsVisualStyleBatch(Dictionary<byte, List<int>> idsByStyle)
        {
            var view = ActiveModelView;
            if (view == null || idsByStyle == null) return;
            foreach (var kv in idsByStyle.Where(kv => kv.Key != 0 && kv.Value?.Count > 0))
                view.SetObjectsVisualStyle(kv.Value.ToArray(), StyleOf(kv.Key));
        }

        /// <summary>
        /// Снимок активного вида модели в PNG-файл
        /// </summary>
        public void MakeScreenShot(int width, int height, string filePath)
        {
            var view = ActiveModelView ?? throw new InvalidOperationException("Нет активного вида модели");
            view.SaveScreenshot(width, height, filePath);
        }
    }
}
