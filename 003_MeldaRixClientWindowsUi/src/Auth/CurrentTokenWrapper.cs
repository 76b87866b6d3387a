using System;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Credentials;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// The current token is the one the API client signs its requests with: it is read from the
    /// client's credentials for its own host and a new one replaces them there.
    /// </summary>
    public class CurrentTokenWrapper : ICurrentTokenWrapper
    {
        /// <summary>
        /// Lazy, because the client itself is built with this wrapper.
        /// </summary>
        private readonly Lazy<IMeldaRixClient> clientLazy;

        public CurrentTokenWrapper(Lazy<IMeldaRixClient> clientLazy)
        {
            this.clientLazy = clientLazy;
        }

        public bool TryGet(out OAuthToken token)
        {
            var client = clientLazy.Value;
            token = (client.GetCredential(client.BaseUri, "Bearer") as OAuth2Credential)?.OAuthToken;
            return token != null;
        }

        public void Set(OAuthToken newToken)
        {
            clientLazy.Value.AddOAuthCredentials(newToken);
        }
    }
}
