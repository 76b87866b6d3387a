// Stand-in for the MeldaRix API client library: the credentials a client signs its requests with (MeldaRix.Api.Client.Credentials).
using System;
using System.Net;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Api.Client.Credentials
{
    /// <summary>
    /// Credentials that carry an OAuth token.
    /// </summary>
    public class OAuth2Credential : NetworkCredential
    {
        public OAuth2Credential(OAuthToken oAuthToken)
            : base(string.Empty, oAuthToken?.AccessToken)
        {
            this.OAuthToken = oAuthToken;
        }

        public OAuthToken OAuthToken { get; }
    }

    /// <summary>
    /// Credentials for one address and authentication type.
    /// </summary>
    public class SFNetworkCredential : NetworkCredential
    {
        public SFNetworkCredential(Uri resourceUri, string authenticationType, string userName, string password)
            : base(userName, password)
        {
            this.ResourceUri = resourceUri;
            this.AuthenticationType = authenticationType;
        }

        public Uri ResourceUri { get; }
        public string AuthenticationType { get; }
    }

    public class SFNetworkCredentialsAddedEventArgs : EventArgs
    {
        public SFNetworkCredentialsAddedEventArgs(SFNetworkCredential credential)
        {
            this.Credential = credential;
        }

        public SFNetworkCredential Credential { get; }
    }
}
