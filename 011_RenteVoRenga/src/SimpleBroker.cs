/*
 * Routes topic-based messages between in-process subscribers and, optionally, a remote peer over
 * HTTP. Publish lowercases and checks a topic, puts the message on a queue supplied by the caller,
 * and may POST it as JSON to the configured remote address. An HttpListener loop accepts JSON
 * POSTs and republishes them locally without forwarding them on. Whoever drains the queue calls
 * ProcessMessage, which finds every subscription pattern matching the topic, either exactly or
 * through a trailing # wildcard, and runs each handler on the control's thread through
 * BeginInvoke.
 */
using System.Collections.Concurrent;
using Velveren.Interface;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Velveren.Common;
using Message = Velveren.Interface.Message;

namespace RenteVo.Renga;

public class SimpleBroker : IMessageBroker, IDisposable
{
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Keys are lowercased patterns. Each value is a plain List that Subscribe and Unsubscribe
    /// change in place, so ProcessMessage iterates over a copy of it.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Action<Message>>> _subscribers = new();
    private readonly Control _staControl;
    /// <summary>
    /// This queue belongs to the caller. Publish only adds to it, and Dispose empties it.
    /// </summary>
    private readonly ConcurrentQueue<Message> _messageQueue;
    /// <summary>
    /// After Stop, a pending GetContextAsync fails and the catch logs it. The loop then sees this
    /// flag and ends.
    /// </summary>
    private bool _disposed;
    private readonly HttpListener _httpListener;
    private readonly HttpClient _httpClient;
    private readonly string _listenUrl;
    private readonly string _remoteAddr;
    private readonly bool _isRemoteEnable;
    
    /// <summary>
    /// A listen URL from the settings file wins over the parameter. Default settings have a null
    /// ListenUrl, a null RemoteAddr and RemoteEnable false, so the parameter is used and nothing is
    /// forwarded. A listener start failure is only logged, and the broker keeps working locally.
    /// </summary>
    public SimpleBroker(Control staControl, ConcurrentQueue<Message> messageQueue, string listenUrl = "http://localhost:8888/")
    {
        _staControl = staControl;
        _messageQueue = messageQueue;
        
        var settings = LoadSettings();
        _listenUrl = settings.ListenUrl ?? listenUrl;
        _remoteAddr = settings.RemoteAddr;
        _isRemoteEnable = settings.RemoteEnable;
        
        _httpClient = new HttpClient();
        // Bounds each forward to three seconds. A timeout ends up in the forwarding catch and is
        // logged.
        _httpClient.Timeout = TimeSpan.FromSeconds(3);
        
        _httpListener = new HttpListener();
        // HttpListener requires a prefix ending in '/'. This call sits outside the try, so a
        // rejected prefix throws from the constructor.
        _httpListener.Prefixes.Add(_listenUrl);
        
        try
        {
            _httpListener.Start();
            // The listen loop runs on the thread pool and is not awaited.
            Task.Run(() => ListenForMessages());
        }
        catch (Exception ex)
        {
            logger.Error(ex, $"Ошибка запуска HttpListener");
        }
        
        logger.Debug($"Брокер сообщений создан, слушает на {_listenUrl}");
    }

    /// <summary>
    /// External publishers forward only when the settings enable it.
    /// </summary>
    public void Publish(Message messageIn) => Publish(messageIn, _isRemoteEnable);

