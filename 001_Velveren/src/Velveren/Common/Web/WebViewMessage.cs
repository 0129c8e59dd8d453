namespace Velveren.Common
{
    /// <summary>
    /// Сообщение между страницей и окном: {Name, Data, RequestId}. Ответ на запрос повторяет его RequestId.
    /// </summary>
    public class WebViewMessage
    {
        public string Name { get; set; }

        public object Data { get; set; }

        public int? RequestId { get; set; }
    }
}
