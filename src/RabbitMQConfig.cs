using System;

namespace MQ.Configuration
{
    /// <summary>
    /// Connection settings. A new instance holds the defaults that both Instance singletons use.
    /// </summary>
    public class RabbitMQConfig
    {
        public string HostName { get; set; } = "localhost";
        public int Port { get; set; } = 5672;
        public string UserName { get; set; } = "guest";
        public string Password { get; set; } = "guest";
        public string VirtualHost { get; set; } = "/";
        public TimeSpan RequestedHeartbeat { get; set; } = TimeSpan.FromSeconds(60);
        public bool AutomaticRecoveryEnabled { get; set; } = true;
    }
}