    private void Publish(Message messageIn, bool forward)
    {
        // Lowercasing a copy makes topics case-insensitive against the lowercased patterns. For
        // example, "Doc/Save" becomes "doc/save" and matches a "DOC/#" subscription.
        var message = new Message(messageIn.Topic.ToLower(), messageIn.Payload);
        if (string.IsNullOrEmpty(message.Topic))
        {
            throw new ArgumentException("Топик не передан");
        }
        
        // # is allowed only in subscription patterns, never in a published topic.
        if (message.Topic.Contains("#"))
        {
            throw new ArgumentException("Топик публикации не может содержать wildcard #");
        }

        if ( logger.IsDebugEnabled )
            logger.Debug($"Публикуем топик локально {message.Topic}");
        
        // Enqueuing calls no handler. Delivery waits until the consumer passes the message to
        // ProcessMessage.
        _messageQueue.Enqueue(message);
        
        if (forward)
        {
            // Forwarding is fire-and-forget. Timeouts, network errors and non-success statuses
            // (through EnsureSuccessStatusCode) are logged and never reach the caller.
            Task.Run(async () =>
            {
                try
                {
                    var json = JsonConvert.SerializeObject(message);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    var response = await _httpClient.PostAsync(_remoteAddr, content);
                    response.EnsureSuccessStatusCode();
                    
                    if ( logger.IsDebugEnabled )
                        logger.Debug($"Сообщение успешно отправлено на {_remoteAddr}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Ошибка отправки сообщения на {_remoteAddr}");
                }
            });
        }
    }

    /// <summary>
    /// Uses message.Topic unchanged and relies on Publish having lowercased it. Each handler is
    /// queued through BeginInvoke, so this returns before any handler runs. A throwing handler is
    /// logged without stopping the others. If the control has no handle, each handler is skipped
    /// with an error and the message is not retried.
    /// </summary>
    public void ProcessMessage(Message message)
    {
        var matchingSubscriptions = FindMatchingSubscriptions(message.Topic);
        
        var isDebug = logger.IsDebugEnabled;
        var handlerCounter = 0;
        
        foreach (var topicPattern in matchingSubscriptions)
        {
            // The pattern can have been unsubscribed between the search and this lookup.
            if (_subscribers.TryGetValue(topicPattern, out var handlerList) == false) 
                continue;
            
            // Iterating a copy keeps a concurrent Subscribe or Unsubscribe from breaking the loop.
            foreach (var handler in handlerList.ToList()) 
            {
                handlerCounter++;

                if (_staControl.IsHandleCreated)
                {
                    // The lambda captures this iteration's handler and topicPattern, so each
                    // queued call uses its own pair.
                    _staControl.BeginInvoke(() =>
                    {
                        try
                        {
                            handler(message);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Ошибка исполнения топика {topicPattern} для сообщения {message.Topic}");
                        }
                    });
                }
                else
                {
                    logger.Error($"STA поток не готов");
                }
            }
        }
        
        if ( isDebug )
            logger.Debug($"ProcessMessage: topic={message.Topic}, matches={matchingSubscriptions.Count}, handlers={handlerCounter}");
    }
    
    
    /// <summary>
    /// Lowercases before validating. Adding the same handler twice stores it twice, and it then
    /// runs twice per message.
    /// </summary>
    public void Subscribe(string topicPattern, Action<Message> handler)
    {
        topicPattern = topicPattern.ToLower();
        ValidateTopicPattern(topicPattern);

        if ( logger.IsDebugEnabled )
            logger.Debug($"Подписка на топик {topicPattern}");

        // Thread-safe добавление подписчика
        _subscribers.AddOrUpdate(key: topicPattern, addValue: [handler], updateValueFactory: (_, list) =>
        {
            // The existing list is changed and returned, so the dictionary keeps the same list
            // instance.
            list.Add(handler);
            return list;
        });
    }

    /// <summary>
    /// List.Remove drops only the first equal delegate. An unknown pattern does nothing, and no
    /// validation is applied. Removing the key once the list is empty stops
    /// FindMatchingSubscriptions from returning the pattern.
    /// </summary>
    public void Unsubscribe(string topicPattern, Action<Message> handler)
    {
        topicPattern = topicPattern.ToLower();
        if ( logger.IsDebugEnabled )
            logger.Debug($"Отписка от топика {topicPattern}");
        
        if (_subscribers.TryGetValue(topicPattern, out var list)) 
        {
            list.Remove(handler);

            if (list.Count == 0)
            {
                _subscribers.TryRemove(topicPattern, out _);
            }
        }
    }
   
