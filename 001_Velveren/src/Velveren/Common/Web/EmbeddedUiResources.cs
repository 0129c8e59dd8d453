namespace Velveren.Common
{
    /// <summary>
    /// Адреса страниц, встроенных в сборку инструмента: один виртуальный хост на инструмент
    /// </summary>
    public static class EmbeddedUiResources
    {
        /// <summary>
        /// "Flight", "UI/html/flight.html" → https://flight.embedded.local/UI/html/flight.html
        /// </summary>
        public static string BuildEmbeddedVirtualUrl(string toolId, string relativePath) =>
            "https://" + toolId.ToLowerInvariant() + ".embedded.local/" + relativePath.Replace('\\', '/').TrimStart('/');
    }
}
