/*
 * Wires a small pipeline: the shared receiver drops messages starting with "#", prints each
 * handled message and forwards it from the input queue to a second queue. The shared sender
 * publishes each command-line argument to the input queue. Main then polls the sender's counts
 * until the expected number of forwards appears or 10 seconds pass. Last, it prints both sides'
 * per-queue counts and closes the receiver before the sender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MQ.Core;
using MQ.Filters;
using MQ.Monitoring;

namespace MQ.Example
{
    /// <summary>
    /// Refuses messages that start with "#", so they are neither handled nor forwarded.
    /// </summary>
    public class SkipCommentFilter : IMessageFilter
    {
        public bool ShouldProcess(string message)
        {
            // An empty message passes, since it does not start with "#".
            return !message.StartsWith("#");
        }
    }

    public static class Program
    {
        private const string InputQueue = "example.input";
        private const string ForwardQueue = "example.forwarded";

        public static void Main(string[] args)
        {
            var filter = new SkipCommentFilter();
            var receiver = MessageReceiver.Instance;
            receiver.AddFilter(filter);
            receiver.AddRoute(InputQueue, ForwardQueue);
            receiver.StartReceiving(InputQueue, message => Console.WriteLine($"handled: {message}"));

            var sender = MessageSender.Instance;
            long expected = 0;
            foreach (var message in args)
            {
                try
                {
                    sender.SendMessage(InputQueue, message, MessageType.Default);
                    // This counts a message only when its send did not throw and the filter passes
                    // it: for the arguments "a", "#b", "c", expected ends at 2.
                    if (filter.ShouldProcess(message))
                        expected++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"refused \"{message}\": {ex.Message}");
                }
            }

            // Forwarding is the last step for each message, so wait until all are forwarded.
            var watch = Stopwatch.StartNew();
            // GetValueOrDefault gives 0 until the first forward is counted. With no arguments,
            // expected is 0 and the loop never runs. The loop can only end early if the forwarding
            // sends are counted in this sender's metrics.
            while (sender.GetMetrics().MessagesSent.GetValueOrDefault(ForwardQueue) < expected
                   && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }

            Print("sender", sender.GetMetrics());
            Print("receiver", receiver.GetMetrics());
            receiver.Close();
            sender.Close();
        }

        private static void Print(string name, MessageMetricsInfo metrics)
        {
            // Each dictionary is a snapshot, so a queue with no counts prints no line.
            foreach (var (queue, count) in metrics.MessagesSent)
                Console.WriteLine($"{name} sent {count} to {queue}");
            foreach (var (queue, count) in metrics.MessagesReceived)
                Console.WriteLine($"{name} received {count} from {queue}");
            foreach (var (queue, count) in metrics.Errors)
                Console.WriteLine($"{name} had {count} errors on {queue}");
        }
    }
}
