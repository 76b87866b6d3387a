using MeldaRix.Api.Client.Requests;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Adds the request id of the current flow (IReportingService.PushRequestId), so a call can be
    /// matched with the log lines written for it.
    /// </summary>
    public class ApiCallHeaders : IApiCallHeaders
    {
        private const string RequestIdHeader = "X-Request-Id";

        private readonly IReportingService reportingService;

        public ApiCallHeaders(IReportingService reportingService)
        {
            this.reportingService = reportingService;
        }

        /// <summary>
        /// Outside a flow that pushed a request id the query is left as it is.
        /// </summary>
        public TQuery AddHeaders<TQuery>(TQuery query) where TQuery : IQuery
        {
            var requestId = reportingService.RequestId;
            if (!string.IsNullOrEmpty(requestId))
            {
                query.AddHeader(RequestIdHeader, requestId.TrimEnd('|', ' '));
            }

            return query;
        }
    }
}
