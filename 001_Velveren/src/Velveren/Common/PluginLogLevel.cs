using NLog;

namespace Velveren.Common
{
    /// <summary>
    /// Журнал плагина: его файл (тот же путь задает NLog.config) и уровень Debug по настройке
    /// </summary>
    public static class PluginLogLevel
    {
        public static string LogFilePath => Path.Combine(PluginPaths.GetWritableDataDirectory(), "logs", "bim-lab.log");

        /// <summary>
        /// Включает уровень Debug во всех правилах журнала или возвращает минимум Info
        /// </summary>
        public static void ApplyDebugLogging(bool enabled)
        {
            var config = LogManager.Configuration;
            if (config == null) return;
            foreach (var rule in config.LoggingRules.Where(r => r.Targets.All(t => t.Name != "errorStat")))
            {
                rule.SetLoggingLevels(enabled ? LogLevel.Debug : LogLevel.Info, LogLevel.Fatal);
            }
            LogManager.ReconfigExistingLoggers();
        }
    }
}
