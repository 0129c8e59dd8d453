namespace Velveren.Interface
{
    /// <summary>
    /// Плагин инструмента: InitApp создает его с объектом приложения и размещает его Actions
    /// </summary>
    public interface IRengaPlugin : IDisposable
    {
        List<RengaAction> Actions { get; set; }

        /// <summary>
        /// Слот меню плагина (для действий с MenuId 0)
        /// </summary>
        byte MenuId { get; }
    }

    /// <summary>
    /// Плагин, которому InitApp передает брокер сообщений
    /// </summary>
    public interface IBrokerClient
    {
        void InitBrokerClient(IMessageBroker broker);
    }

    public interface IMessageBroker
    {
        void Publish(Message message);
        void Subscribe(string topicPattern, Action<Message> handler);
        void Unsubscribe(string topicPattern, Action<Message> handler);
    }

    /// <summary>
    /// Сообщение брокера: топик и JSON-содержимое
    /// </summary>
    public class Message
    {
        public string Topic { get; set; }
        public string Payload { get; set; }

        public Message(string topic, string payload)
        {
            Topic = topic;
            Payload = payload;
        }
    }
}
