using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace RenteVo.Library.RestApi
{
    /// <summary>
    /// Клиент REST API библиотеки устройств (адрес - Library.Addr, токен - Security.Token).
    /// Ответ 404 на GET дает null; прочие ошибки сервера и связи - исключение.
    /// </summary>
    public class RestApiClient
    {
        private readonly string _addr;
        private readonly Guid _token;

        public RestApiClient(string addr, Guid token)
        {
            _addr = addr.EndsWith("/") ? addr : addr + "/";
            _token = token;
        }

        private T Send<T>(string method, string path, object body = null, Guid? token = null)
        {
            using var client = new HttpClient();
            var request = new HttpRequestMessage(new HttpMethod(method), _addr + path);
            request.Headers.Add("Authorization", "Bearer " + (token ?? _token));
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = client.SendAsync(request).Result;
            if (response.StatusCode == HttpStatusCode.NotFound && method == "GET")
                return default;
            var text = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{method} {path}: {(int)response.StatusCode} {text}");
            return JsonConvert.DeserializeObject<T>(text);
        }

        public string GetRole(Guid token) => Send<Model.GetRole>("GET", "role", token: token)?.Role;

        public List<Category> GetCategories() => Send<List<Category>>("GET", "categories");

        public List<Vendor> GetVendors() => Send<List<Vendor>>("GET", "vendors");

        public List<Description> GetDescriptions() => Send<List<Description>>("GET", "descriptions");

        public ClipboardVersion GetRengaClipboarVersion(int versionRenga) => Send<ClipboardVersion>("GET", $"clipboard-versions/{versionRenga}");

        public List<Device> GetDevices(List<int> categories, List<int> vendors, List<int> places, string text, int? verClipboard) =>
            Send<List<Device>>("POST", "devices/search", new { categories, vendors, places, text, verClipboard });

        public DeviceDetail GetDevicesDetail(int deviceId) => Send<DeviceDetail>("GET", $"devices/{deviceId}");

        /// <summary>Данные буфера устройства для версии Renga; count - учесть загрузку в счетчике устройства</summary>
        public ClipboardData GetClipBoard(int deviceId, int versionRenga, bool count) =>
            Send<ClipboardData>("GET", $"devices/{deviceId}/clipboard?ver={versionRenga}&count={count.ToString().ToLowerInvariant()}");

        public DeviceAddResponse CreateDevice(DeviceAdd device) => Send<DeviceAddResponse>("POST", "devices", device);

        /// <summary>Число удаленных устройств</summary>
        public int DeleteDevice(Guid rengaGuid) => Send<int>("DELETE", $"devices/by-guid/{rengaGuid}");

        public void SetFavorite(int deviceId, bool state) => Send<object>(state ? "PUT" : "DELETE", $"favorites/{deviceId}");
    }
}
