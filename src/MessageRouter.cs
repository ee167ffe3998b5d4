/*
 * Maps each source queue to a list of targets in a concurrent dictionary and locks the list while
 * adding to or copying it. RouteMessage sends to that copy, so an AddRoute during a send loop does
 * not disturb it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using MQ.Core;

namespace MQ.Routing
{
    /// <summary>
    /// Forwards the messages of a source queue to each of its target queues through the sender.
    /// </summary>
    public class MessageRouter
    {
        private readonly MessageSender _sender;
        private readonly ConcurrentDictionary<string, List<string>> _routes;

        public MessageRouter(MessageSender sender)
        {
            _sender = sender;
            _routes = new ConcurrentDictionary<string, List<string>>();
        }

        public void AddRoute(string sourceQueue, string targetQueue)
        {
            // Adding the same pair twice stores the target twice, so each message then reaches it
            // twice.
            var targets = _routes.GetOrAdd(sourceQueue, _ => new List<string>());
            lock (targets)
            {
                targets.Add(targetQueue);
            }
        }

        public void RouteMessage(string sourceQueue, string message)
        {
            // A source with no routes forwards nothing.
            if (!_routes.TryGetValue(sourceQueue, out var targets))
                return;

            string[] snapshot;
            lock (targets)
            {
                snapshot = targets.ToArray();
            }
            foreach (var target in snapshot)
            {
                // If a send throws, the loop stops, later targets miss this message, and the
                // exception reaches the caller.
                _sender.SendMessage(target, message, MessageType.Default);
            }
        }
    }
}
