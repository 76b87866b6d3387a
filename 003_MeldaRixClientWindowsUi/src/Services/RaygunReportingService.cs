/*
 * Builds Raygun crash reports and either sends them or queues them offline. Send merges stored
 * metadata with per-call extra data and tags the report as fatal or not, and as live or queued. It
 * picks the path from the connection state at that moment. Queued messages are flushed when the
 * instance is created and whenever the connection service reports a reconnect. Dispose stops
 * listening for connection changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using CommonServiceLocator;
using Newtonsoft.Json;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Ui.Services.Reporting;
using MeldaRix.Client.Windows.Util;
using Mindscape.Raygun4Net;
using Mindscape.Raygun4Net.Messages;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class RaygunReportingService : IRemoteReportingService, IDisposable
    {
        /// <summary>
        /// TryAdd keeps the first value set for a key, so later SetMetadata calls with the same key
        /// are ignored.
        /// </summary>
        internal readonly ConcurrentDictionary<string, object> Metadata = new ConcurrentDictionary<string, object>();
        internal readonly RaygunClient RaygunClient;
        internal readonly string AppVersion;
        /// <summary>
        /// Used as AppVersion when the entry assembly, its name or its version cannot be read.
        /// </summary>
        internal static readonly string FakeAssemblyVersion = "999.999.999.999";

        private static readonly string FatalTag = "Fatal";
        private static readonly string NonFatalTag = "NonFatal";
        private static readonly string QueuedTag = "Queued";
        private static readonly string LiveTag = "Live";


        private readonly IOfflineErrorLogStore<RaygunMessage> offlineErrorLogStore;
        private readonly IConnectionService connectionService;

        public RaygunReportingService(
            IConnectionService connectionService,
            ISettingsProvider settings,
            ErrorReportingOptions options,
            IOfflineErrorLogStore<RaygunMessage> offlineErrorLogStore)
        {
            this.connectionService = connectionService;

            var analyticsId = settings.AnalyticsId;
            AppVersion = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() ?? FakeAssemblyVersion;

            this.offlineErrorLogStore = offlineErrorLogStore;
            // Reports carry the analytics id as an anonymous user identifier. SetUsername later
            // sets Email on this same object.
            RaygunClient = new RaygunClient(options.RaygunId)
            {
                UserInfo = new RaygunIdentifierMessage(analyticsId) { IsAnonymous = true }
            };
            this.connectionService.ConnectionChanged += this.ConnectionService_ConnectionChanged;
            // If connected, messages queued during an earlier offline period are flushed as soon
            // as the service is built.
            this.SendQueuedMessages();
        }

        public void SetMetadata(KeyValuePair<string, string> metadata)
        {
            this.Metadata.TryAdd(metadata.Key, metadata.Value);
        }

        public void SetMetadata(string key, string value)
        {
            this.Metadata.TryAdd(key, value);
        }

        public void SetUsername(string username)
        {
            this.RaygunClient.UserInfo.Email = username;
        }

        public void Send(Exception exception, bool isFatal, Dictionary<string, string> extraLogData = null)
        {
            var tags = new List<string>();
            // A copy of the stored metadata, so this call's extra data can override keys without
            // changing what is stored.
            var metadata = this.Metadata.ToDictionary(x => x.Key, x => x.Value);

            if (extraLogData != null)
            {
                foreach (var log in extraLogData)
                {
                    metadata[log.Key] = log.Value;
                }
            }

            var isOnline = this.connectionService.IsConnected();
            tags.Add(isFatal ? FatalTag : NonFatalTag);
            // Example: a non-fatal error while offline is tagged NonFatal and Queued and goes to
            // the offline store.
            tags.Add(isOnline ? LiveTag : QueuedTag);

            var message = RaygunMessageBuilder
                 .New
                 .SetClientDetails()
                 .SetEnvironmentDetails()
                 .SetExceptionDetails(exception)
                 .SetTimeStamp(DateTime.UtcNow)
                 .SetUser(this.RaygunClient.UserInfo)
                 .SetUserCustomData(metadata)
                 .SetVersion(AppVersion)
                 .SetTags(tags)
                 .Build();

            
            if (isOnline)
            {
                // Sent in the background; this method does not wait for the result.
                this.RaygunClient.SendInBackground(message);
            }
            else
            {
                this.offlineErrorLogStore.Queue(message);
            }
        }

        private void ConnectionService_ConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            if (e.IsConnected)
            {
                // Only a change to connected triggers a flush; disconnects are ignored.
                this.SendQueuedMessages();
            }
        }

        private void SendQueuedMessages()
        {
            if (this.connectionService.IsConnected())
            {
                var offlineMessages = this.offlineErrorLogStore.GetOfflineMessages();
                foreach (var message in offlineMessages)
                {
                    this.RaygunClient.SendInBackground(message);
                }
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribing stops later reconnects from flushing through a disposed
                    // instance.
                    this.connectionService.ConnectionChanged -= this.ConnectionService_ConnectionChanged;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
             Dispose(true);
             GC.SuppressFinalize(this);
        }
        #endregion
    }
}
