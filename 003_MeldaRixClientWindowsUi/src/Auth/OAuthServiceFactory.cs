using System;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// The OAuth service is registered only after the API client has been built, and the client
    /// needs this factory, so the service is resolved when it is first asked for.
    /// </summary>
    public class OAuthServiceFactory : IOAuthServiceFactory
    {
        private readonly Lazy<IOAuthService> oAuthServiceLazy;

        public OAuthServiceFactory(Lazy<IOAuthService> oAuthServiceLazy)
        {
            this.oAuthServiceLazy = oAuthServiceLazy;
        }

        public IOAuthService GetInstance()
        {
            return oAuthServiceLazy.Value;
        }
    }
}
