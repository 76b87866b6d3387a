using System;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Sends handled and unhandled exceptions, with session metadata, to the remote error reporter.
    /// </summary>
    public interface IErrorReportingService : IDisposable
    {
        void SetMetadata(KeyValuePair<string, string> metadata);

        void SetMetadata(string key, string value);

        void SetUsername(string username);

        void SetSubDomain(string subDomain);

        void HandledException(Exception exception, bool isFatal, Dictionary<string, string> extraLogData);
    }
}
