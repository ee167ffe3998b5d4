/*
 * The three callbacks a logger supplies: a message sent, a message received, and a failure with
 * its exception.
 */
using System;

namespace MQ.Monitoring
{
    public interface IMessageLogger
    {
        void LogSent(string queueName, string message);
        void LogReceived(string queueName, string message);
        void LogError(string queueName, Exception exception);
    }
}
