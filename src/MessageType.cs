/*
 * Picks the send mode; Default, the zero value, is the one the router uses.
 */
namespace MQ.Core
{
    public enum MessageType
    {
        Default,
        Persistent,
        Acknowledged
    }
}
