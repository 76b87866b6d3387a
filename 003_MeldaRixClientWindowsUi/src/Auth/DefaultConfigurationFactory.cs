using System.Net;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// A new configuration on each call: the app's logger and the system proxy. The client adds
    /// its required capabilities when the configuration is set.
    /// </summary>
    public class DefaultConfigurationFactory : IMeldaRixClientConfigurationFactory
    {
        private readonly ILogger logger;

        public DefaultConfigurationFactory(ILogger logger)
        {
            this.logger = logger;
        }

        public Configuration GetConfiguration()
        {
            var configuration = Configuration.Default();
            configuration.Logger = logger;
            configuration.ProxyConfiguration = WebRequest.GetSystemWebProxy();
            return configuration;
        }
    }
}
