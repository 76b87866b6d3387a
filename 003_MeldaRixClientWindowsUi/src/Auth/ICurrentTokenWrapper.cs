using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Shared token storage in app.
    /// </summary>
    public interface ICurrentTokenWrapper
    {
        /// <summary>
        /// Try pattern; use the out token only when this returns true.
        /// </summary>
        bool TryGet(out OAuthToken token);

        void Set(OAuthToken newToken);
    }
}
