// Stand-in for the product's sign-in: MeldaRix.Client.Windows.Cbfs.Auth.
using MeldaRix.Api.Client;

namespace MeldaRix.Client.Windows.Cbfs.Auth
{
    public interface IAuthRegistryWrapper
    {
        string UserId { get; }

        string GetDeviceId();

        void SetDeviceId(string deviceId);
    }

    /// <summary>
    /// The app's API client, seen both as the public and the internal client.
    /// </summary>
    public interface ISfWindowsMeldaRixClient : IMeldaRixClient, IInternalMeldaRixClient
    {
    }
}
