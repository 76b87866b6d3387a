// Stand-in for the product's sign-in (MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop): the messages that open and close the login window.
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;

namespace MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop
{
    public class StartWebPopAuthMessage
    {
        public StartWebPopAuthMessage(AppConfig config)
        {
            Config = config;
        }

        public AppConfig Config { get; }
    }

    /// <summary>
    /// Carries the authorization the login window got, with the account's host; null means the
    /// sign-in did not complete.
    /// </summary>
    public class FinishWebPopAuthMessage
    {
        public FinishWebPopAuthMessage(OAuthAuthorizationCode authorizationCode)
        {
            AuthorizationCode = authorizationCode;
        }

        public OAuthAuthorizationCode AuthorizationCode { get; }
    }
}
