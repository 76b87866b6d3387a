using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Отвечает за обновление MeldaRix Oauth Authentication Token.
    /// </summary>
    public interface ITokenRefresher
    {
        /// <summary>
        /// Запускает обновление токена.
        /// </summary>
        void Start();

        /// <summary>
        /// Обновляет токен если он устарел.
        /// </summary>
        Task RefreshIfExpired();

        /// <summary>
        /// Обновляет ТОЛЬКО по конкретному токену.
        /// </summary>
        Task RefreshAfterAuthFailure(OAuthToken failedToken);
    }
}