    /// <summary>
    /// A valid pattern is non-empty, and any # must be its last character, standing alone or right
    /// after '/'. "#" and "a/#" pass. "a#" and "a/#/b" throw.
    /// </summary>
    private void ValidateTopicPattern(string topicPattern)
    {
        if (string.IsNullOrEmpty(topicPattern))
        {
            throw new ArgumentException("Паттерн топика не может быть пустым");
        }
        
        // Проверяем правильность использования wildcards
        var hashIndex = topicPattern.IndexOf('#');
        if (hashIndex >= 0)
        {
            // # может быть только в конце
            if (hashIndex != topicPattern.Length - 1)
            {
                throw new ArgumentException("Wildcard # может быть только в конце топика");
            }
            
            // Если # не в начале, то перед ним должен быть /
            if (hashIndex > 0 && topicPattern[hashIndex - 1] != '/')
            {
                throw new ArgumentException("Перед # должен быть символ / или он должен быть в начале топика");
            }
            
            // Только один # в топике
            if (topicPattern.LastIndexOf('#') != hashIndex)
            {
                throw new ArgumentException("В топике может быть только один символ #");
            }
        }
    }
    
    /// <summary>
    /// For "doc/#", the trailing "#" and then "/" are removed, leaving "doc". That matches "doc"
    /// and "doc/save" but not "docs". A lone "#" leaves an empty prefix and matches every topic.
    /// </summary>
    private bool TopicMatches(string messageTopic, string subscriptionPattern)
    {
        // Точное совпадение
        if (messageTopic == subscriptionPattern)
        {
            return true;
        }
        
        // Проверяем wildcard # (только в конце)
        if (subscriptionPattern.EndsWith("#"))
        {
            var patternWithoutHash = subscriptionPattern.Substring(0, subscriptionPattern.Length - 1);
            
            // Если паттерн заканчивается на /, убираем его для проверки
            if (patternWithoutHash.EndsWith("/"))
            {
                patternWithoutHash = patternWithoutHash.Substring(0, patternWithoutHash.Length - 1);
            }
            
            // Если паттерн становится пустым (был только #), совпадает с любым топиком
            if (string.IsNullOrEmpty(patternWithoutHash))
            {
                return true;
            }
            
            // Проверяем префикс
            if (messageTopic == patternWithoutHash || messageTopic.StartsWith(patternWithoutHash + "/"))
            {
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Tests every registered pattern against the topic, so the cost grows with the number of
    /// patterns.
    /// </summary>
    private List<string> FindMatchingSubscriptions(string messageTopic)
    {
        var matchingPatterns = new List<string>();
        
        foreach (var subscriptionPattern in _subscribers.Keys)
        {
            if (TopicMatches(messageTopic, subscriptionPattern))
            {
                matchingPatterns.Add(subscriptionPattern);
            }
        }
        
        return matchingPatterns;
    }
    
    /// <summary>
    /// Handles one request at a time, reading the whole body before waiting for the next. Replies
    /// are 415 for a POST without a JSON content type, 400 for a body that fails to deserialize or
    /// publish, 200 on success and 405 for any other method.
    /// </summary>
    private async void ListenForMessages()
    {
        while (!_disposed)
        {
            try
            {
                var context = await _httpListener.GetContextAsync();
                
                if (context.Request.HttpMethod == "POST" && !IsJsonContentType(context.Request.ContentType))
                {
                    context.Response.StatusCode = 415;
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
                    var json = await reader.ReadToEndAsync();
                    
                    try
                    {
                        // Any exception in this block answers 400. That includes a "null" body,
                        // where message is null and reading Topic throws, as well as an empty or
                        // #-containing topic rejected by Publish.
                        var message = JsonConvert.DeserializeObject<Message>(json);
                        if ( logger.IsDebugEnabled )
                            logger.Debug($"Получено сетевое сообщение с топиком {message.Topic}");
                        Publish(message, false); // Только в локальную очередь, без пересылки на _remoteAddr
                        
                        context.Response.StatusCode = 200;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"Ошибка десериализации сетевого сообщения");
                        context.Response.StatusCode = 400;
                    }
                }
                else
                {
                    context.Response.StatusCode = 405;
                }
                
                // Closing sends the chosen status code to the client.
                context.Response.Close();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Ошибка обработки входящего сетевого запроса");
            }
        }
    }

    
    /// <summary>
    /// Parsing ignores parameters, so "application/json; charset=utf-8" is accepted and
    /// "text/plain" is rejected.
    /// </summary>
    private static bool IsJsonContentType(string contentType)
    {
        return MediaTypeHeaderValue.TryParse(contentType, out var mediaType)
               && string.Equals(mediaType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase);
    }
    
    public static bool IsValidUrl(string urlString)
    {
        if (string.IsNullOrEmpty(urlString))
            return false;
        
        if (!Uri.TryCreate(urlString, UriKind.Absolute, out var uri))
            return false;
        
        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }
    
    private static string ResolveBrokerSettingsPath()
    {
        // A user copy wins over the default seed. The seed path is returned even if that file is
        // missing, and LoadSettings checks for it.
        var userPath = PluginPaths.GetUserDataPath("brokerSettings.json");
        return File.Exists(userPath) ? userPath : PluginPaths.GetDefaultSeedPath("brokerSettings.json");
    }

    /// <summary>
    /// Any problem returns new BrokerSettings with null URLs and RemoteEnable false. Both URLs must
    /// be present and valid even when forwarding is off, or the whole file is ignored.
    /// </summary>
    private BrokerSettings LoadSettings()
    {
        try
        {
            var settingsPath = ResolveBrokerSettingsPath();
            
            if (!File.Exists(settingsPath))
            {
                logger.Warn($"Файл настроек брокера не найден ({settingsPath}), используются значения по умолчанию");
                return new BrokerSettings();
            }

            var json = File.ReadAllText(settingsPath);
            var settings = JsonConvert.DeserializeObject<BrokerSettings>(json);
            
            if (settings == null || string.IsNullOrEmpty(settings.ListenUrl) || string.IsNullOrEmpty(settings.RemoteAddr))
            {
                logger.Warn("Некорректные настройки в файле, используются значения по умолчанию");
                return new BrokerSettings();
            }
            
            // Проверяем валидность URL
            if (!IsValidUrl(settings.ListenUrl) || !IsValidUrl(settings.RemoteAddr))
            {
                logger.Warn("Недопустимые URL в настройках, используются значения по умолчанию");
                return new BrokerSettings();
            }
            
            return settings;
        }
        catch (Exception ex)
        {
            logger.Error(ex, $"Ошибка загрузки настроек брокера");
            return new BrokerSettings();
        }
    }

    /// <summary>
    /// A second call returns at once. Clearing the shared queue drops messages that ProcessMessage
    /// has not yet handled. Stop comes before Close so the listen loop's pending wait fails and the
    /// loop can exit.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) 
            return;
        
        _disposed = true;
        
        logger.Debug($"SimpleBroker удаление подписчиков");
        _subscribers.Clear();
        
        logger.Debug($"SimpleBroker удаление очереди");
        while (_messageQueue.TryDequeue(out _)) { }
        
        logger.Debug($"SimpleBroker остановка HttpListener");
        _httpListener.Stop();
        _httpListener.Close();
    }
    
}

/// <summary>
/// Maps the camelCase keys listenUrl, remoteAddr and remoteEnable. A missing remoteEnable
/// deserializes to false.
/// </summary>
public class BrokerSettings
{
    [JsonProperty("listenUrl")]
    public string ListenUrl { get; set; }
    
    [JsonProperty("remoteAddr")]
    public string RemoteAddr { get; set; }
    
    [JsonProperty("remoteEnable")]
    public bool RemoteEnable { get; set; }
}
