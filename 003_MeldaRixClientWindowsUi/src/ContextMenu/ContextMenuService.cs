/*
 * Runs the Windows side of the context-menu IPC. Start creates a named close-request event, hooks
 * session end to a local event, builds and starts the IPC Listener, signals a named ready event,
 * then queues a thread-pool wait on the two events. Whichever event fires first makes the worker
 * call Dispose(true), which shuts down the listener and releases both events. Stop only signals
 * the close request, so teardown normally happens on that worker. The started and disposed flags
 * stop repeated Start calls and repeated disposal.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Interop;
using MeldaRix.Client.Windows.Ui.IPC;
using System;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
  public class ContextMenuService : IContextMenuService, IDisposable
  {
    private static readonly string LogTag = "[ContextMenuService]";

    private readonly ILogger logger;
    private readonly IReportingService reportingService;
    private readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;
    private readonly Lazy<IContextMenuActionService> actionServiceLazy;

    /// <summary>
    /// These are the two handles WaitForEndOrClose waits on. Start creates both before it queues
    /// the wait.
    /// </summary>
    private AutoResetEvent sessionEnd;
    private SecureEventWaitHandle closeRequest;
    private Listener ipcListener;
    private readonly IContextMenuActionHandler contextMenuActionHandler;
    private readonly IConnectionService connectionService;
    private readonly ISecureEventWaitHandleManager secureEventWaitHandleManager;
    private bool started;
    private bool disposed;

    /// <summary>
    /// The lock covers only the check-and-set of started. The initialization steps after it run
    /// outside the lock.
    /// </summary>
    private readonly object startLock = new object();

    public ContextMenuService(
        ILogger logger,
        IReportingService reportingService,
        IContextMenuActionHandler contextMenuActionHandler,
        IConnectionService connectionService,
        ISecureEventWaitHandleManager secureEventWaitHandleManager,
        Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy,
        Lazy<IContextMenuActionService> actionServiceLazy)
    {
      this.logger = logger;
      this.reportingService = reportingService;
      this.contextMenuActionHandler = contextMenuActionHandler;
      this.connectionService = connectionService;
      this.secureEventWaitHandleManager = secureEventWaitHandleManager;
      this.autoConflictResolutionLazy = autoConflictResolutionLazy;
      this.actionServiceLazy = actionServiceLazy;
    }

    /// <summary>
    /// The finalizer passes false, so it only marks the instance disposed and leaves the managed
    /// handles alone.
    /// </summary>
    ~ContextMenuService()
    {
      Dispose(false);
    }

    public void Start()
    {
      lock (startLock)
      {
        if (started)
        {
          logger.Info("Context menu already initialized, skipping initialize call");
          return;
        }

        started = true;
        // Resetting disposed means a restart after an earlier teardown gets its own Dispose pass.
        disposed = false;
      }

      // Order matters: the listener must start successfully before the ready event is set, and any
      // failure throws before readiness is signalled.
      InitCloseRequest();
      InitSessionEndListener();
      InitIpcListener();
      StartIpcListener();

      SetWinReadyEvent();

      // The wait runs on a pool thread, so Start returns without blocking.
      ThreadPool.QueueUserWorkItem(WaitForEndOrClose);
    }

    public void Stop()
    {
      try
      {
        logger.Trace($"{LogTag}: Stop: Stopping ContextMenuService.");

        // Setting the close request wakes the worker, which does the disposal. Clearing started
        // lets a later Start run again.
        closeRequest?.Set();
        started = false;

        logger.Trace($"{LogTag}: Stop: Stopped ContextMenuService.");
      }
      catch (Exception ex)
      {
        logger.Error(ex, $"{LogTag}: Stop: Unable to stop ContextMenuService.");

        // If signalling fails, resources are released directly instead of through the worker.
        Dispose(true);
      }
    }

    private void InitCloseRequest()
    {
      // The event is manual-reset, so once set it stays signalled for the waiting worker.
      closeRequest = secureEventWaitHandleManager.Create(EventResetMode.ManualReset, "Local\\SfWinCloseRequest", true);
      if (!closeRequest.IsAvailable)
      {
        throw new Exception("Unable to create close request event");
      }
    }

    private void InitSessionEndListener()
    {
      sessionEnd = new AutoResetEvent(false);
      SessionListener sessionListener = new SessionListener(logger);
      // The session handler only sets sessionEnd, which wakes WaitForEndOrClose.
      if (!sessionListener.SetHandler(delegate { sessionEnd.Set(); }))
      {
        throw new Exception("SessionListener failed to set the handler");
      }
    }

    private void InitIpcListener()
    {
      try
      {
        // Any earlier listener is disposed before it is replaced, for example on a Start after a
        // Stop.
        ipcListener?.Dispose();

        ipcListener = new Listener(
            logger,
            reportingService,
            contextMenuActionHandler,
            connectionService,
            autoConflictResolutionLazy,
            actionServiceLazy);
      }
      catch (Exception ex)
      {
        throw new Exception("IPC listener failed to instantiate.", ex);
      }
    }

    private void StartIpcListener()
    {
      // With no listener, the default error code is kept. Any non-zero result throws an
      // IpcException that carries the code.
      SfResult ret = SfResult.SfError_IpcNotFound;

      if (ipcListener != null)
      {
        ret = ipcListener.Start();
      }

      if (ret != 0)
      {
        throw new IpcException(ret, "IPC listener failed to start");
      }
    }

    private void SetWinReadyEvent()
    {
      using (SecureEventWaitHandle ready = secureEventWaitHandleManager.Create(EventResetMode.ManualReset, "Local\\SfWindowsReadyEvent", true))
      {
        if (!ready.IsAvailable)
        {
          throw new Exception("Unable to create ready event");
        }

        // The ready event is set once, and this process's handle is released right away.
        ready.Set();
      }
    }

    private void WaitForEndOrClose(object stateInfo)
    {
      // WaitAny returns as soon as either the session ends or a close is requested.
      EventWaitHandle.WaitAny(new WaitHandle[] { sessionEnd, closeRequest.WaitHandle });

      Dispose(true);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // This guard makes repeated calls no-ops, for example an explicit Dispose after the worker
      // has already torn things down.
      if (disposed)
      {
        return;
      }

      if (disposing)
      {
        if (ipcListener != null)
        {
          logger.Trace($"{LogTag}: Dispose: IPC Listener shutting down.");

          ipcListener.Dispose();

          logger.Trace($"{LogTag}: Dispose: IPC Listener shutdown.");
        }

        closeRequest?.Dispose();

        sessionEnd?.Close();
        sessionEnd?.Dispose();
      }

      disposed = true;
    }
  }
}
