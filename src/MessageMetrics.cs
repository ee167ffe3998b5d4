/*
 * Keeps three separate per-queue counters in concurrent dictionaries, each raised by one through a
 * shared atomic add-or-update. GetMetrics copies all three into plain dictionaries, so the
 * snapshot stops changing while counting goes on. The three copies are taken one after another, so
 * they need not reflect the same instant.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MQ.Monitoring
{
    /// <summary>
    /// Counts sent, received and failed messages per queue name. Safe to call from several
    /// threads at once.
    /// </summary>
    public class MessageMetrics
    {
        private readonly ConcurrentDictionary<string, long> _sent = new ConcurrentDictionary<string, long>();
        private readonly ConcurrentDictionary<string, long> _received = new ConcurrentDictionary<string, long>();
        private readonly ConcurrentDictionary<string, long> _errors = new ConcurrentDictionary<string, long>();

        public void RecordMessageSent(string queueName)
        {
            Increment(_sent, queueName);
        }

        public void RecordMessageReceived(string queueName)
        {
            Increment(_received, queueName);
        }

        public void RecordError(string queueName)
        {
            Increment(_errors, queueName);
        }

        public MessageMetricsInfo GetMetrics()
        {
            return new MessageMetricsInfo(
                new Dictionary<string, long>(_sent),
                new Dictionary<string, long>(_received),
                new Dictionary<string, long>(_errors));
        }

        private static void Increment(ConcurrentDictionary<string, long> counts, string queueName)
        {
            // A queue's first record inserts 1 and later ones add 1. Under contention AddOrUpdate
            // may run the lambda more than once but stores one result per call, so no increment is
            // lost.
            counts.AddOrUpdate(queueName, 1, (_, count) => count + 1);
        }
    }
}
