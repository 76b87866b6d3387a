/*
 * Sends exceptions to Sentry or holds them for later. Send builds an event from the exception,
 * global metadata, per-call extras and the shared user, then tags it. If the connection service
 * reports online, the event goes straight to the hub; otherwise it goes to the offline store.
 * Queued events are replayed through the hub once during construction and again on each
 * ConnectionChanged event that reports connected. Dispose detaches that handler and shuts down the
 * SDK it initialised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Ui.Services.Reporting;
using Sentry;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Sends reports to Sentry immediately when connected and queues them while offline. The queue
    /// is flushed on construction and whenever the connection is restored.
    /// </summary>
    public class SentryReportingService : IRemoteReportingService
    {
        /// <summary>
        /// Concurrent, since metadata can be set from several threads while Send is reading it.
        /// Every event receives all entries as extras.
        /// </summary>
        internal readonly ConcurrentDictionary<string, string> Metadata = new ConcurrentDictionary<string, string>();
        internal readonly string AppVersion;
        /// <summary>
        /// The release version used when the entry assembly, its name or its version is not
        /// available.
        /// </summary>
        internal static readonly string FakeAssemblyVersion = "999.999.999.999";

        /// <summary>
        /// Tag values: the fatality tag is Fatal or NonFatal, and the delivery tag is Live or
        /// Queued.
        /// </summary>
        private static readonly string FatalTag = "Fatal";
        private static readonly string NonFatalTag = "NonFatal";
        private static readonly string QueuedTag = "Queued";
        private static readonly string LiveTag = "Live";

        private readonly IOfflineErrorLogStore<SentryEvent> offlineErrorLogStore;
        private readonly IConnectionService connectionService;
        private readonly IHub hub;
        /// <summary>
        /// The handle returned by SentrySdk.Init, kept only so Dispose can shut the SDK down.
        /// </summary>
        private readonly IDisposable sentrySdk;
        /// <summary>
        /// One user object is shared by every event, so SetUsername affects the events built after
        /// it.
        /// </summary>
        private readonly SentryUser user;

        public SentryReportingService(
            IConnectionService connectionService,
            ISettingsProvider settings,
            SentryErrorReportingOptions options,
            IOfflineErrorLogStore<SentryEvent> offlineErrorLogStore,
            IHub hub)
        {
            this.connectionService = connectionService;
            this.offlineErrorLogStore = offlineErrorLogStore;
            this.hub = hub;

            // Each step of the chain may yield null, and any null falls back to
            // FakeAssemblyVersion.
            AppVersion = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() ?? FakeAssemblyVersion;
            user = new SentryUser { Id = settings.AnalyticsId };
            sentrySdk = SentrySdk.Init(o =>
            {
                o.Dsn = options.Dsn;
                // The same version is also stamped on each event in Send.
                o.Release = AppVersion;
            });

            // Subscribing before the first flush means a reconnect that happens after this point
            // still triggers a replay.
            this.connectionService.ConnectionChanged += this.ConnectionService_ConnectionChanged;
            // Sends anything queued in an earlier offline period if the client is already online
            // at start.
            this.SendQueuedMessages();
        }

        public void SetMetadata(KeyValuePair<string, string> metadata)
        {
            // TryAdd keeps the first value for a key, as the Raygun service does.
            this.Metadata.TryAdd(metadata.Key, metadata.Value);
        }

        public void SetMetadata(string key, string value)
        {
            this.Metadata.TryAdd(key, value);
        }

        public void SetUsername(string username)
        {
            // Only the e-mail is set here; the user's Id was fixed from the analytics id at
            // construction.
            this.user.Email = username;
        }

        public void Send(Exception exception, bool isFatal, Dictionary<string, string> extraLogData = null)
        {
            // A fatal report gets Sentry's Fatal level, any other report gets Error.
            var sentryEvent = new SentryEvent(exception)
            {
                Level = isFatal ? SentryLevel.Fatal : SentryLevel.Error,
                Release = AppVersion,
                User = this.user
            };

            foreach (var data in this.Metadata)
            {
                sentryEvent.SetExtra(data.Key, data.Value);
            }

            // Extra log data overrides global metadata that has the same key.
            if (extraLogData != null)
            {
                foreach (var log in extraLogData)
                {
                    sentryEvent.SetExtra(log.Key, log.Value);
                }
            }

            // Read once, so the delivery tag and the choice between sending and queuing always
            // agree.
            var isOnline = this.connectionService.IsConnected();
            sentryEvent.SetTag("fatality", isFatal ? FatalTag : NonFatalTag);
            sentryEvent.SetTag("delivery", isOnline ? LiveTag : QueuedTag);

            if (isOnline)
            {
                this.hub.CaptureEvent(sentryEvent);
            }
            else
            {
                // An offline event keeps its "Queued" tag when replayed later, which tells it
                // apart from live reports.
                this.offlineErrorLogStore.Queue(sentryEvent);
            }
        }

        private void ConnectionService_ConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            // A disconnect event does nothing; only a restored connection triggers a replay.
            if (e.IsConnected)
            {
                this.SendQueuedMessages();
            }
        }

        private void SendQueuedMessages()
        {
            // Checked again because this also runs from the constructor, which may happen while
            // offline.
            if (this.connectionService.IsConnected())
            {
                foreach (var message in this.offlineErrorLogStore.GetOfflineMessages())
                {
                    this.hub.CaptureEvent(message);
                }
            }
        }

        public void Dispose()
        {
            this.connectionService.ConnectionChanged -= this.ConnectionService_ConnectionChanged;
            this.sentrySdk.Dispose();
        }
    }
}
