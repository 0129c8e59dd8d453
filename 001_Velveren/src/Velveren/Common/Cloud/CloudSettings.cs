namespace Velveren.Common
{
    /// <summary>
    /// Настройки связи с сервером (файл cloudSettings.json рядом с Velveren.dll, копия пользователя -
    /// в папке данных): адрес сервера, разрешение обновлений из плагина, выбранный канал обновлений
    /// </summary>
    public class CloudSettings
    {
        public const string FileName = "cloudSettings.json";

        private static readonly object sync = new object();

        /// <summary>
        /// Публичный адрес сервера (схема, хост, порт), например http://127.0.0.1:8790
        /// </summary>
        public string PublicOrigin { get; set; }

        public bool AllowUserUpdate { get; set; } = true;

        public string UpdateChannel { get; set; }

        internal static Configuration<CloudSettings> Config
        {
            get
            {
                var config = Configuration<CloudSettings>.Instance;
                lock (sync)
                {
                    if (!config.IsLoaded) config.LoadConfig(FileName);
                }
                return config;
            }
        }

        internal static CloudSettings Current => Config.ConfigObject ?? new CloudSettings();
    }
}
