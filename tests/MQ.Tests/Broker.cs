/*
 * Gives the tests one broker connection, made with the client's default factory settings when the
 * class is first used, from which each test opens its own channel. Queue names carry a fresh GUID,
 * so tests don't collide. WaitUntil polls a condition every 20 ms and fails the test after 10
 * seconds; Get builds on it by polling BasicGet until a message arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using MQ.Monitoring;
using RabbitMQ.Client;
using Xunit;

namespace MQ.Tests
{
    /// <summary>
    /// The tests' own connection to the broker on localhost, and bounded waits on it.
    /// </summary>
    internal static class Broker
    {
        private static readonly IConnection Connection = new ConnectionFactory().CreateConnection();

        public static IModel Channel()
        {
            return Connection.CreateModel();
        }

        public static string NewQueue()
        {
            return "test." + Guid.NewGuid().ToString("N");
        }

        public static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The time check runs only after a false condition, so a condition already true
                // passes at once.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(20);
            }
        }

        public static BasicGetResult Get(IModel channel, string queueName, bool autoAck = true)
        {
            BasicGetResult? result = null;
            // BasicGet returns null on an empty queue; the lambda stores each result so the last,
            // non-null one is returned.
            WaitUntil(() => (result = channel.BasicGet(queueName, autoAck)) != null);
            return result!;
        }

        public static string Body(BasicGetResult result)
        {
            return Encoding.UTF8.GetString(result.Body.ToArray());
        }
    }

    /// <summary>
    /// Keeps received bodies and error messages in arrival order and ignores sends; concurrent
    /// queues let a test poll them while deliveries add to them.
    /// </summary>
    internal class RecordingLogger : IMessageLogger
    {
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        public void LogSent(string queueName, string message) { }
        public void LogReceived(string queueName, string message) => Received.Enqueue(message);
        public void LogError(string queueName, Exception exception) => Errors.Enqueue(exception.Message);
    }
}
