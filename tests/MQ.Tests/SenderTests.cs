/*
 * Tests the sender against a live broker, each with its own MessageSender disposed at the end and
 * a test channel to read back what was published. The tests cover message types and their
 * properties, argument checks, recovery after a refused declare, priority order and
 * dead-lettering.
 */
using System;
using System.Text;
using MQ.Configuration;
using MQ.Core;
using RabbitMQ.Client;
using Xunit;

namespace MQ.Tests
{
    public class SenderTests
    {
        [Fact]
        public void SendMessage_DeliversEachTypeAndCountsIt()
        {
            var queue = Broker.NewQueue();
            using var channel = Broker.Channel();
            using var sender = new MessageSender(new RabbitMQConfig());

            sender.SendMessage(queue, "plain", MessageType.Default);
            sender.SendMessage(queue, "kept", MessageType.Persistent);
            sender.SendMessage(queue, "acked", MessageType.Acknowledged);

            // One queue returns the messages in publish order, so the three Gets match the three
            // sends.
            var plain = Broker.Get(channel, queue);
            Assert.Equal("plain", Broker.Body(plain));
            // Default is not persistent, Persistent sets the flag, and Acknowledged carries an
            // "ack" header set to true.
            Assert.False(plain.BasicProperties.Persistent);
            var kept = Broker.Get(channel, queue);
            Assert.Equal("kept", Broker.Body(kept));
            Assert.True(kept.BasicProperties.Persistent);
            var acked = Broker.Get(channel, queue);
            Assert.Equal("acked", Broker.Body(acked));
            Assert.Equal(true, acked.BasicProperties.Headers["ack"]);
            Assert.Equal(3, sender.GetMetrics().MessagesSent[queue]);
        }

        [Fact]
        public void SendMessage_RefusesBadArgumentsAndSendsAgainAfterARefusedDeclare()
        {
            var queue = Broker.NewQueue();
            using var sender = new MessageSender(new RabbitMQConfig());

            // Empty strings, not only null, must raise ArgumentNullException for both the queue
            // name and the message.
            Assert.Throws<ArgumentNullException>(() => sender.SendMessage("", "m", MessageType.Default));
            Assert.Throws<ArgumentNullException>(() => sender.SendMessage(queue, "", MessageType.Default));
            // An undefined type such as 9 must surface as InvalidOperationException wrapping an
            // ArgumentException.
            var error = Assert.Throws<InvalidOperationException>(() => sender.SendMessage(queue, "m", (MessageType)9));
            Assert.IsType<ArgumentException>(error.InnerException);
            // The failed send counts as an error but not as sent.
            Assert.Equal(1, sender.GetMetrics().Errors[queue]);
            Assert.False(sender.GetMetrics().MessagesSent.ContainsKey(queue));

            // The queue exists as not durable, so the broker refuses this declare and closes the
            // channel; the next send must not fail for it.
            Assert.Throws<InvalidOperationException>(() => sender.SendMessage(queue, "m", MessageType.Default, isPersistent: true));
            sender.SendMessage(queue, "m", MessageType.Default);
            // Only the final send counts; the refused durable declare recorded none.
            Assert.Equal(1, sender.GetMetrics().MessagesSent[queue]);
        }

        [Fact]
        public void SendPriorityMessage_DeliversUrgentBeforeLow()
        {
            var queue = Broker.NewQueue();
            using var channel = Broker.Channel();
            using var sender = new MessageSender(new RabbitMQConfig());

            sender.SendPriorityMessage(queue, "low", MessagePriority.Low);
            sender.SendPriorityMessage(queue, "urgent", MessagePriority.Urgent);
            // Both messages must be queued before reading, or the first could be fetched before
            // the second could overtake it.
            Broker.WaitUntil(() => channel.QueueDeclarePassive(queue).MessageCount == 2);

            Assert.Equal("urgent", Broker.Body(Broker.Get(channel, queue)));
            Assert.Equal("low", Broker.Body(Broker.Get(channel, queue)));
            channel.QueueDelete(queue);
        }

        [Fact]
        public void ConfigureDeadLetter_SendsRejectedMessagesToDlq()
        {
            var queue = Broker.NewQueue();
            using var channel = Broker.Channel();
            using var sender = new MessageSender(new RabbitMQConfig());

            sender.ConfigureDeadLetter(queue, new DeadLetterConfig { Exchange = queue + ".dlx", RoutingKey = queue });
            // Publishes through the default exchange straight to the queue, bypassing the sender.
            channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes("dead"));
            // Rejecting without requeue makes the broker dead-letter the message to the queue's
            // dead-letter exchange.
            channel.BasicReject(Broker.Get(channel, queue, autoAck: false).DeliveryTag, false);

            // The dead-lettered copy is expected in the queue named with ".dlq" appended.
            Assert.Equal("dead", Broker.Body(Broker.Get(channel, queue + ".dlq")));
            // Removes the queue, the ".dlq" queue and the ".dlx" exchange this test left behind.
            channel.QueueDelete(queue);
            channel.QueueDelete(queue + ".dlq");
            channel.ExchangeDelete(queue + ".dlx");
        }
    }
}
