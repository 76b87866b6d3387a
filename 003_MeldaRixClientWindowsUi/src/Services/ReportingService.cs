/*
 * Routes the client's diagnostics: session metadata, exceptions, analytics events and timings go
 * to the error-reporting service, the analytics service and the logger, mostly tagged with a log
 * prefix. SendLogsAsync zips the logs and uploads them to a share on the production API control
 * plane, returning a short receipt id. The constructor subscribes to connection changes, and the
 * handler keeps the last seen connection mode to decide when analytics should start a new session.
 * PushRequestId sets a per-async-flow id and pushes it into the Serilog log context. Disposing
 * disposes the error-reporting service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Core.Services.ErrorReporting;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using Serilog.Context;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <inheritdoc cref="IReportingService" />
    public class ReportingService : IReportingService
    {
        private const string AnalyticsLogPrefix = "[Analytics] ";
        private const string ErrorServiceLogPrefix = "[BugSense] ";

        /// <summary>
        /// Share URL format with a {0} slot for the share id, built on the first SendLogsAsync call
        /// and reused afterwards.
        /// </summary>
        private string logUri;

        // Use an AsyncLocal for the RequestId so that it flows through with async calls but that each path can have their own requestId.
        private readonly AsyncLocal<string> requestId = new AsyncLocal<string>();
        /// <summary>
        /// Lazy, so the app service is resolved only when SendLogsAsync first reaches the upload.
        /// </summary>
        private readonly Lazy<IAppService> appServiceLazy;
        private readonly IIdentityService identityService;
        /// <summary>
        /// Last mode seen by ConnectionModeChanged. It holds the enum's default value until the
        /// first change event, so that first event is compared against the default.
        /// </summary>
        private ConnectionMode currentConnectionMode;
        /// <summary>
        /// Guards Dispose(bool) so repeated Dispose calls dispose the error-reporting service only
        /// once.
        /// </summary>
        private bool disposedValue;

        private IAppService AppService => appServiceLazy.Value;
        public string RequestId => requestId.Value;
        private ILogger Logger { get; }
        private IErrorReportingService ErrorReportingService { get; }
        private IAnalyticsService AnalyticsService { get; }
        private ICompressionService CompressionService { get; }
        private IConnectionService ConnectionService { get; }

        public ReportingService(
            Lazy<IAppService> appService,
            ILogger logger,
            IErrorReportingService errorReportingService,
            IAnalyticsService analyticsService,
            IConnectionService connectionService,
            ICompressionService compressionService,
            IIdentityService identityService)
        {
            this.appServiceLazy = appService;
            this.Logger = logger;
            this.ErrorReportingService = errorReportingService;
            this.AnalyticsService = analyticsService;
            this.ConnectionService = connectionService;
            this.CompressionService = compressionService;
            this.identityService = identityService;

            // The handler casts the event sender to IConnectionService, so the event must be
            // raised with the connection service as sender.
            this.ConnectionService.ConnectionChanged += this.ConnectionModeChanged;
        }

        public void SetMetadataForSession(KeyValuePair<string, string> metadata)
        {
            // A string key goes only to error reporting, while the CustomDimension overloads below
            // also set an analytics dimension.
            this.SetMetadataForSession(metadata.Key, metadata.Value);
        }

        public void SetMetadataForSession(string key, string value)
        {
            this.ErrorReportingService.SetMetadata(key, value);
            this.Logger.Debug(ErrorServiceLogPrefix + "Metadata: " + key + "=" + value);
        }

        public void SetMetadataForSession(KeyValuePair<CustomDimension, string> metadata)
        {
            this.SetMetadataForSession(metadata.Key, metadata.Value);
        }

        /// <summary>
        /// Sets the analytics dimension and error-reporting metadata (keyed by the enum name), then
        /// logs at Info where the string overload logs at Debug.
        /// </summary>
        public void SetMetadataForSession(CustomDimension key, string value)
        {
            this.AnalyticsService.SetCustomDimension(key, value);
            this.ErrorReportingService.SetMetadata(key.ToString(), value);
            this.Logger.Info($"{AnalyticsLogPrefix}Metadata: {key}={value}");
        }

        public void LeaveBreadcrumb(string breadcrumb)
        {
            // Breadcrumbs only go to the log; nothing is sent to the error-reporting service.
            this.Logger.Debug(ErrorServiceLogPrefix + "Breadcrumb: " + breadcrumb);
        }

        public void SetUsername(string username)
        {
            this.ErrorReportingService.SetUsername(username);
        }

        public void HandledException(
            Exception exception,
            bool isFatal,
            Dictionary<string, string> extraLogData = null)
        {
            // Logging happens for every exception, before the filters below decide whether it is
            // forwarded.
            if (isFatal)
            {
                this.Logger.Fatal(exception, exception.Message);
            }
            else
            {
                this.Logger.Error(exception, exception.Message);
            }

            // Non-fatal exceptions are not reported while a debugger is attached; fatal ones still
            // are.
            if (!isFatal && System.Diagnostics.Debugger.IsAttached)
            {
                return;
            }

            // Authentication failures are logged but never forwarded, whether fatal or not.
            if (exception is WebAuthenticationException)
            {
                return;
            }

            this.ErrorReportingService.HandledException(exception, isFatal, extraLogData);
        }

        public void NewSession(ILocalUser localUser)
        {
            this.AnalyticsService.NewSession(localUser, GetCurrentConnectionMode(this.ConnectionService));
            this.ErrorReportingService.SetSubDomain(localUser.Subdomain);
            Logger.Info($"{AnalyticsLogPrefix}NewSession: " + localUser.AppControlPlane + ", " + localUser.ApiControlPlane + ", " + $"{localUser.Subdomain}, Connection={GetCurrentConnectionMode(this.ConnectionService)}");
        }

        public Task<Stream> GetCompressedLogsAsync()
        {
            return this.CompressionService.GetCompressedLogs();
        }

        public void Dispatch()
        {
            this.AnalyticsService.Dispatch();
        }

        public void SendEvent(EventAction action)
        {
            this.AnalyticsService.SendEvent(action);
        }

        public void SendView(AnalyticsPage screenName)
        {
            this.AnalyticsService.SendView(screenName);
        }

        public void StartTiming(EventTiming key)
        {
            this.AnalyticsService.StartTiming(key);
            this.Logger.Info($"{AnalyticsLogPrefix}StartTiming::{key.Category}::{key.Name}::{key.Label ?? "<none>"}");
        }

        public TimeSpan? StopAndSendTiming(EventTiming key)
        {
            // Null when the analytics service returns no duration for this key; the log line is
            // then skipped and null is returned.
            var ms = this.AnalyticsService.StopAndSendTiming(key);
            if (ms != null)
            {
                this.Logger.Info($"{AnalyticsLogPrefix}StopTiming::{key.Category}::{key.Name}::{ms}ms::{key.Label ?? "<none>"}");
            }

            return ms;
        }

        [SuppressMessage(
            "Major Code Smell",
            "S2274:Enumeration should not be parsed using \"Enum.TryParse\"",
            Justification = "We always want the latest. Hence this is a poor use of Enum.TryParse")]
        public async Task<string> SendLogsAsync(string shareId, bool isFatal, string description, string appVersion, string logId = null)
        {
            if (this.logUri == null)
            {
                // The host is taken from the production environment, whatever environment the
                // current user is in.
                this.logUri = "https://sflogs." + this.GetApiControlPlaneForSfLogs() + "/sf/v3/Shares({0})";
            }

            // For a share id of abc, the result ends in /sf/v3/Shares(abc).
            var shareUrl = string.Format(this.logUri, shareId);
            var fileNameBuilder = new StringBuilder();
            // The receipt id is the caller's logId or the first six characters of a new GUID's
            // string form; it starts the file name and is returned to the caller.
            var logReceiptId = logId ?? Guid.NewGuid().ToString().Substring(0, 6);
            fileNameBuilder.Append(logReceiptId);
            fileNameBuilder.Append("_");

            // Version, email and subdomain are each added with a trailing underscore only when
            // present, so with none of them the name is receipt_yyyyMMdd_HHmmss.zip in UTC.
            if (!string.IsNullOrEmpty(appVersion))
            {
                fileNameBuilder.Append(appVersion);
                fileNameBuilder.Append("_");
            }

            if (!string.IsNullOrWhiteSpace(this.identityService.AppUser?.Email))
            {
                fileNameBuilder.Append(this.identityService.AppUser.Email);
                fileNameBuilder.Append("_");
            }

            if (!string.IsNullOrWhiteSpace(this.identityService.LocalUser?.Subdomain))
            {
                fileNameBuilder.Append(this.identityService.LocalUser.Subdomain);
                fileNameBuilder.Append("_");
            }

            fileNameBuilder.Append(DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss"));
            fileNameBuilder.Append(".zip");

            // The stream's Length becomes FileSize, so the returned stream has to support Length.
            var logStream = await this.GetCompressedLogsAsync();

            var uploadRequest = new UploadSpecificationRequest
            {
                Parent = new Uri(shareUrl),
                Method = UploadMethod.Threaded,
                FileName = fileNameBuilder.ToString(),
                FileSize = logStream.Length,
                Raw = true,
                Details = description
            };

            /* This will use the App Control Plane to upload the payload. */
            await this.AppService.MeldaRixClient
                .GetFileUploader(uploadRequest, logStream)
                .UploadAsync();

            // Runs only after UploadAsync completes, so an upload exception leaves the compressed
            // file in place.
            this.CompressionService.DeleteCompressedFile();

            return logReceiptId;
        }

        /// <summary>
        /// Push a RequestId onto this session. This RequestId will be automatically added to all log messages.
        /// It will be accessible via the RequestId property for use when making network calls.
        /// Generally, you should create one of these per session (e.g. one per transfer), but it should be fine to use
        /// one for a group of calls. This makes it easier to track work and reproduce scenarios. You just need to ensure
        /// that the RequestIds are unique across all sessions. Occasional duplicates may still be OK, but will make it
        /// hard to accurately track calls and detect duplicate polling.
        /// </summary>
        /// <param name="suffix">
        /// A short suffix to help identify where this RequestId was generated from (e.g. TSV-{transferId}).
        /// </param>
        public IDisposable PushRequestId(string suffix)
        {
            // The id joins the next correlation id, a hyphen, the suffix and a trailing "| "
            // separator.
            var id = CorrelationIdGenerator.GetNextId() + "-" + suffix + "| ";
            // Because this method is not async, the value set here is seen by the caller and by
            // async work started after it in the same flow.
            this.requestId.Value = id;
            // Disposing the result removes the Serilog property, but requestId keeps its value
            // until the next push.
            return LogContext.PushProperty("RequestId", id);
        }

        private static ConnectionMode GetCurrentConnectionMode(IConnectionService connectionService)
        {
            // Offline takes precedence: the connection types are checked only when the service
            // reports a connection.
            if (!connectionService.IsConnected())
            {
                return ConnectionMode.Offline;
            }

            bool isWiFi = connectionService.IsConnectionTypeAvailable(ConnectionType.Wifi);
            bool isCellular = connectionService.IsConnectionTypeAvailable(ConnectionType.Cellular);

            if (isWiFi && isCellular)
            {
                return ConnectionMode.WiFiCellular;
            }
            else if (isWiFi)
            {
                return ConnectionMode.WiFi;
            }
            else if (isCellular)
            {
                return ConnectionMode.Cellular;
            }
            else
            {
                // Connected, but neither Wi-Fi nor cellular is reported available.
                return ConnectionMode.Online;
            }
        }

        private void ConnectionModeChanged(object sender, ConnectionChangedEventArgs args)
        {
            ConnectionMode connectionMode = GetCurrentConnectionMode((IConnectionService)sender);
            // Repeated events that map to the same mode change nothing.
            if (this.currentConnectionMode == connectionMode)
            {
                return;
            }

            this.SetMetadataForSession(CustomDimension.Connection, connectionMode.ReadName(connectionMode.ToString().ToLower()));

            Logger.Info("Connection Mode Changed: " + connectionMode.ReadName(connectionMode.ToString().ToLower()));

            // Only moving into or out of Offline flags a new analytics session; for example, Wi-Fi
            // to Cellular updates the metadata but not the session.
            if (this.currentConnectionMode != ConnectionMode.Offline && connectionMode == ConnectionMode.Offline)
            {
                this.AnalyticsService.SetStartSession(true);
            }
            else if (this.currentConnectionMode == ConnectionMode.Offline && connectionMode != ConnectionMode.Offline)
            {
                this.AnalyticsService.SetStartSession(true);
            }

            // Updated last, so the comparisons above work against the previous mode.
            this.currentConnectionMode = connectionMode;
        }

        private string GetApiControlPlaneForSfLogs()
        {
            // First throws InvalidOperationException when no environment has the Production type.
            return SFEnvironment.Environments.First(e => e.Type == SFEnvironmentType.Production).ApiControlPlane;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                // The error-reporting service is disposed only on an explicit Dispose call, not
                // when disposing is false.
                if (disposing)
                {
                    this.ErrorReportingService.Dispose();
                }

                this.disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            this.Dispose(true);
            // Tells the runtime not to run a finalizer for this object, because Dispose(true) has
            // already done the cleanup.
            GC.SuppressFinalize(this);
        }
    }
}
