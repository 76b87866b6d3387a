using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Keeps how the OAuth service is built hidden from its consumers.
    /// </summary>
    public interface IOAuthServiceFactory
    {
        /// <summary>
        /// Создаёт экземпляр сервиса аутентификации.
        /// </summary>
        IOAuthService GetInstance();
    }
}
