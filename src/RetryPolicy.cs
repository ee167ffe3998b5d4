using System;

namespace MQ.Configuration
{
    public class RetryPolicy
    {
        public int MaxRetries { get; set; } = 3;
        public TimeSpan InitialInterval { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// The wait before retry number retryCount: InitialInterval, doubled for each retry after
        /// the first.
        /// </summary>
        public TimeSpan GetRetryInterval(int retryCount)
        {
            return TimeSpan.FromTicks(InitialInterval.Ticks << (retryCount - 1));
        }
    }
}
