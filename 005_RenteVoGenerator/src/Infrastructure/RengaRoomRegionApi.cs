using Renga;

namespace RenteVo.Generator.Infrastructure
{
    /// <summary>
    /// Проверка совместимости установленного продукта с API регионов помещений Renga (с версии 8.12).
    /// </summary>
    internal static class RengaRoomRegionApi
    {
        /// <summary>Минимальная мажорная версия API Renga, в которой появились регионы помещений.</summary>
        public const int MinApiMajor = 8;

        /// <summary>Минимальная минорная версия (вместе с <see cref="MinApiMajor"/>).</summary>
        public const int MinApiMinor = 12;

        /// <summary>Версия для сообщений пользователю.</summary>
        public const string MinVersionLabel = "8.12+";

        /// <summary>
        /// The version is supported when it is at least MinApiMajor.MinApiMinor: 9.0 passes because
        /// its major is higher, 8.12 and later pass, 8.11 fails.
        /// </summary>
        public static bool IsSupported(IApplication app)
        {
            if (app == null)
                return false;
            try
            {
                var v = app.Version;
                return v.Major > MinApiMajor
                       || (v.Major == MinApiMajor && v.Minor >= MinApiMinor);
            }
            catch
            {
                // An unreadable version counts as unsupported.
                return false;
            }
        }

        /// <summary>Major/minor кортеж (для логов). При ошибке — (0, 0).</summary>
        public static (int Major, int Minor) GetVersionTuple(IApplication app)
        {
            try
            {
                if (app == null)
                    return (0, 0);
                var v = app.Version;
                return (v.Major, v.Minor);
            }
            catch
            {
                // (0, 0) can never pass IsSupported, so it is distinguishable in logs.
                return (0, 0);
            }
        }

        public static string GetVersionLabel(IApplication app)
        {
            try
            {
                if (app == null)
                    return "unknown";
                var v = app.Version;
                // The version is shown as major.minor.build, for example 8.12.0.
                return $"{v.Major}.{v.Minor}.{v.BuildNumber}";
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
