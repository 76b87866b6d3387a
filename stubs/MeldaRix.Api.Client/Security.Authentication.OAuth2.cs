// Stand-in for the MeldaRix API client library: OAuth2 sign-in (MeldaRix.Api.Client.Security.Authentication.OAuth2); sign-in itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Security.Authentication.OAuth2
{
    public interface IOAuthResponse
    {
    }

    public class OAuthToken : IOAuthResponse
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset ExpirationDate { get; set; }
    }

    public class OAuthAuthorizationCode : IOAuthResponse
    {
        public string Code { get; set; }
        public string State { get; set; }
        public string Subdomain { get; set; }
        public string ApplicationControlPlane { get; set; }
        public string DeviceId { get; set; }
    }

    public class OAuthError : IOAuthResponse
    {
        public string Error { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class OAuthErrorException : Exception
    {
        public OAuthErrorException()
        {
        }

        public OAuthErrorException(OAuthError error)
            : base(error?.ErrorDescription)
        {
            this.Error = error;
        }

        public OAuthError Error { get; }
    }

    public interface IOAuthService
    {
        string ClientId { get; set; }
        string ClientSecret { get; set; }

        string GetAuthorizationUrl(string domain, string responseType, string clientId, string redirectUrl, string state, Dictionary<string, string> additionalQueryStringParams, string subdomain);
        IQuery<OAuthToken> GetRefreshOAuthTokenQuery(OAuthToken token);
        Task<OAuthToken> RefreshOAuthTokenAsync(OAuthToken token, CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>
    /// Builds the sign-in address and refreshes tokens. The in-memory server grants each refreshed
    /// token the same lifetime.
    /// </summary>
    public class OAuthService : IOAuthService
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);
        private readonly IMeldaRixClient client;

        public OAuthService(IMeldaRixClient client, string clientId, string clientSecret)
        {
            this.client = client;
            this.ClientId = clientId;
            this.ClientSecret = clientSecret;
        }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        public string GetAuthorizationUrl(string domain, string responseType, string clientId, string redirectUrl, string state, Dictionary<string, string> additionalQueryStringParams, string subdomain)
        {
            var parameters = new Dictionary<string, string>
            {
                { "response_type", responseType },
                { "client_id", clientId },
                { "redirect_uri", redirectUrl },
                { "state", state }
            };
            foreach (var pair in additionalQueryStringParams ?? new Dictionary<string, string>())
            {
                parameters[pair.Key] = pair.Value;
            }

            var host = string.IsNullOrEmpty(subdomain) ? domain : subdomain + "." + domain;
            return "https://" + host + "/oauth/authorize?" + string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        }

        public IQuery<OAuthToken> GetRefreshOAuthTokenQuery(OAuthToken token)
        {
            return new Query<OAuthToken>((InternalMeldaRixClient)client, query => Refresh(token));
        }

        /// <summary>
        /// Asks the sign-in server directly rather than through the client's request pipeline, whose
        /// handling of a refused token calls back into the refresh.
        /// </summary>
        public Task<OAuthToken> RefreshOAuthTokenAsync(OAuthToken token, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(Refresh(token));
            }
            catch (Exception e)
            {
                return Task.FromException<OAuthToken>(e);
            }
        }

        private static OAuthToken Refresh(OAuthToken token)
        {
            if (string.IsNullOrEmpty(token?.RefreshToken))
            {
                throw new OAuthErrorException(new OAuthError { Error = "invalid_grant", ErrorDescription = "No refresh token." });
            }

            // This stub makes the new token itself: the access token is a random GUID, the refresh
            // token is kept, the token runs eight hours, and nothing is sent. An OAuth2 refresh as
            // the standard defines it posts the refresh token to the server's token endpoint and
            // takes the new tokens from the answer.
            return new OAuthToken
            {
                AccessToken = Guid.NewGuid().ToString("N"),
                RefreshToken = token.RefreshToken,
                ExpirationDate = DateTimeOffset.Now + TokenLifetime
            };
        }
    }

    /// <summary>
    /// Watches the sign-in browser for the redirect to the completion address and reads the
    /// answer from its query.
    /// </summary>
    public class OAuth2AuthenticationHelper
    {
        private readonly Uri completionUri;

        public OAuth2AuthenticationHelper(Uri completionUri)
        {
            this.completionUri = completionUri;
        }

        public bool IsComplete(Uri navigationUri, out IOAuthResponse response)
        {
            response = null;
            if (navigationUri == null || !navigationUri.GetLeftPart(UriPartial.Path).StartsWith(completionUri.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var query = navigationUri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty);
            string Value(string key) => query.TryGetValue(key, out var value) ? value : null;

            if (Value("error") != null)
            {
                response = new OAuthError { Error = Value("error"), ErrorDescription = Value("error_description") };
            }
            else
            {
                response = new OAuthAuthorizationCode
                {
                    Code = Value("code"),
                    State = Value("state"),
                    Subdomain = Value("subdomain"),
                    ApplicationControlPlane = Value("appcp"),
                    DeviceId = Value("device_id")
                };
            }

            return true;
        }
    }
}
