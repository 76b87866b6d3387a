using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Interop;
using MeldaRix.Client.Windows.Ui.IPC;
using MeldaRix.Client.Windows.Ui.Helpers;
using System;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Hosts the listener that serves context menu requests from the shell. Start runs once; a pool
    /// thread then waits for a session end or a close request and disposes the service.
    /// </summary>
    public class ContextMenuService : IContextMenuService
    {
        private static readonly String LogTag = "[ContextMenuService]";

        private readonly ILogger logger;
        private readonly IReportingService reportingService;
        private readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;

        /// <summary>
        /// Guards only the check-and-set of started, so two concurrent Start calls cannot both run
        /// the init steps.
        /// </summary>
        private readonly Object startLock = new Object();
        private AutoResetEvent sessionEnd;
        private SecureEventWaitHandle closeRequest;
        private Listener ipcListener;
        
        private readonly IContextMenuActionHandler contextMenuActionHandler;
        private readonly IConnectionService connectionService;
        private readonly ISecureEventWaitHandleManager secureEventWaitHandleManager;
        private Boolean started;
        private Boolean disposed;

        public ContextMenuService(
            ILogger logger,
            IReportingService reportingService,
            IContextMenuActionHandler contextMenuActionHandler,
            IConnectionService connectionService,
            ISecureEventWaitHandleManager secureEventWaitHandleManager,
            Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy)
        {
            this.logger = logger;
            this.reportingService = reportingService;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.connectionService = connectionService;
            this.secureEventWaitHandleManager = secureEventWaitHandleManager;
            this.autoConflictResolutionLazy = autoConflictResolutionLazy;
        }

        /// <summary>
        /// Dispose(false) skips the listener and both handles, so on this path only the disposed
        /// flag changes.
        /// </summary>
        ~ContextMenuService()
        {
            // There is some logic in the Dispose function which we want to happen even if the Dispose
            // function is not called by the object developer before the object is discarded.
            Dispose(false);
        }

        /// <summary>
        /// Start the tools brateTro service.
        /// </summary>
        /// <exception cref="Exception">Failed to start the tools brateTro service.</exception>
        public void Start()
        {
            lock (startLock)
            {
                // started is set before any init step runs. A Start that throws part way leaves it
                // true, and a later Start returns here.
                if (started)
                {
                    logger.Info("Context menu already initialized, skipping initialize call");

                    // No need to throw if already started. This scenario occurs when the user is required to 
                    // restart the sfclient after a computer restart.
                    return;
                }

                started = true;
                disposed = false;
            }
            
            // Initalize the CloseRequest event.
            InitCloseRequest();

            // Initalize the SessionEnd event.
            InitSessionEndListener();

            // Initialize the IPC listener.
            InitIpcListener();

            // Start the IPC listener.
            StartIpcListener();

            // Set the "At least one thread is running and is prepared to process work item requests." event.
            SetWinReadyEvent();

            // Waits for a session end event or a CloseRequest to the shut down the tools brateTro service.
            ThreadPool.QueueUserWorkItem(WaitForEndOrClose);
        }

        /// <summary>
        /// Setting closeRequest wakes WaitForEndOrClose, which does the disposing on its pool
        /// thread. Stop disposes directly only if Set throws. Before Start, closeRequest is null
        /// and only the flag is reset.
        /// </summary>
        public void Stop()
        {
            try
            {
                logger.Trace($"{LogTag}: Stop: Stopping ContextMenuService.");
                closeRequest?.Set();
                started = false;
                logger.Trace($"{LogTag}: Stop: Stopped ContextMenuService.");
            }
            catch (Exception exception)
            {
                logger.Error(exception, $"{LogTag}: Stop: Unable to stop ContextMenuService.");
                Dispose(true);
            }
        }

        /// <summary>
        /// Initialize the CloseRequest event in tools brateTro service.
        /// </summary>
        /// <exception cref="Exception">Failed to initialize the CloseRequest event.</exception>
        private void InitCloseRequest()
        {
            // The name sits in the session-local namespace, so any process in the same session can
            // open it and ask for a close. Manual reset keeps it signalled once set, so a wait
            // started late still returns.
            this.closeRequest = this.secureEventWaitHandleManager.Create(EventResetMode.ManualReset, "Local\\SfWinCloseRequest", true);

            if (this.closeRequest.IsAvailable == false)
            {
                throw new Exception("Unable to create close request event");
            }
        }

        /// <summary>
        /// Initialize the SessionEnd event in tools brateTro service.
        /// </summary>
        /// <exception cref="Exception">Failed to initialize the SessionEnd event.</exception>
        private void InitSessionEndListener()
        {
            // Starts unsignalled. The handler ignores the events argument, so any callback from
            // the listener triggers shutdown.
            this.sessionEnd = new AutoResetEvent(false);

            var session = new SessionListener(this.logger);

            if (session.SetHandler(events => this.sessionEnd.Set()) == false)
            {
                throw new Exception("SessionListener failed to set the handler");
            }
        }

        /// <summary>
        /// Initialize the IPC listener in tools brateTro service.
        /// </summary>
        /// <exception cref="Exception">Failed to initialize the IPC listener.</exception>
        private void InitIpcListener()
        {
            try
            {
                // Disposes any listener left from earlier before replacing it, so two listeners
                // never exist at once.
                this.ipcListener?.Dispose();
                this.ipcListener = new Listener(this.logger, this.reportingService, this.contextMenuActionHandler, this.connectionService, this.autoConflictResolutionLazy);
            }
            catch (Exception exception)
            {
                throw new Exception("IPC listener failed to instantiate.", exception);
            }
        }

        /// <summary>
        /// Start the IPC listener in tools brateTro service.
        /// </summary>
        /// <exception cref="IpcException">Failed to start the IPC listener.</exception>
        private void StartIpcListener()
        {
            // Starts as an error so that a null listener fails here instead of passing silently.
            SfResult result = SfResult.SfError_IpcNotFound;

            if (this.ipcListener != null)
            {
                result = this.ipcListener.Start();
            }
            
            if (result != SfResult.SfSuccess)
            {
                throw new IpcException(result, "IPC listener failed to start");
            }
        }

        /// <summary>
        /// Set the "At least one thread is running and is prepared to process work item requests." ready event in tools brateTro service.
        /// </summary>
        /// <exception cref="Exception">Failed to set the ready event.</exception>
        private void SetWinReadyEvent()
        {
            // Runs only after the listener has started, so a process waiting on this event sees it
            // signalled only once requests can be served. The local handle is released right after
            // Set.
            using (SecureEventWaitHandle windowsReadyEvent = this.secureEventWaitHandleManager.Create(EventResetMode.ManualReset, "Local\\SfWindowsReadyEvent", true))
            {
                if (windowsReadyEvent.IsAvailable == false)
                {
                    throw new Exception("Unable to create ready event");
                }

                windowsReadyEvent.Set();
            }
        }

        /// <summary>
        /// Waits until a session end event or a CloseRequest to the shut down the tools brateTro service occurs.
        /// </summary>
        /// <param name="stateInfo">State information.</param>
        private void WaitForEndOrClose(Object stateInfo)
        {
            // Blocks a pool thread until either handle is signalled. Start creates both handles
            // before queuing this method, so neither is null here.
            WaitHandle.WaitAny(new WaitHandle[] { this.sessionEnd, this.closeRequest.WaitHandle });

            // Properly clean up this object.
            Dispose(true);
        }

        public void Dispose()
        {
            // Calls the Dispose function which performs clean up of the unmanaged objects.
            this.Dispose(true);

            // Supress the finalize since the object has already been disposed, so there is no need to call the finalizer.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops, because both the wait thread and Stop can
        /// reach here. The listener is disposed before the handles it may still signal.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose the IPC listener, which can be used to call the reset event.
                if (this.ipcListener != null)
                {
                    this.logger.Trace($"{LogTag}: Dispose: IPC Listener shutting down.");
                    this.ipcListener.Dispose();
                    this.logger.Trace($"{LogTag}: Dispose: IPC Listener shutdown.");
                }
                
                // Dispose the close request handle.
                this.closeRequest?.Dispose();
                
                // Close and dispose session end event.
                this.sessionEnd?.Close();
                this.sessionEnd?.Dispose();
            }

            // Mark is as disposed.
            disposed = true;
        }
    }
}
