namespace MQ.Core
{
    /// <summary>
    /// The AMQP priority byte, within the x-max-priority of 4 that SendPriorityMessage declares.
    /// </summary>
    public enum MessagePriority : byte
    {
        Low = 1,
        Normal = 2,
        High = 3,
        Urgent = 4
    }
}
