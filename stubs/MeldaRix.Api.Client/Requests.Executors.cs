// Stand-in for the MeldaRix API client library: what sends a client's requests (MeldaRix.Api.Client.Requests.Executors).
namespace MeldaRix.Api.Client.Requests.Executors
{
    /// <summary>
    /// Sends requests for a client; the in-memory client answers them itself.
    /// </summary>
    public interface IRequestExecutor
    {
    }
}
