/*
 * Holds three read-only per-queue count views, set once in the constructor; it keeps the
 * dictionaries it is given, so its contents stay fixed only while no one changes those.
 */
using System.Collections.Generic;

namespace MQ.Monitoring
{
    /// <summary>
    /// A snapshot of the counts per queue name, taken by MessageMetrics.GetMetrics.
    /// </summary>
    public class MessageMetricsInfo
    {
        public MessageMetricsInfo(
            IReadOnlyDictionary<string, long> messagesSent,
            IReadOnlyDictionary<string, long> messagesReceived,
            IReadOnlyDictionary<string, long> errors)
        {
            MessagesSent = messagesSent;
            MessagesReceived = messagesReceived;
            Errors = errors;
        }

        /// <summary>
        /// A queue that never recorded a send has no key here, so the indexer throws for it;
        /// Program reads with GetValueOrDefault.
        /// </summary>
        public IReadOnlyDictionary<string, long> MessagesSent { get; }
        public IReadOnlyDictionary<string, long> MessagesReceived { get; }
        public IReadOnlyDictionary<string, long> Errors { get; }
    }
}
