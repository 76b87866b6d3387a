using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Facade for adding additional headers to an API query
    /// </summary>
    public interface IApiCallHeaders
    {
        /// <summary>
        /// Generic over the query type, so callers keep their concrete query type.
        /// </summary>
        TQuery AddHeaders<TQuery>(TQuery query) where TQuery : IQuery;
    }
}
