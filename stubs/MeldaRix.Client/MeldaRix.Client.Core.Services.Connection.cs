// Stand-in for the product's client core library: connection state (MeldaRix.Client.Core.Services.Connection).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Core.Services.Connection
{
    /// <summary>
    /// What the client may ask of the server in its current connection state.
    /// </summary>
    [Flags]
    public enum ConnectionCapability
    {
        None = 0,
        ExecuteModifyRequests = 1,
        FileDownloadRequests = 2,
        FileUploadRequests = 4
    }

    [Flags]
    public enum ConnectionType
    {
        Lan = 1,
        Wifi = 2,
        Cellular = 4
    }

    public enum ConnectionMode
    {
        Offline,
        Online,
        WiFi,
        Cellular,
        WiFiCellular
    }

    public class ConnectionOptions
    {
    }

    public class ConnectionChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }

        public ConnectionCapability ConnectionCapabilities { get; set; }
    }

    public class CreateSessionFinishedEventArgs : EventArgs
    {
        public CreateSessionFinishedEventArgs(bool isSessionCreated)
        {
            IsSessionCreated = isSessionCreated;
        }

        public bool IsSessionCreated { get; }
    }

    public interface IConnectionService
    {
        event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        ConnectionCapability ConnectionCapabilities { get; }

        void Start();

        bool IsConnected();

        void EvaluateConnectionState();

        bool IsConnectionTypeAvailable(ConnectionType type);
    }

    public static class ConnectionServiceExtensions
    {
        /// <summary>
        /// Evaluates the connection off the calling thread.
        /// </summary>
        public static Task EvaluateConnectionStateAsync(this IConnectionService connectionService)
        {
            return Task.Run(() => connectionService.EvaluateConnectionState());
        }
    }

    public interface IUserConnectionService
    {
        bool IsUserConnected { get; }

        void Initialize();
    }

    public interface IDefaultConnectionCapabilities
    {
        ConnectionCapability Online { get; }

        ConnectionCapability Offline { get; }
    }

    /// <summary>
    /// Online everything is allowed; offline nothing that needs the server.
    /// </summary>
    public class DefaultConnectionCapabilities : IDefaultConnectionCapabilities
    {
        public ConnectionCapability Online =>
            ConnectionCapability.ExecuteModifyRequests | ConnectionCapability.FileDownloadRequests | ConnectionCapability.FileUploadRequests;

        public ConnectionCapability Offline => ConnectionCapability.None;
    }

    /// <summary>
    /// Follows the connection service and tells when the client goes on or off line.
    /// </summary>
    public class ConnectionChangeHandler : IConnectionChangeHandler
    {
        private int isOnline;

        public ConnectionChangeHandler(IConnectionService connectionService)
        {
            isOnline = connectionService.IsConnected() ? 1 : 0;
            connectionService.ConnectionChanged += OnConnectionChanged;
        }

        public event EventHandler<bool> ConnectionStateChanged;

        public bool IsOnline => isOnline == 1;

        private void OnConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            var value = e.IsConnected ? 1 : 0;
            if (Interlocked.Exchange(ref isOnline, value) != value)
            {
                ConnectionStateChanged?.Invoke(this, e.IsConnected);
            }
        }
    }

    /// <summary>
    /// The connection to the event notification service.
    /// </summary>
    public interface IEnsConnectionService
    {
    }

    public interface ISyncItemInfoProvider
    {
        long FilesToMigrateCount { get; }

        long FilesToMigrateSizeBytes { get; }

        bool Initialize(CancellationToken cancellationToken, bool freshAnalysis);
    }
}
