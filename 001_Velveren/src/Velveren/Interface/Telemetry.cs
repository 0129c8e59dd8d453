/*
 * Builds usage-statistics messages and splits their topics back apart. Publish forms the topic as
 * prefix, plugin, action and a trailing slash. Both convenience methods send an anonymous JSON
 * object with method and source through Publish. TryParseStatTopic is the reverse step for the
 * collecting side.
 */
namespace Velveren.Interface
{
    /// <summary>
    /// Статистика использования: события публикуются в топики renga/stat/&lt;плагин&gt;/&lt;действие&gt;/,
    /// InitApp собирает их подпиской renga/stat/#
    /// </summary>
    public static class Telemetry
    {
        private const string Prefix = "renga/stat/";

        public static void Publish(IMessageBroker broker, string pluginName, string action, string payload)
        {
            // A null broker makes this a no-op, and a null or empty payload is sent as "{}".
            broker?.Publish(new Message(Prefix + pluginName + "/" + action + "/", string.IsNullOrEmpty(payload) ? "{}" : payload));
        }

        /// <summary>
        /// Успешный вход; false, если брокера нет
        /// </summary>
        public static bool PublishAuthSuccess(IMessageBroker broker, string pluginName, string method, string source)
        {
            if (broker == null) return false;
            Publish(broker, pluginName, "AuthSuccess", Newtonsoft.Json.JsonConvert.SerializeObject(new { method, source }));
            return true;
        }

        public static void PublishSessionBridge(IMessageBroker broker, string pluginName, string method, string source)
        {
            // There is no null check here, because Publish already absorbs a missing broker.
            Publish(broker, pluginName, "SessionBridge", Newtonsoft.Json.JsonConvert.SerializeObject(new { method, source }));
        }

        /// <summary>
        /// Разбирает renga/stat/&lt;плагин&gt;/&lt;действие&gt;/ на имя плагина и действие
        /// </summary>
        public static bool TryParseStatTopic(string topic, out string pluginName, out string pluginAction)
        {
            pluginName = null;
            pluginAction = null;
            if (topic == null || !topic.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            // Example: "renga/stat/Viewer/Open/" leaves "Viewer/Open/", which splits into two
            // parts. The prefix is matched ignoring case, empty segments are dropped, and any
            // segments after the second are ignored.
            var parts = topic.Substring(Prefix.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A topic with only a plugin segment, such as "renga/stat/Viewer/", is rejected.
            if (parts.Length < 2) return false;
            pluginName = parts[0];
            pluginAction = parts[1];
            return true;
        }
    }
}
