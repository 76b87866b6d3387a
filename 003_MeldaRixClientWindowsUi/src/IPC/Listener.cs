/*
 * Hosts the native-library IPC server that clients reach over the local pipe SFWindowsIPC. The
 * constructor initializes the library, and Start creates and binds a listener handle with an SDDL
 * security descriptor, then launches the listener thread and waits up to two seconds for it to
 * report. That thread loops through listen and accept, handing every accepted connection to a
 * ClientWorker on its own thread, tracked by connection handle under clientThreadsLock. Dispose
 * stops the loop, destroys the listener and client handles, joins the threads with timeouts and
 * uninitializes the library.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Interop;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    internal class Listener : IDisposable
    {
        private const string SFWINIPC_PIPE_NAME = "SFWindowsIPC";
        /// <summary>
        /// Bind flag passed to WinIpcBind to request a local pipe.
        /// </summary>
        private const int IpcBindFlagLocalPipe = 1;

        private readonly string LogTag = "[Listener]";
        /// <summary>
        /// Volatile because Dispose writes these flags while ThreadMain reads them on another
        /// thread.
        /// </summary>
        private volatile bool stopListeners;
        private volatile bool isListenerRunning;
        private int listenerHandle;
        private Thread listener;
        /// <summary>
        /// Two events let Start tell listening (WaitAny index 0) apart from a failed listen (index
        /// 1).
        /// </summary>
        private AutoResetEvent listeningEvent;
        private AutoResetEvent listenFailedEvent;
        private readonly IContextMenuActionHandler contextMenuActionHandler;
        /// <summary>
        /// Keyed by native connection handle, the same handle Dispose destroys to end each client.
        /// </summary>
        private Dictionary<int, Thread> clientThreads;
        private readonly ILogger logger;
        private readonly IReportingService reportingService;
        private readonly IConnectionService connectionService;
        private readonly object clientThreadsLock = new object();
        private readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;

        private bool disposed;

        public Listener(ILogger logger, IReportingService reportingService, IContextMenuActionHandler contextMenuActionHandler, IConnectionService connectionService, Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy)
        {
            // Failure throws, so no instance exists without an initialized library.
            SfResult createResult = WindowsIpc.WinIpcInitialize();
            if (createResult != SfResult.SfSuccess)
            {
                throw new IpcException(createResult, "Unable to initialize IPC");
            }

            listeningEvent = new AutoResetEvent(false);
            listenFailedEvent = new AutoResetEvent(false);
            clientThreads = new Dictionary<int, Thread>();

            this.logger = logger;
            this.reportingService = reportingService;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.connectionService = connectionService;
            this.autoConflictResolutionLazy = autoConflictResolutionLazy;
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Set only by the listener thread, so Dispose before a successful Start skips this
                // teardown and just uninitializes.
                if (isListenerRunning)
                {
                    // Set before destroying the handle so the loop exits instead of calling Listen
                    // again.
                    stopListeners = true;
                    var destroyResult = WindowsIpc.WinIpcDestroy(listenerHandle);
                    if (destroyResult != SfResult.SfSuccess)
                    {
                        logger.Trace(LogTag + " Dispose: Failed to destroy listener MeldaRix.Client.Windows.Ipc.dll. Result = " + destroyResult);
                    }

                    Dictionary<int, Thread> cpClientThreads = null;
                    lock (clientThreadsLock)
                    {
                        // A copy is taken under the lock and joined outside it, so
                        // RemoveClientWorker calls made meanwhile do not wait on the lock during
                        // the joins.
                        cpClientThreads = new Dictionary<int, Thread>(clientThreads);
                    }

                    foreach (int handle in cpClientThreads.Keys)
                    {
                        WindowsIpc.WinIpcDestroy(handle);
                        // Each join waits at most 2000 ms, so Dispose can take about two seconds
                        // per client plus two for the listener.
                        cpClientThreads[handle].Join(2000);
                    }
                    listener.Join(2000);

                    lock (clientThreadsLock)
                    {
                        clientThreads.Clear();
                    }
                }

                // Runs whether or not the listener started, pairing with the initialize in the
                // constructor.
                var uninitResult = WindowsIpc.WinIpcUninitialize();
                if (uninitResult != SfResult.SfSuccess)
                {
                    logger.Trace(LogTag + " Dispose: Failed to uninitialize MeldaRix.Client.Windows.Ipc.dll. Result = " + uninitResult);
                }

                disposed = true;
            }
        }

        ~Listener()
        {
            // Finalizer path; Dispose(bool) does the same teardown whatever the flag.
            Dispose(false);
        }
        #endregion

        public SfResult Start()
        {
            string functionName = LogTag + " Start:";
            var result = WindowsIpc.WinIpcCreate(out listenerHandle);
            if (result != SfResult.SfSuccess)
            {
                var errorDescription = functionName + " Failed to create MeldaRix.Client.Windows.Ipc.dll. Result = " + result;
                logger.Error(errorDescription);
                return result;
            }

            // Encodes the pipe name and descriptor as UTF-8 bytes; the appended NUL gives the
            // native side terminated strings.
            var cp437 = new System.Text.UTF8Encoding();
            
            result = WindowsIpc.WinIpcBind(
                listenerHandle,
                cp437.GetBytes(SFWINIPC_PIPE_NAME + "\0"),
                IpcBindFlagLocalPipe,
                cp437.GetBytes(GetEngineIpcDacl()));
            
            if (result != SfResult.SfSuccess)
            {
                var errorDescription = functionName + " Failed to bind MeldaRix.Client.Windows.Ipc.dll. Result = " + result;
                logger.Error(errorDescription);
                return result;
            }

            listener = new Thread(ThreadMain);
            listener.Start();

            // Waits up to 2000 ms; a timeout or a set listenFailedEvent (index 1) makes Start
            // return SfError_BadArgument.
            var listenerState = WaitHandle.WaitAny(new WaitHandle[] { listeningEvent, listenFailedEvent }, 2000, false);
            if (listenerState == WaitHandle.WaitTimeout || listenerState == 1)
            {
                var errorDescription = functionName + " Listener thread failed to start.";
                logger.Error(errorDescription);
                return SfResult.SfError_BadArgument;
            }

            return result;
        }

        public void RemoveClientWorker(int connectionHandle)
        {
            lock (clientThreadsLock)
            {
                clientThreads.Remove(connectionHandle);
            }
        }

        private void ThreadMain()
        {
            string functionName = LogTag + " ThreadMain:";

            // Marked running before the first Listen so a Dispose that arrives during startup
            // still tears the loop down.
            isListenerRunning = true;
            stopListeners = false;

            // Runs until Dispose sets stopListeners, Listen fails, or Accept reports that the
            // handle was cancelled or is gone.
            while (!stopListeners)
            {
                var listenResult = WindowsIpc.WinIpcListen(listenerHandle);

                if (listenResult != SfResult.SfSuccess)
                {
                    var errorDescription = functionName + " Failed to listen libSfIpc.dll. Result = " + listenResult;
                    logger.Error(errorDescription);
                    listenFailedEvent.Set();
                    break;
                }

                logger.Trace(functionName + " Server started listening.");
                // This auto-reset event is set on every pass; only the first is consumed by
                // Start's wait.
                listeningEvent.Set();
                isListenerRunning = true;
                logger.Trace(functionName + " Waiting for client...");

                int connectionHandle = 0;
                var acceptResult = WindowsIpc.WinIpcAccept(listenerHandle, out connectionHandle);
                if (acceptResult != SfResult.SfSuccess)
                {
                    var errorDescription = functionName + " Failed to accept libSfIpc.dll. Result = " + acceptResult;
                    logger.Error(errorDescription);
                }

                // Cancelled or not-found ends the thread; any other accept error falls through to
                // a 500 ms pause and a fresh Listen.
                if (acceptResult == SfResult.SfError_IpcCancelled || acceptResult == SfResult.SfError_IpcNotFound)
                {
                    break;
                }
                else if (acceptResult == SfResult.SfSuccess)
                {
                    logger.Trace(functionName + " Client connected.");

                    var clientWorker = new ClientWorker(connectionHandle, this, logger, reportingService, contextMenuActionHandler, connectionService, autoConflictResolutionLazy);
                    var clientThread = new Thread(clientWorker.ThreadMain);
                    // Starting the thread inside the lock means a RemoveClientWorker call for this
                    // handle waits until the entry has been added.
                    lock (clientThreadsLock)
                    {
                        clientThreads.Add(connectionHandle, clientThread);
                        clientThread.Start();
                    }
                }
                else
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Generates DACL for IPC for a service so that interactive users and the current user can connect to the ipc.
        /// </summary>
        private string GetServiceIpcDacl()
        {
            string authenticatedUserSid = string.Empty;

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                authenticatedUserSid = identity.User.ToString();
            }

            // Built the same way as GetEngineIpcDacl, but the first entry is for interactive users
            // instead of the system account.
            var ipcDacl = "D:P";
            //Allow IPC from interactive users
            ipcDacl += "(A;;0x0012019B;;;IU)";

            //Allow the current user access to IPC
            ipcDacl += "(A;;FRFW;;;" + authenticatedUserSid + ")";

            //For low integrity processes to be able to connect to named pipe
            if (Environment.OSVersion.Version.Major >= 6)
            {
                ipcDacl += "S:(ML;;NW;;;LW)";
            }
            ipcDacl += "\0";
            logger.Trace(LogTag + " GetServiceIpcDacl: IPC DACL (SDDL): " + ipcDacl);
            return ipcDacl;
        }

        /// <summary>
        /// Generates DACL for IPC for an engine so that the current user and system can only connect to the ipc.
        /// </summary>
        private string GetEngineIpcDacl()
        {
            string daclstring = string.Empty;
            string authenticatedUserSid = string.Empty;

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                authenticatedUserSid = identity.User.ToString();
            }

            // "P" marks the DACL protected so no inherited entries are added; the full result
            // looks like "D:P(A;;0x0012019B;;;SY)(A;;FRFW;;;<user SID>)S:(ML;;NW;;;LW)\0".
            daclstring = "D:P";
            //Allow IPC only from system
            daclstring += "(A;;0x0012019B;;;SY)";

            //Allow the current user access to IPC
            daclstring += "(A;;FRFW;;;" + authenticatedUserSid + ")";

            //For low integrity processes to be able to connect to named pipe
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // Mandatory integrity labels exist from major version 6 on; this SACL entry sets
                // the pipe's label to low with no-write-up.
                daclstring += "S:(ML;;NW;;;LW)";
            }
            // NUL terminator for the native bind call.
            daclstring += "\0";
            logger.Trace(LogTag + " GetEngineIpcDacl: IPC DACL (SDDL): " + daclstring);
            return daclstring;
        }
    }
}
