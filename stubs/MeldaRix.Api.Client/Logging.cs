// Stand-in for the MeldaRix API client library: the logger interface its callers write to.
using System;

namespace MeldaRix.Api.Client.Logging
{
    public interface ILogger
    {
        void Error(Exception exception, string message);
    }
}
