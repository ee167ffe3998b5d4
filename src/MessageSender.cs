/*
 * Publishes UTF-8 string messages through the default exchange, so each routing key is a queue
 * name. One connection is shared, with a channel per queue name that is replaced when the broker
 * has closed it. SendMessage declares the queue before every publish and logs and counts each
 * send. Other methods set up priority queues and a dead-letter queue. A 30-second timer publishes
 * an empty message on its own channel until Close stops it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using MQ.Configuration;
using MQ.Monitoring;
using System.Timers;

namespace MQ.Core
{
    public class MessageSender : IDisposable
    {
        /// <summary>
        /// MessageReceiver's router forwards messages through this instance, built from a default
        /// RabbitMQConfig.
        /// </summary>
        private static readonly Lazy<MessageSender> _instance = new Lazy<MessageSender>(() => 
            new MessageSender(new RabbitMQConfig()));

        public static MessageSender Instance => _instance.Value;

        private readonly IConnection _connection;
        private readonly ConcurrentDictionary<string, IModel> _channels;
        private readonly System.Timers.Timer _keepAliveTimer;
        private readonly IMessageLogger _logger;
        private readonly MessageMetrics _metrics;
        private bool _disposed;

        public MessageSender(RabbitMQConfig config, IMessageLogger? logger = null)
        {
            var factory = new ConnectionFactory
            {
                HostName = config.HostName,
                Port = config.Port,
                UserName = config.UserName,
                Password = config.Password,
                VirtualHost = config.VirtualHost,
                RequestedHeartbeat = config.RequestedHeartbeat,
                AutomaticRecoveryEnabled = config.AutomaticRecoveryEnabled
            };

            _connection = factory.CreateConnection();
            _channels = new ConcurrentDictionary<string, IModel>();
            _logger = logger ?? new ConsoleMessageLogger();
            _metrics = new MessageMetrics();
            // 30000 ms. AutoReset keeps it firing every 30 seconds from construction until Close,
            // on thread-pool threads.
            _keepAliveTimer = new System.Timers.Timer(30000);
            _keepAliveTimer.Elapsed += (sender, e) => KeepConnectionAlive();
            _keepAliveTimer.AutoReset = true;
            _keepAliveTimer.Start();
        }

        /// <summary>
        /// Persistent marks the message for disk storage. Acknowledged only adds an "ack" header
        /// and leaves the delivery mode unset, so that message is not persistent.
        /// </summary>
        private IBasicProperties CreateMessageProperties(IModel channel, MessageType messageType)
        {
            var properties = channel.CreateBasicProperties();
            switch (messageType)
            {
                case MessageType.Persistent:
                    properties.Persistent = true;
                    break;
                case MessageType.Acknowledged:
                    properties.Headers = new Dictionary<string, object> { { "ack", true } };
                    break;
                case MessageType.Default:
                    break;
                default:
                    // Reached by enum values outside the three cases, for example a cast integer.
                    // SendMessage wraps this exception like any other.
                    throw new ArgumentException("不支持的消息类型");
            }
            return properties;
        }

        private IModel GetChannel(string queueName)
        {
            // A channel that the broker closed, as after a refused declare, is replaced.
            return _channels.AddOrUpdate(queueName, _ => _connection.CreateModel(),
                (_, channel) => channel.IsOpen ? channel : _connection.CreateModel());
        }

        /// <summary>
        /// The empty routing key on the default exchange names no queue, so the broker discards the
        /// message. Errors are only logged, so later ticks keep trying.
        /// </summary>
        private void KeepConnectionAlive()
        {
            try
            {
                var channel = GetChannel("keepAliveChannel");
                channel.BasicPublish("", "", null, new byte[0]);
            }
            catch (Exception ex)
            {
                _logger.LogError("keepAliveChannel", ex);
            }
        }

        public void Close()
        {
            // Each channel is closed in its own try, so one failure is logged and the rest still
            // close.
            foreach (var channel in _channels.Values)
            {
                try
                {
                    channel.Close();
                    channel.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.LogError("close", ex);
                }
            }
            _channels.Clear();
            try
            {
                _connection.Close();
                _connection.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError("close", ex);
            }

            _keepAliveTimer?.Stop();
            _keepAliveTimer?.Dispose();
        }

        /// <summary>
        /// isPersistent makes the queue durable and MessageType.Persistent marks the message
        /// itself. A message survives a broker restart only with both. An empty message is rejected
        /// like null.
        /// </summary>
        public void SendMessage(string queueName, string message, MessageType messageType, bool isPersistent = false)
        {
            if (string.IsNullOrEmpty(queueName))
                throw new ArgumentNullException(nameof(queueName));
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            try
            {
                var channel = GetChannel(queueName);
                // Repeating the declare is accepted while its settings match the existing queue. A
                // queue that exists with different durability makes the broker refuse it and close
                // the channel, and GetChannel replaces that channel on the next call.
                channel.QueueDeclare(
                    queue: queueName,
                    durable: isPersistent,
                    exclusive: false,
                    autoDelete: false,
                    arguments: null);

                var body = Encoding.UTF8.GetBytes(message);
                var properties = CreateMessageProperties(channel, messageType);
                
                channel.BasicPublish(
                    exchange: "",
                    routingKey: queueName,
                    basicProperties: properties,
                    body: body);

                // Reached once BasicPublish returns. No publisher confirms are enabled, so this
                // does not mean the broker stored the message.
                _logger.LogSent(queueName, message);
                _metrics.RecordMessageSent(queueName);
            }
            catch (Exception ex)
            {
                _logger.LogError(queueName, ex);
                _metrics.RecordError(queueName);
                throw new InvalidOperationException($"发送消息时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Has no argument checks, logging or metrics, and exceptions propagate unwrapped. The
        /// queue is declared durable with a maximum priority of 4, so declaring a queue that
        /// already exists without that argument is refused by the broker.
        /// </summary>
        public void SendPriorityMessage(string queueName, string message, MessagePriority priority)
        {
            var channel = GetChannel(queueName);
            var arguments = new Dictionary<string, object>
            {
                { "x-max-priority", 4 }
            };
            
            channel.QueueDeclare(
                queue: queueName,
                durable: true,
                exclusive: false,
                autoDelete: false,
                arguments: arguments);

            var properties = channel.CreateBasicProperties();
            // The enum's numeric value becomes the priority byte. The broker treats values above 4
            // as 4.
            properties.Priority = (byte)priority;
            
            var body = Encoding.UTF8.GetBytes(message);
            channel.BasicPublish("", queueName, properties, body);
        }

        /// <summary>
        /// Declares the dead-letter exchange, then the queue "&lt;name&gt;.dlq" (for example
        /// "orders.dlq"), and binds it with config.RoutingKey. Only then does it redeclare the
        /// source queue with config.GetArguments(). That last declare is refused if the source
        /// queue already exists with other arguments.
        /// </summary>
        public void ConfigureDeadLetter(string queueName, DeadLetterConfig config)
        {
            var channel = GetChannel(queueName);
            
            // 声明死信交换机
            channel.ExchangeDeclare(
                exchange: config.Exchange,
                type: ExchangeType.Direct,
                durable: true);

            // 声明死信队列
            channel.QueueDeclare(
                queue: $"{queueName}.dlq",
                durable: true,
                exclusive: false,
                autoDelete: false);

            // 绑定死信队列到死信交换机
            channel.QueueBind(
                queue: $"{queueName}.dlq",
                exchange: config.Exchange,
                routingKey: config.RoutingKey);

            // 配置原队列的死信参数
            channel.QueueDeclare(
                queue: queueName,
                durable: true,
                exclusive: false,
                autoDelete: false,
                arguments: config.GetArguments());
        }

        public MessageMetricsInfo GetMetrics()
        {
            return _metrics.GetMetrics();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first, but Close run directly beforehand
            // is repeated here.
            if (!_disposed)
            {
                if (disposing)
                {
                    Close();
                }
                _disposed = true;
            }
        }
    }
}
