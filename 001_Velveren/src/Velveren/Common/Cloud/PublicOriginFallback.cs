using NLog;

namespace Velveren.Common
{
    /// <summary>
    /// Публичный адрес сервера из настроек (cloudSettings.json, publicOrigin). Адреса сервера,
    /// которые называет код, отправляются на этот адрес: схема, хост и порт заменяются, путь
    /// сохраняется.
    /// </summary>
    public static class PublicOriginFallback
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string Origin => CloudSettings.Current.PublicOrigin?.Trim().TrimEnd('/');

        /// <summary>
        /// Читает настройки и проверяет, что сервер отвечает (GET /health); итог - в журнал
        /// </summary>
        public static async Task EnsureResolvedAsync()
        {
            var origin = Origin;
            if (string.IsNullOrEmpty(origin))
            {
                logger.Warn("Адрес сервера не задан (publicOrigin в {0})", CloudSettings.FileName);
                return;
            }
            try
            {
                await ServerApi.SendAsync(HttpMethod.Get, "/health", null, null, CancellationToken.None).ConfigureAwait(false);
                logger.Info("Сервер {0} отвечает", origin);
            }
            catch (Exception ex)
            {
                logger.Warn("Сервер {0} не отвечает: {1}", origin, ex.Message);
            }
        }

        /// <summary>
        /// Абсолютный http(s)-адрес на публичном адресе сервера; другие строки - без изменений
        /// </summary>
        public static string Rewrite(string url)
        {
            var origin = Origin;
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrEmpty(origin)
                || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return url;
            return origin + uri.PathAndQuery + uri.Fragment;
        }

        public static HttpClientHandler CreateSocketsHandler() => new HttpClientHandler();
    }
}
