namespace MQ.Filters
{
    /// <summary>
    /// Decides whether a received message is processed. Callers hand filters in.
    /// </summary>
    public interface IMessageFilter
    {
        bool ShouldProcess(string message);
    }
}
