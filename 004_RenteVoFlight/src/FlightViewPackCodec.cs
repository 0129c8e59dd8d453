using Newtonsoft.Json.Linq;
using RenteVo.Flight.Models;

namespace RenteVo.Flight
{
    /// <summary>
    /// Содержимое облачного набора видов: {"projectId": UniqueId проекта, "views": [вид, ...]},
    /// вид — в том же JSON, что и локальный файл вида (миниатюра — WebP data URI в ScreenshotPath).
    /// </summary>
    internal static class FlightViewPackCodec
    {
        public static List<ViewState> ParseViews(JObject body)
        {
            var views = new List<ViewState>();
            foreach (var item in (body?["views"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var view = ViewState.FromStorageJson(item.ToString());
                if (view != null) views.Add(view);
            }
            return views;
        }

        public static JObject BuildPack(string projectId, List<ViewState> views) => new JObject
        {
            ["projectId"] = projectId,
            ["views"] = new JArray(views.Select(v => JObject.FromObject(v))),
        };

        public static string ProjectId(JObject body) => body?["projectId"]?.ToString();
    }
}
