/*
 * Consumes messages from RabbitMQ queues over one connection, with one channel and one consumer
 * per queue name. Each delivery's UTF-8 body must pass every registered filter. It then goes to
 * the caller's handler, is counted and logged, is acknowledged when manual acknowledgement is on,
 * and is forwarded through the router, which sends with MessageSender.Instance. Filters and routes
 * are shared by all queues this instance consumes. StartReceivingWithRetry wraps a handler in a
 * retry loop and turns manual acknowledgement on, so a message is acknowledged only after the
 * handler finally succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using MQ.Configuration;
using MQ.Filters;
using MQ.Monitoring;
using MQ.Routing;

namespace MQ.Core
{
    public class MessageReceiver : IDisposable
    {
        /// <summary>
        /// Created from a default RabbitMQConfig on the first read of Instance. The constructor is
        /// public, so other instances with other configs can coexist with this one.
        /// </summary>
        private static readonly Lazy<MessageReceiver> _instance = new Lazy<MessageReceiver>(() => 
            new MessageReceiver(new RabbitMQConfig()));

        public static MessageReceiver Instance => _instance.Value;

        private readonly IConnection _connection;
        /// <summary>
        /// Keyed by queue name, so a second StartReceiving on the same queue reuses that queue's
        /// channel.
        /// </summary>
        private readonly ConcurrentDictionary<string, IModel> _channels;
        private readonly ConcurrentDictionary<string, EventingBasicConsumer> _consumers;
        /// <summary>
        /// A filter added later also applies to queues that are already consuming. A
        /// ConcurrentQueue lets Any and All enumerate on delivery threads while AddFilter enqueues.
        /// </summary>
        private readonly ConcurrentQueue<IMessageFilter> _filters;
        private readonly IMessageLogger _logger;
        private readonly MessageMetrics _metrics;
        private readonly MessageRouter _router;
        private bool _disposed;

        public MessageReceiver(RabbitMQConfig config, IMessageLogger? logger = null)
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

            // The connection opens here, so the constructor throws if the broker can't be reached.
            _connection = factory.CreateConnection();
            _channels = new ConcurrentDictionary<string, IModel>();
            _consumers = new ConcurrentDictionary<string, EventingBasicConsumer>();
            _filters = new ConcurrentQueue<IMessageFilter>();
            _logger = logger ?? new ConsoleMessageLogger();
            _metrics = new MessageMetrics();
            // Building any receiver also creates the MessageSender singleton, with its own
            // default-config connection and keep-alive timer.
            _router = new MessageRouter(MessageSender.Instance);
        }

        public void AddFilter(IMessageFilter filter)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));

            // Filters can't be removed. All checks them in the order they were added and stops at
            // the first one that rejects.
            _filters.Enqueue(filter);
        }

        public void AddRoute(string sourceQueue, string targetQueue)
        {
            if (string.IsNullOrEmpty(sourceQueue))
                throw new ArgumentNullException(nameof(sourceQueue));
            if (string.IsNullOrEmpty(targetQueue))
                throw new ArgumentNullException(nameof(targetQueue));

            // Every message handled from sourceQueue is then sent on to targetQueue.
            _router.AddRoute(sourceQueue, targetQueue);
        }

        /// <summary>
        /// With autoAck the broker drops the message once delivered, so a handler exception loses
        /// it. Without autoAck the message is acknowledged after the handler succeeds and nacked
        /// with requeue if the handler throws. isPersistent must match the durability of an
        /// existing queue.
        /// </summary>
        public void StartReceiving(string queueName, Action<string> handleMessage, bool autoAck = true, bool isPersistent = false)
        {
            if (string.IsNullOrEmpty(queueName))
                throw new ArgumentNullException(nameof(queueName));
            if (handleMessage == null)
                throw new ArgumentNullException(nameof(handleMessage));

            try
            {
                var channel = GetOrCreateChannel(queueName);
                channel.QueueDeclare(
                    queue: queueName,
                    durable: isPersistent,
                    exclusive: false,
                    autoDelete: false,
                    arguments: null);

                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (model, ea) =>
                {
                    // Set once BasicAck has run, so the catch block can tell whether this delivery
                    // may still be nacked.
                    bool acked = false;
                    try
                    {
                        var body = ea.Body.ToArray();
                        var message = Encoding.UTF8.GetString(body);

                        // 应用所有过滤器
                        if (_filters.Any() && !_filters.All(f => f.ShouldProcess(message)))
                        {
                            // A filtered-out message is not handled, counted, logged or forwarded.
                            // Without autoAck it is acknowledged, so the broker drops it as with
                            // autoAck.
                            if (!autoAck)
                            {
                                channel.BasicAck(ea.DeliveryTag, false);
                            }
                            return;
                        }

                        // If this throws, the message is not counted as received and is not
                        // forwarded.
                        handleMessage(message);

                        _metrics.RecordMessageReceived(queueName);
                        _logger.LogReceived(queueName, message);

                        if (!autoAck)
                        {
                            channel.BasicAck(ea.DeliveryTag, false);
                            acked = true;
                        }

                        // Forwarding runs after the acknowledgement, so a failed send is logged
                        // and counted as an error but does not bring the message back.
                        _router.RouteMessage(queueName, message);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(queueName, ex);
                        _metrics.RecordError(queueName);
                        // A message that is already acknowledged, whose forwarding failed, is not
                        // nacked: the broker would close the channel for the unknown tag.
                        if (!autoAck && !acked)
                        {
                            // With requeue true the message goes back to the queue and can be
                            // redelivered at once, so a handler that always throws keeps receiving
                            // it.
                            channel.BasicNack(ea.DeliveryTag, false, true);
                        }
                    }
                };

                // The Received handler is attached before consuming starts, so no delivery arrives
                // without a handler.
                channel.BasicConsume(
                    queue: queueName,
                    autoAck: autoAck,
                    consumer: consumer);

                // If the queue already has an entry, TryAdd keeps the earlier consumer, while this
                // one still consumes on the channel.
                _consumers.TryAdd(queueName, consumer);
            }
            catch (Exception ex)
            {
                _logger.LogError(queueName, ex);
                // A refused declare or consume surfaces here, with the broker's exception kept as
                // the inner exception.
                throw new InvalidOperationException($"启动消息接收时发生错误: {ex.Message}", ex);
            }
        }

        public void StartReceivingWithRetry(string queueName, Action<string> handleMessage, RetryPolicy retryPolicy)
        {
            // The loop below runs inside StartReceiving's handler with autoAck false, so retries
            // block that delivery until they succeed or give up.
            StartReceiving(queueName, message =>
            {
                // Declared inside the lambda, so every message starts its own count at zero.
                int retryCount = 0;
                while (true)
                {
                    try
                    {
                        // 应用过滤器
                        if (_filters.Any())
                        {
                            if (!_filters.All(f => f.ShouldProcess(message)))
                                break; // 跳过处理，不需要重试
                        }

                        handleMessage(message);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // After the final failure the rethrow reaches StartReceiving's catch,
                        // which logs and counts once more and then nacks with requeue. With
                        // MaxRetries 2 there are three attempts and four recorded errors for that
                        // delivery.
                        _logger.LogError(queueName, ex);
                        _metrics.RecordError(queueName);
                        retryCount++;
                        
                        // The count includes the failed attempt, so MaxRetries 3 allows four calls
                        // in all: the first plus three retries. The fourth failure rethrows.
                        if (retryCount > retryPolicy.MaxRetries)
                            throw;

                        // Waits here, so StartReceiving acknowledges only once the handler succeeds.
                        Task.Delay(retryPolicy.GetRetryInterval(retryCount)).Wait();
                    }
                }
            }, autoAck: false);
        }

        public MessageMetricsInfo GetMetrics()
        {
            return _metrics.GetMetrics();
        }

        /// <summary>
        /// Closing the channel ends the consumer on it. An unknown queue name does nothing.
        /// </summary>
        public void StopReceiving(string queueName)
        {
            if (_channels.TryRemove(queueName, out var channel))
            {
                channel.Close();
                channel.Dispose();
            }

            _consumers.TryRemove(queueName, out _);
        }

        private IModel GetOrCreateChannel(string queueName)
        {
            // A channel that the broker closed, as after a refused declare, is replaced.
            return _channels.AddOrUpdate(queueName, _ => _connection.CreateModel(),
                (_, channel) => channel.IsOpen ? channel : _connection.CreateModel());
        }

        /// <summary>
        /// Channel and connection errors are not caught here, so one failing Close leaves the later
        /// channels and the connection open. Close does not set _disposed, so a later Dispose runs
        /// Close again.
        /// </summary>
        public void Close()
        {
            foreach (var channel in _channels.Values)
            {
                channel.Close();
                channel.Dispose();
            }
            _channels.Clear();
            _consumers.Clear();
            
            _connection.Close();
            _connection.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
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
