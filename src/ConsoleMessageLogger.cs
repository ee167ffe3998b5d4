/*
 * Writes sent, received and error events to standard output, each prefixed by the queue name in
 * brackets; an error shows only the exception's Message, with no type or stack trace.
 */
using System;

namespace MQ.Monitoring
{
    public class ConsoleMessageLogger : IMessageLogger
    {
        public void LogSent(string queueName, string message)
        {
            Console.WriteLine($"[{queueName}] 已发送消息: {message}");
        }

        public void LogReceived(string queueName, string message)
        {
            Console.WriteLine($"[{queueName}] 已接收消息: {message}");
        }

        public void LogError(string queueName, Exception exception)
        {
            Console.WriteLine($"[{queueName}] 发生错误: {exception.Message}");
        }
    }
}
