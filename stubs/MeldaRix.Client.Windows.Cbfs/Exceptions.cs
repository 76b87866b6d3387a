// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Exceptions.
using System;
using MeldaRix.Client.Windows.Cbfs.Mount;

namespace MeldaRix.Client.Windows.Cbfs.Exceptions
{
    public class AppUpdateException : Exception
    {
        public AppUpdateException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class AppUpdateInstallException : AppUpdateException
    {
        public AppUpdateInstallException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class DownloadException : Exception
    {
        public DownloadException(string message, string downloadToken, string correlationId, Exception innerException = null) : base(message, innerException)
        {
            DownloadToken = downloadToken;
            CorrelationId = correlationId;
        }

        public string DownloadToken { get; }

        public string CorrelationId { get; }
    }

    public class DriveMountException : Exception
    {
        public DriveMountException(DriveMountFailure failureReason, string message) : base(message)
        {
            FailureReason = failureReason;
        }

        public DriveMountFailure FailureReason { get; }
    }
}
