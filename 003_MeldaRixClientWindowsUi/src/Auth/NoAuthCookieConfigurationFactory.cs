using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// The configuration for a client that signs every request with its token and keeps no sign-in
    /// cookie. The API client this app is built against keeps none in any case, so the
    /// configuration is the default one.
    /// </summary>
    public class NoAuthCookieConfigurationFactory : DefaultConfigurationFactory
    {
        public NoAuthCookieConfigurationFactory(ILogger logger)
            : base(logger)
        {
        }
    }
}
