/*
 * Combines two signals, the network connection state and the login session result, into one
 * IsUserConnected flag that is true only when both hold. Login and connection events update the
 * matching field and recompute the flag under a lock. Subscribers get a published change event
 * only when the combined value actually flips, and their handlers run through receivers built with
 * the injected TaskScheduler. Initialize must run once to wire the events, and it also subscribes
 * a debug logger of the state.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Util.Event;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class UserConnectionService : IUserConnectionService, IChannelEventPublisher<bool>
    {
        private static readonly string LogTag = "[UserConnectionService]";

        private readonly IConnectionService connectionService;
        private readonly ILoginService loginService;
        private readonly ILogger logger;
        private readonly TaskScheduler taskScheduler;

        private readonly ChannelEventSubscriptionManager<bool> channelEventSubscriptionManager = new ChannelEventSubscriptionManager<bool>();
        private readonly ChannelEventSource<bool> channelEventSource = new ChannelEventSource<bool>();

        private readonly object updateLock = new object();

        /// <summary>
        /// Starts false, so IsUserConnected stays false until a CreateSessionFinished event reports
        /// a created session, even if the network is already up.
        /// </summary>
        private bool isLoggedIn;
        private bool isConnectedToMeldaRix;
        private bool initialized;

        public UserConnectionService(IConnectionService connectionService, ILoginService loginService, ILogger logger, TaskScheduler taskScheduler)
        {
            this.connectionService = connectionService;
            this.loginService = loginService;
            this.logger = logger;
            this.taskScheduler = taskScheduler;
        }

        public bool IsUserConnected { get; private set; }

        /// <summary>
        /// Repeat calls return early, so handlers are not attached twice. The initial connection
        /// state is read here, but nothing is published until an event arrives.
        /// </summary>
        public void Initialize()
        {
            if (initialized) return;

            this.isConnectedToMeldaRix = connectionService.IsConnected();
            logger.Debug($"{LogTag} Initializing...");

            RegisterEvents();
            this.initialized = true;

            Subscribe(LogConnectionState);
        }

        private void RegisterEvents()
        {
            loginService.CreateSessionFinished += HandleCreateSessionFinished;
            loginService.DeleteSessionFinished += HandleDeleteSessionFinished;
            connectionService.ConnectionChanged += (_, __) => { HandleConnectionStateChanged(); };
        }

        private void HandleCreateSessionFinished(object o, CreateSessionFinishedEventArgs eventArgs)
        {
            isLoggedIn = eventArgs.IsSessionCreated;
            logger.Debug($"{LogTag} CreateSession finished. isLoggedIn is {isLoggedIn}");
            UpdateConnectionState();
        }

        /// <summary>
        /// Any session deletion counts as logged out, whatever the isAuthenticated argument says.
        /// </summary>
        private void HandleDeleteSessionFinished(object o, bool isAuthenticated)
        {
            isLoggedIn = false;
            logger.Debug($"{LogTag} DeleteSession finished. isLoggedIn is {isLoggedIn}");
            UpdateConnectionState();
        }

        private void HandleConnectionStateChanged()
        {
            isConnectedToMeldaRix = connectionService.IsConnected();
            logger.Debug($"{LogTag} Connection state changed. isConnected: {isConnectedToMeldaRix}");
            UpdateConnectionState();
        }

        /// <summary>
        /// Example: connected true and logged in false gives false. A later login with connected
        /// true gives true, and one change event is published. A second identical event publishes
        /// nothing.
        /// </summary>
        private void UpdateConnectionState()
        {
            bool connectionStateChanged = false;
            lock (updateLock)
            {
                bool newConnectionState = isConnectedToMeldaRix && isLoggedIn;
                connectionStateChanged = newConnectionState != IsUserConnected;
                IsUserConnected = newConnectionState;
            }

            if (connectionStateChanged)
            {
                // Publishing happens outside the lock, so subscriber work does not hold
                // updateLock. The value published is read again from the property after the lock
                // is released.
                channelEventSource.PublishChangeEvent(IsUserConnected);
            }
        }

        private void LogConnectionState(bool isConnected) => logger.Debug($"{LogTag} UserIsConnected: {isConnected}");

        /// <summary>
        /// Each handler is wrapped in a receiver bound to the shared event source and the scheduler
        /// passed to the constructor, and that scheduler decides where the handler runs.
        /// </summary>
        public void Subscribe(Action<bool> handler) => channelEventSubscriptionManager.Subscribe(handler, GetReceiver);

        public void Subscribe(Func<bool, Task> handler) => channelEventSubscriptionManager.Subscribe(handler, GetReceiver);

        public void Unsubscribe(Action<bool> handler) => channelEventSubscriptionManager.Unsubscribe(handler);

        public void Unsubscribe(Func<bool, Task> handler) => channelEventSubscriptionManager.Unsubscribe(handler);

        private ChannelEventReceiver<bool> GetReceiver(Action<bool> handler) => new ChannelEventReceiver<bool>(channelEventSource, taskScheduler, handler);

        private ChannelEventReceiver<bool> GetReceiver(Func<bool, Task> handler) => new ChannelEventReceiver<bool>(channelEventSource, taskScheduler, handler);
    }
}
