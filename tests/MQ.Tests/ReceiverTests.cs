/*
 * Runs the receiver against a live broker. Each test makes fresh queues, sends through the shared
 * MessageSender singleton and waits with Broker's bounded polls. Only then does it check what the
 * handler, the recording logger and the receiver's metrics saw. The tests cover handling and
 * counting, requeue on failure, filters, routing, stopping, and retry.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MQ.Configuration;
using MQ.Core;
using MQ.Filters;
using RabbitMQ.Client;
using Xunit;

namespace MQ.Tests
{
    public class ReceiverTests
    {
        /// <summary>
        /// This goes through the singleton, so its counts pile up across tests; these tests read
        /// only receiver metrics.
        /// </summary>
        private static void Send(string queueName, string message)
        {
            MessageSender.Instance.SendMessage(queueName, message, MessageType.Default);
        }

        private class RefuseSkipFilter : IMessageFilter
        {
            /// <summary>
            /// This refuses "skip me" and "skip too" but lets "keep" and "keep too" through.
            /// </summary>
            public bool ShouldProcess(string message) => !message.StartsWith("skip");
        }

        [Fact]
        public void StartReceiving_HandlesCountsAndLogsEachMessage()
        {
            var queue = Broker.NewQueue();
            var logger = new RecordingLogger();
            var handled = new ConcurrentQueue<string>();
            using var receiver = new MessageReceiver(new RabbitMQConfig(), logger);

            // The sender declares the queue as not durable, so the broker refuses the durable
            // declare and closes the channel; starting again must not fail for it.
            Send(queue, "a");
            Assert.Throws<InvalidOperationException>(() => receiver.StartReceiving(queue, handled.Enqueue, isPersistent: true));
            // The plain start on the same queue must succeed and pick up "a", which has waited in
            // the queue since before any consumer.
            receiver.StartReceiving(queue, handled.Enqueue);
            Send(queue, "b");

            Broker.WaitUntil(() => logger.Received.Count == 2);
            Assert.Equal(new[] { "a", "b" }, handled);
            Assert.Equal(new[] { "a", "b" }, logger.Received);
            // The count is 2: the refused durable start recorded no receipt.
            Assert.Equal(2, receiver.GetMetrics().MessagesReceived[queue]);
        }

        [Fact]
        public void StartReceiving_WithoutAutoAckRequeuesAFailedMessage()
        {
            var queue = Broker.NewQueue();
            var logger = new RecordingLogger();
            int calls = 0;
            using var receiver = new MessageReceiver(new RabbitMQConfig(), logger);

            receiver.StartReceiving(queue, message =>
            {
                // The first call returns 1 and throws, so the message must come back and succeed
                // on call 2; Interlocked keeps the count exact across delivery threads.
                if (Interlocked.Increment(ref calls) == 1)
                    throw new InvalidOperationException("once");
            }, autoAck: false);
            Send(queue, "m");

            Broker.WaitUntil(() => logger.Received.Count == 1);
            // Two calls but one logged receipt, one logged error carrying the exception message,
            // and an error count of 1 for the queue.
            Assert.Equal(2, calls);
            Assert.Equal(new[] { "once" }, logger.Errors);
            Assert.Equal(1, receiver.GetMetrics().Errors[queue]);
        }

        [Fact]
        public void AddFilter_KeepsRefusedMessagesFromTheHandler()
        {
            string queue = Broker.NewQueue(), manual = Broker.NewQueue();
            var handled = new ConcurrentQueue<string>();
            using var channel = Broker.Channel();
            using var receiver = new MessageReceiver(new RabbitMQConfig(), new RecordingLogger());

            receiver.AddFilter(new RefuseSkipFilter());
            receiver.StartReceiving(queue, handled.Enqueue);
            // One queue auto-acknowledges and one does not, so both ways of receiving are checked
            // against the filter.
            receiver.StartReceiving(manual, handled.Enqueue, autoAck: false);
            Send(queue, "skip me");
            Send(queue, "keep");
            Send(manual, "skip too");
            Send(manual, "keep too");

            Broker.WaitUntil(() => handled.Count == 2);
            // The two queues are consumed independently, so the order across them isn't fixed and
            // is sorted before comparing.
            Assert.Equal(new[] { "keep", "keep too" }, handled.OrderBy(m => m));
            // Without autoAck a refused message is acknowledged too, so it does not come back.
            receiver.StopReceiving(manual);
            // MessageCount is unsigned, hence 0u.
            Assert.Equal(0u, channel.QueueDeclarePassive(manual).MessageCount);
        }

        [Fact]
        public void AddRoute_AFailedForwardAfterTheAckKeepsTheQueueReceiving()
        {
            string queue = Broker.NewQueue(), target = Broker.NewQueue();
            var logger = new RecordingLogger();
            using var channel = Broker.Channel();
            using var receiver = new MessageReceiver(new RabbitMQConfig(), logger);

            // The router declares its targets as not durable, so forwarding to this one fails.
            channel.QueueDeclare(target, true, false, false);
            receiver.AddRoute(queue, target);
            // The handler does nothing, so only the forward can fail.
            receiver.StartReceiving(queue, message => { }, autoAck: false);
            Send(queue, "one");
            // Waiting for the first error makes "two" arrive only after forwarding "one" has
            // failed.
            Broker.WaitUntil(() => logger.Errors.Count == 1);
            Send(queue, "two");

            // Both receipts show the consumer survived the failed forward.
            Broker.WaitUntil(() => logger.Received.Count == 2);
            Assert.Equal(new[] { "one", "two" }, logger.Received);
            // The test declared this durable queue itself, so it removes it.
            channel.QueueDelete(target);
        }

        [Fact]
        public void StopReceiving_LeavesLaterMessagesInTheQueue()
        {
            var queue = Broker.NewQueue();
            var handled = new ConcurrentQueue<string>();
            using var channel = Broker.Channel();
            using var receiver = new MessageReceiver(new RabbitMQConfig(), new RecordingLogger());

            receiver.StartReceiving(queue, handled.Enqueue);
            Send(queue, "before");
            // Waiting makes sure "before" is consumed before the stop, so the Get below can only
            // find "after".
            Broker.WaitUntil(() => handled.Count == 1);
            receiver.StopReceiving(queue);
            Send(queue, "after");

            Assert.Equal("after", Broker.Body(Broker.Get(channel, queue)));
            Assert.Equal(new[] { "before" }, handled);
        }

        [Fact]
        public void AddRoute_ForwardsOnceAndOnlyFromTheRoutedQueue()
        {
            string source = Broker.NewQueue(), target = Broker.NewQueue(), other = Broker.NewQueue();
            var handled = new ConcurrentQueue<string>();
            using var channel = Broker.Channel();
            using var receiver = new MessageReceiver(new RabbitMQConfig(), new RecordingLogger());

            // Declared not durable, matching the router's own declare, so forwarding is not
            // refused.
            channel.QueueDeclare(target, false, false, false);
            receiver.AddRoute(source, target);
            receiver.StartReceiving(source, handled.Enqueue);
            // This queue has no route; nothing sent to it may reach target.
            receiver.StartReceiving(other, handled.Enqueue);
            Send(source, "one");
            Send(other, "two");
            Send(other, "three");
            // A queue's deliveries are handled one after another, so once "three" is handled,
            // whatever "two" forwarded has been sent; likewise "one" before "four".
            Broker.WaitUntil(() => handled.Contains("three"));
            Send(source, "four");

            // Gets pop in queue order: had "two" or "three" been forwarded, or "one" sent twice,
            // the second Get would not return "four".
            Assert.Equal("one", Broker.Body(Broker.Get(channel, target)));
            Assert.Equal("four", Broker.Body(Broker.Get(channel, target)));
        }

        [Fact]
        public void StartReceivingWithRetry_AcknowledgesCountsAndForwardsOnceAfterSuccess()
        {
            string queue = Broker.NewQueue(), target = Broker.NewQueue();
            int calls = 0;
            using var channel = Broker.Channel();
            // This is not a using declaration, because it must be disposed before the final queue
            // check.
            var receiver = new MessageReceiver(new RabbitMQConfig(), new RecordingLogger());
            // The policy gives 10 ms before retry 1 and 20 ms before retry 2.
            var policy = new RetryPolicy { MaxRetries = 3, InitialInterval = TimeSpan.FromMilliseconds(10) };

            channel.QueueDeclare(target, false, false, false);
            receiver.AddRoute(queue, target);
            // "one" fails on calls 1 and 2 and succeeds on call 3; "two" succeeds on call 4.
            receiver.StartReceivingWithRetry(queue, message =>
            {
                if (Interlocked.Increment(ref calls) <= 2)
                    throw new InvalidOperationException("fails twice");
            }, policy);
            Send(queue, "one");
            // Get waits for the forward, so "two" is sent only after "one" is fully handled.
            Assert.Equal("one", Broker.Body(Broker.Get(channel, target)));
            Send(queue, "two");
            Assert.Equal("two", Broker.Body(Broker.Get(channel, target)));

            Assert.Equal(4, calls);
            // Each message counts once as received, however many retries it took.
            Assert.Equal(2, receiver.GetMetrics().MessagesReceived[queue]);
            receiver.Dispose();
            // After disposal the broker would requeue any unacknowledged message, so an empty
            // queue shows both were acknowledged.
            Assert.Equal(0u, channel.QueueDeclarePassive(queue).MessageCount);
        }

        [Fact]
        public void StartReceivingWithRetry_RequeuesOnceTheRetriesRunOut()
        {
            var queue = Broker.NewQueue();
            var logger = new RecordingLogger();
            int calls = 0;
            using var receiver = new MessageReceiver(new RabbitMQConfig(), logger);
            var policy = new RetryPolicy { MaxRetries = 2, InitialInterval = TimeSpan.FromMilliseconds(10) };

            receiver.StartReceivingWithRetry(queue,
                message => throw new InvalidOperationException($"call {Interlocked.Increment(ref calls)}"), policy);
            Send(queue, "m");

            // Each failed call is logged, then the receiver logs the last one again as it requeues.
            Broker.WaitUntil(() => logger.Errors.Count >= 5);
            receiver.StopReceiving(queue);
            // With MaxRetries 2, one delivery makes calls 1 to 3 and logs each one, then logs
            // "call 3" again on requeue; the redelivery starts at call 4. Redeliveries go on until
            // the stop, hence the wait for at least 5 and Take(5).
            Assert.Equal(new[] { "call 1", "call 2", "call 3", "call 3", "call 4" }, logger.Errors.Take(5));
        }

        [Fact]
        public void RetryPolicy_DoublesTheIntervalWithEachRetry()
        {
            // The interval is InitialInterval's ticks shifted left by retryCount minus 1: 100 ms,
            // then 200, then 400.
            var policy = new RetryPolicy { InitialInterval = TimeSpan.FromMilliseconds(100) };

            Assert.Equal(TimeSpan.FromMilliseconds(100), policy.GetRetryInterval(1));
            Assert.Equal(TimeSpan.FromMilliseconds(200), policy.GetRetryInterval(2));
            Assert.Equal(TimeSpan.FromMilliseconds(400), policy.GetRetryInterval(3));
        }
    }
}
