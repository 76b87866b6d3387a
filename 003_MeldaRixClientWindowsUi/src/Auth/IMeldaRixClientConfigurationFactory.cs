using MeldaRix.Api.Client;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// One place to obtain the SDK configuration used by API clients.
    /// </summary>
    public interface IMeldaRixClientConfigurationFactory
    {
        /// <summary>
        /// Создаёт и возвращает конфигурацию клиента.
        /// </summary>
        Configuration GetConfiguration();
    }
}
