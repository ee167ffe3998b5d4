using System.Collections.Generic;

namespace MQ.Configuration
{
    public class DeadLetterConfig
    {
        public string Exchange { get; set; } = string.Empty;
        public string RoutingKey { get; set; } = string.Empty;

        /// <summary>
        /// The queue arguments that send rejected and expired messages to Exchange with RoutingKey.
        /// </summary>
        public Dictionary<string, object> GetArguments()
        {
            return new Dictionary<string, object>
            {
                { "x-dead-letter-exchange", Exchange },
                { "x-dead-letter-routing-key", RoutingKey }
            };
        }
    }
}
