/*
 * Holds the process-wide login state as a snapshot that is treated as read-only once published:
 * changes build a copy and swap it in under a lock, and most swaps raise SessionChanged. Login
 * paths fetch tokens, then AdoptAsync reads the user from /auth/me before publishing a new
 * snapshot; GetAccessTokenAsync renews a token near expiry and keeps the result only if nothing
 * else changed meanwhile. A 401 from refresh or profile reads clears the session. Readers should
 * take Snapshot once and use that object.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using NLog;

namespace Velveren.Common
{
    /// <summary>
    /// Организация пользователя и его роль в ней
    /// </summary>
    public class ZigguratOrganization
    {
        public Guid OrganizationId { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
    }

    /// <summary>
    /// Состояние входа на момент чтения (без входа - пустые поля)
    /// </summary>
    public class ZigguratSessionSnapshot
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Срок токена доступа, секунды Unix
        /// </summary>
        public long? ExpiresAt { get; set; }
        public string Login { get; set; }
        public string DisplayName { get; set; }
        public Guid? ActiveOrganizationId { get; set; }
        /// <summary>
        /// Empty defaults keep a fresh snapshot from exposing null collections.
        /// </summary>
        public IReadOnlyList<ZigguratOrganization> Organizations { get; set; } = Array.Empty<ZigguratOrganization>();
        public IReadOnlyCollection<string> ServiceCodes { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Вход в Зиккурат, один на процесс: токены, пользователь, его организации и коды услуг.
    /// Вход здесь - заместитель: браузера нет, сервер (stubs/Server) впускает своего единственного
    /// настроенного пользователя. Состояние хранится в памяти процесса.
    /// </summary>
    public sealed class ZigguratDesktopSession
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static ZigguratDesktopSession Instance { get; } = new ZigguratDesktopSession();

        private readonly object sync = new object();
        /// <summary>
        /// Ordinal keys, so "Catalog" and "catalog" are different sources.
        /// </summary>
        private readonly Dictionary<string, string> lastAuthFlows = new Dictionary<string, string>(StringComparer.Ordinal);
        private ZigguratSessionSnapshot snapshot = new ZigguratSessionSnapshot();

        /// <summary>
        /// Вход, выход или смена данных пользователя
        /// </summary>
        public event EventHandler SessionChanged;

        public ZigguratSessionSnapshot Snapshot
        {
            // The lock guards only the reference; callers get the shared snapshot object, not a
            // copy.
            get { lock (sync) return snapshot; }
        }

        /// <summary>
        /// Any stored token counts, including an expired one, until GetAccessTokenAsync refreshes
        /// or clears it.
        /// </summary>
        public bool IsLoggedIn => !string.IsNullOrEmpty(Snapshot.AccessToken);

        /// <summary>
        /// Последний способ входа по месту входа (источник -> способ)
        /// </summary>
        public IReadOnlyDictionary<string, string> LastAuthFlows
        {
            // A copy, so later RememberLastAuth calls do not change a dictionary a reader holds.
            get { lock (sync) return new Dictionary<string, string>(lastAuthFlows, StringComparer.Ordinal); }
        }

        public void RememberLastAuth(string source, string flow)
        {
            if (string.IsNullOrWhiteSpace(source)) return;
            // A null flow is stored as ""; a repeated source overwrites its earlier flow.
            lock (sync) lastAuthFlows[source] = flow ?? "";
        }

        public async Task LoginWithBrowserAsync()
        {
            // Posts an empty JSON object with no token; AdoptAsync then throws if the reply has no
            // accessToken.
            var tokens = await ServerApi.SendAsync(HttpMethod.Post, "/auth/desktop/login", null, new { }, CancellationToken.None)
                .ConfigureAwait(false);
            await AdoptAsync((string)tokens?["accessToken"], (string)tokens?["refreshToken"], (long?)tokens?["expiresAt"])
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Вход, выполненный страницей каталога; true - если вход хоста изменился
        /// </summary>
        public async Task<bool> TryApplyCatalogLoginAsync(string accessToken, string refreshToken, long? expiresAt)
        {
            // Re-applying the current token is skipped, so repeating the catalog login raises no
            // SessionChanged.
            if (string.IsNullOrWhiteSpace(accessToken) || accessToken == Snapshot.AccessToken) return false;
            try
            {
                await AdoptAsync(accessToken, refreshToken, expiresAt).ConfigureAwait(false);
                return true;
            }
            catch (ServerApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
            {
                // The catalog token was rejected and the current session stays; other errors
                // propagate.
                return false;
            }
        }

        public async Task LogoutAsync()
        {
            var token = Snapshot.AccessToken;
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                await ServerApi.SendAsync(HttpMethod.Post, "/auth/logout", token, new { }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Локальный выход выполняется и без ответа сервера
                logger.Debug(ex, "Logout request failed");
            }
            // Local state is cleared even when the server request failed.
            Set(new ZigguratSessionSnapshot());
        }

        /// <summary>
        /// Действующий токен доступа (истекший обновляется); без входа - null
        /// </summary>
        public async Task<string> GetAccessTokenAsync()
        {
            var current = Snapshot;
            if (string.IsNullOrEmpty(current.AccessToken)) return null;
            // Tokens without an expiry are used as is; otherwise renewal starts 30 seconds early.
            // Example: expiresAt 1000 is used while now is below 970, and from 970 a refresh is
            // sent.
            if (current.ExpiresAt == null || DateTimeOffset.UtcNow.ToUnixTimeSeconds() < current.ExpiresAt - 30)
                return current.AccessToken;
            try
            {
                var tokens = await ServerApi.SendAsync(HttpMethod.Post, "/auth/refresh", null,
                    new { refreshToken = current.RefreshToken }, CancellationToken.None).ConfigureAwait(false);
                // The copy keeps user and organization data; only the token fields change.
                var refreshed = Copy(current);
                refreshed.AccessToken = (string)tokens?["accessToken"];
                refreshed.RefreshToken = (string)tokens?["refreshToken"];
                refreshed.ExpiresAt = (long?)tokens?["expiresAt"];
                lock (sync)
                {
                    // If a login, logout or another refresh replaced the snapshot during the
                    // request, these tokens are dropped and the newer state wins; this swap raises
                    // no SessionChanged.
                    if (snapshot == current) snapshot = refreshed;
                }
                // Reads again, so the caller gets whichever token is current now.
                return Snapshot.AccessToken;
            }
            catch (ServerApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
            {
                // A refused refresh logs the user out locally; other errors propagate to the
                // caller.
                Set(new ZigguratSessionSnapshot());
                return null;
            }
        }

        /// <summary>
        /// Перечитывает пользователя, его организации и коды услуг с сервера
        /// </summary>
        public async Task RefreshOrganizationsFromApiAsync()
        {
            var token = await GetAccessTokenAsync().ConfigureAwait(false);
            // No token, including after a refused refresh, ends here without a request.
            if (token == null) return;
            var current = Snapshot;
            try
            {
                var me = await ServerApi.SendAsync(HttpMethod.Get, "/auth/me", token, null, CancellationToken.None).ConfigureAwait(false);
                var updated = Copy(current);
                ApplyProfile(updated, me);
                // Без изменений событие не поднимается: окна, которые обновляют список организаций
                // по SessionChanged, иначе вызывали бы друг друга без конца
                if (Profile(updated) != Profile(current)) Set(updated);
            }
            catch (ServerApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
            {
                // A 401 from /auth/me clears the session.
                Set(new ZigguratSessionSnapshot());
            }
        }

        /// <summary>
        /// Коды услуг пользователя по последнему ответу сервера; без входа - пустой набор
        /// </summary>
        public Task<IReadOnlyCollection<string>> GetServiceCodesAsync() => Task.FromResult(Snapshot.ServiceCodes);

        private async Task AdoptAsync(string accessToken, string refreshToken, long? expiresAt)
        {
            if (string.IsNullOrEmpty(accessToken))
                throw new InvalidOperationException("Сервер не выдал токен входа");
            var me = await ServerApi.SendAsync(HttpMethod.Get, "/auth/me", accessToken, null, CancellationToken.None).ConfigureAwait(false);
            // Only the tokens are carried in, so a previous user's organizations do not survive a
            // new login.
            var next = new ZigguratSessionSnapshot { AccessToken = accessToken, RefreshToken = refreshToken, ExpiresAt = expiresAt };
            ApplyProfile(next, me);
            Set(next);
        }

        private static void ApplyProfile(ZigguratSessionSnapshot target, JToken me)
        {
            target.Login = (string)me?["login"];
            target.DisplayName = (string)me?["displayName"];
            target.ActiveOrganizationId = (Guid?)me?["activeOrganizationId"];
            // Missing or null lists in the reply become empty lists, keeping the snapshot free of
            // nulls.
            target.Organizations = me?["organizations"]?.ToObject<List<ZigguratOrganization>>() ?? new List<ZigguratOrganization>();
            target.ServiceCodes = me?["serviceCodes"]?.ToObject<List<string>>() ?? new List<string>();
        }

        /// <summary>
        /// Compares only user-visible fields as JSON text; a token change alone is not a profile
        /// change.
        /// </summary>
        private static string Profile(ZigguratSessionSnapshot s) =>
            Newtonsoft.Json.JsonConvert.SerializeObject(new { s.Login, s.DisplayName, s.ActiveOrganizationId, s.Organizations, s.ServiceCodes });

        /// <summary>
        /// A shallow copy: both snapshots share the organization and service-code lists, so those
        /// are replaced, never edited in place.
        /// </summary>
        private static ZigguratSessionSnapshot Copy(ZigguratSessionSnapshot s) => new ZigguratSessionSnapshot
        {
            AccessToken = s.AccessToken,
            RefreshToken = s.RefreshToken,
            ExpiresAt = s.ExpiresAt,
            Login = s.Login,
            DisplayName = s.DisplayName,
            ActiveOrganizationId = s.ActiveOrganizationId,
            Organizations = s.Organizations,
            ServiceCodes = s.ServiceCodes,
        };

        private void Set(ZigguratSessionSnapshot next)
        {
            lock (sync) snapshot = next;
            // Raised outside the lock, so handlers can read Snapshot or call back into the session
            // without blocking on it.
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
