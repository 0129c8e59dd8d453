using Velveren.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenteVo.Flight.Models
{
    /// <summary>
    /// Represents a view state with camera position, target, and visual settings
    /// </summary>
    public class ViewState
    {
        /// <summary>
        /// Unique identifier for the view
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// Display name of the view
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Description of the view
        /// </summary>
        public string? Description { get; set; } = "";

        /// <summary>
        /// Path to screenshot image
        /// </summary>
        public string? ScreenshotPath { get; set; }

        /// <summary>
        /// Camera position in 3D space
        /// </summary>
        public Point3D CameraPosition { get; set; }

        /// <summary>
        /// Camera target position in 3D space
        /// </summary>
        public Point3D TargetPosition { get; set; }

        /// <summary>
        /// Camera up vector (defines camera tilt; usually Z-axis for horizontal camera)
        /// </summary>
        public Point3D UpVector { get; set; }

        /// <summary>
        /// View visual style
        /// </summary>
        public byte ViewVisualStyle { get; set; }

        /// <summary>
        /// List of visible unique IDs of objects
        /// </summary>
        public List<string> VisibleUniqueIds { get; set; } = new List<string>();

        /// <summary>
        /// Dictionary of object visibility (object ID -> is visible).
        /// Оставлено для обратной совместимости с уже сохранёнными записями.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<int, bool>? ObjectVisibility { get; set; }

        /// <summary>
        /// Стили объектов визуализации по внутреннему ID объекта.
        /// </summary>
        public Dictionary<int, byte> ObjectVisualStyles { get; set; } = new Dictionary<int, byte>();

        /// <summary>
        /// Стили с адресацией по UniqueId объекта (надёжно между сессиями, в отличие от ObjectId).
        /// </summary>
        public Dictionary<string, byte>? ObjectVisualStylesByUniqueId { get; set; }

        /// <summary>
        /// Читает вид из сохранённого JSON с учётом старых записей: стили из поля ObjectVisualStyles
        /// разбираются отдельно, значение CameraUpVector переносится в UpVector.
        /// </summary>
        public static ViewState? FromStorageJson(string json)
        {
            // Blank or whitespace-only input yields null rather than an empty view, so callers
            // must check the result.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            JObject jObject = JObject.Parse(json);

            // Стили под ключом "ObjectVisualStyles" (ключ → код) разбираем вручную.
            JToken? objectVisualStylesToken = jObject["ObjectVisualStyles"];
            // The styles token is removed before deserialization because its keys mix numeric IDs
            // and UniqueIds, which the typed dictionary could not bind.
            jObject.Remove("ObjectVisualStyles");

            // Старые записи камеры хранили up-ось под ключом "CameraUpVector"; переносим значение.
            if (jObject["UpVector"] == null && jObject["CameraUpVector"] != null)
            {
                jObject["UpVector"] = jObject["CameraUpVector"];
            }
            // CameraUpVector is removed even when it was not copied, so no stale key reaches
            // ToObject.
            jObject.Remove("CameraUpVector");

            // ToObject can return null, for example for an empty object, so a blank view is used
            // in that case.
            ViewState view = jObject.ToObject<ViewState>() ?? new ViewState();

            // The Id is assigned before the styles are applied, so every loaded view ends up with
            // an Id even if the record lacked one.
            view.EnsureId();
            ApplyObjectVisualStylesToken(view, objectVisualStylesToken);

            return view;
        }

        /// <summary>
        /// Разбирает сохранённые стили (ключ → код): положительные числовые ключи попадают
        /// в ObjectVisualStyles, остальные — в ObjectVisualStylesByUniqueId.
        /// </summary>
        private static void ApplyObjectVisualStylesToken(ViewState view, JToken? token)
        {
            if (token is not JObject jObject)
            {
                return;
            }

            // Both dictionaries may be null after deserialization, so they are created here before
            // they are filled.
            view.ObjectVisualStyles ??= new Dictionary<int, byte>();
            // UniqueId keys are compared case-insensitively only when this method creates the
            // dictionary; a dictionary that already exists keeps its own comparer.
            view.ObjectVisualStylesByUniqueId ??= new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

            foreach (JProperty property in jObject.Properties())
            {
                if (string.IsNullOrWhiteSpace(property.Name))
                {
                    continue;
                }

                byte code;
                try
                {
                    // A value that is not a number in the 0..255 range throws here, and the entry
                    // is skipped rather than failing the whole view.
                    code = property.Value.Value<byte>();
                }
                catch
                {
                    continue;
                }

                // Only positive integers count as internal IDs, so a key of "0" or "-3" is stored
                // by UniqueId instead.
                if (int.TryParse(property.Name, out int numericId) && numericId > 0)
                {
                    view.ObjectVisualStyles[numericId] = code;
                }
                else
                {
                    view.ObjectVisualStylesByUniqueId[property.Name] = code;
                }
            }
        }

        /// <summary>
        /// Присваивает новую внутреннюю Guid-идентификацию виду, если она не была задана ранее.
        /// </summary>
        /// <returns>Итоговый Id.</returns>
        public string EnsureId()
        {
            // Whitespace counts as missing, so an Id of " " is replaced with a new Guid.
            if (string.IsNullOrWhiteSpace(Id))
            {
                Id = Guid.NewGuid().ToString("D");
            }

            return Id!;
        }

        /// <summary>
        /// Resolves camera up vector; invalid/zero vectors fall back to a horizontal camera (Z-up).
        /// </summary>
        public Point3D ResolveCameraUp()
        {
            // Only an exact zero vector falls back to Z-up; tiny non-zero vectors are returned as
            // they are.
            if (UpVector.X == 0 && UpVector.Y == 0 && UpVector.Z == 0)
            {
                return new Point3D(0f, 0f, 1f);
            }

            return UpVector;
        }

        /// <summary>
        /// Преобразует сохранённый список UniqueId видимых объектов в список внутренних ID, доступных
        /// в текущем проекте (с учётом того, что внутренние ID не постоянны между сессиями).
        /// </summary>
        public List<int> ResolveVisibleObjectIds(Func<string, int> uniqueIdToId)
        {
            // The UniqueId list takes priority; the legacy ObjectVisibility map is read only when
            // that list is empty or null.
            if (VisibleUniqueIds != null && VisibleUniqueIds.Count > 0)
            {
                List<int> ids = new List<int>(VisibleUniqueIds.Count);
                // When the resolver is null, the result is an empty list and the legacy map is
                // never used.
                if (uniqueIdToId != null)
                {
                    foreach (string uniqueId in VisibleUniqueIds)
                    {
                        int id = uniqueIdToId(uniqueId);
                        // A result of zero or less means the object was not found in the current
                        // project, so it is dropped.
                        if (id > 0)
                        {
                            ids.Add(id);
                        }
                    }
                }
                return ids;
            }

            if (ObjectVisibility == null || ObjectVisibility.Count == 0)
            {
                return new List<int>();
            }

            List<int> legacyIds = new List<int>();
            foreach (KeyValuePair<int, bool> kvp in ObjectVisibility)
            {
                // Only entries marked visible with a positive key are returned.
                if (kvp.Value == true && kvp.Key > 0)
                {
                    legacyIds.Add(kvp.Key);
                }
            }
            return legacyIds;
        }

        /// <summary>
        /// Группирует сохранённые стили объектов по коду стиля, разрешая внутренний ID объекта
        /// по его UniqueId; объекты, не найденные в проекте, пропускаются.
        /// </summary>
        public Dictionary<byte, List<int>> ResolveObjectStyleGroups(Func<string, int> uniqueIdToId)
        {
            Dictionary<byte, List<int>> groups = new Dictionary<byte, List<int>>();
            // Styles keyed by internal ID in ObjectVisualStyles are not included here; only
            // UniqueId-keyed styles are grouped.
            if (ObjectVisualStylesByUniqueId == null || ObjectVisualStylesByUniqueId.Count == 0 || uniqueIdToId == null)
            {
                return groups;
            }

            foreach (KeyValuePair<string, byte> kvp in ObjectVisualStylesByUniqueId)
            {
                int id = uniqueIdToId(kvp.Key);
                if (id <= 0)
                {
                    continue;
                }

                if (!groups.TryGetValue(kvp.Value, out List<int>? ids))
                {
                    ids = new List<int>();
                    groups[kvp.Value] = ids;
                }

                ids.Add(id);
            }

            return groups;
        }
    }
}
