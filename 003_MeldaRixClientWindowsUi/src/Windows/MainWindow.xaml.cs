/*
 * Under XenApp, keeps Windows from ending the session while the sync client still has work to
 * finish. It tracks two flags, runnable actions in the remote action queue and a pending
 * known-folder restore, and registers or destroys a user32 shutdown block reason whenever either
 * changes. A manual reset event mirrors that state: reset while a reason is registered, set once
 * it is destroyed. When a session-end query arrives while blocked, the window refuses it and later
 * waits on the event while pumping the dispatcher. Init must be called to supply the queue, logger
 * and folder service.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.Ui.ViewModels;
using Resources = MeldaRix.Client.Windows.Ui.Resources;
using RuntimeEnvironment = MeldaRix.Client.Core.Services.RuntimeEnvironment;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class MainWindow : Window
    {
        private const string LogTag = "[MainWindow]";
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;
        /// <summary>
        /// Set only when SourceInitialized was subscribed, that is under XenApp; while it is null
        /// both state-change handlers return without doing anything.
        /// </summary>
        private HwndSource handleSource;
        /// <summary>
        /// Set when a session-end query arrives while a reason is registered; it makes OnClosed
        /// wait and makes removing the reason close the window.
        /// </summary>
        private bool isBlockingShutdown;
        /// <summary>
        /// True while a block reason is registered with Windows.
        /// </summary>
        private bool shouldBlockShutdown;
        private bool actionsPending;
        private bool folderRedirectionPending;
        private readonly WindowInteropHelper interopHelper;
        /// <summary>
        /// Starts signaled, so a wait returns at once when no block reason was ever registered.
        /// </summary>
        private readonly ManualResetEvent blockingEvent;
        private IRemoteActionQueue actionQueue;
        private ILogger logger;
        private IKnownFolderService knownFolderService;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, [MarshalAs(UnmanagedType.LPWStr)] string pwszReason);

        [DllImport("user32.dll")]
        public static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

        public MainWindow()
        {
            InitializeComponent();
            Title = Globals.AppTitle;
            blockingEvent = new ManualResetEvent(true);

            if (RuntimeEnvironment.IsXenApp)
            {
                SourceInitialized += OnSourceInitialized;
            }

            interopHelper = new WindowInteropHelper(this);
            // EnsureHandle creates the native window now, which raises SourceInitialized inside
            // the constructor and installs the hook before Init runs.
            interopHelper.EnsureHandle();
        }

        public void Init(IRemoteActionQueue actionQueue, ILogger logger,
            IKnownFolderService knownFolderService)
        {
            this.actionQueue = actionQueue;
            this.knownFolderService = knownFolderService;
            // This subscription is unconditional, but its handler does nothing unless the XenApp
            // hook set handleSource.
            this.knownFolderService.RestoreFoldersStateChange += KnownFolderRestoreStateChange;
            if (RuntimeEnvironment.IsXenApp)
            {
                this.actionQueue.StateChanged += ActionQueueStateChanged;
            }

            this.logger = logger;
            logger.Info(LogTag + "Initialized MainWindow");
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            logger?.Info("[MainWindow] Received window closing event");
            // Closing is never canceled here; the waiting happens in OnClosed instead.
            e.Cancel = false;
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            logger?.Info("[MainWindow] Received window closed event");
            if (RuntimeEnvironment.IsXenApp && isBlockingShutdown)
            {
                logger?.Info("[MainWindow] OnClosed blocking");
                WaitForBlockingEvent();
                logger?.Info("[MainWindow] OnClosed after waiting");
            }

            handleSource?.RemoveHook(WindowProc_MainWindow);

            base.OnClosed(e);
        }

        private void OnSourceInitialized(object sender, EventArgs eventArgs)
        {
            InitHandleSource();
        }

        private void WaitForBlockingEvent()
        {
            // Keeps the dispatcher running so the queued state handlers can set the event.
            var frame = new DispatcherFrame();
            // A thread-pool wait ends the nested frame once the event is set, and it fires a
            // single time because executeOnlyOnce is true. PushFrame keeps dispatcher messages
            // flowing meanwhile, so the queued state handlers can still remove the reason and set
            // the event.
            ThreadPool.RegisterWaitForSingleObject(blockingEvent,
                (state, timedOut) => frame.Continue = false, null, Timeout.Infinite, true);
            Dispatcher.PushFrame(frame);
        }
        
        private void InitHandleSource()
        {
            if (this.handleSource != null)
            {
                return;
            }

            this.handleSource = HwndSource.FromHwnd(interopHelper.Handle);
            
            // FromHwnd can return null, in which case no hook is installed and the state handlers
            // stay inactive.
            this.handleSource?.AddHook(WindowProc_MainWindow);
        }

        private void KnownFolderRestoreStateChange(object sender, bool foldersBeingRestored)
        {
            if (this.handleSource == null)
            {
                return;
            }

            this.logger.Info($"KnownFolderRestoreStateChange called {foldersBeingRestored}");

            // The flag change and the block update run on the UI thread at Normal priority, so
            // updates from both handlers are applied one after another.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                try
                {
                    folderRedirectionPending = foldersBeingRestored;
                    UpdateShutdownBlockEvent();
                }
                catch (Exception ex)
                {
                    this.logger.Error(ex, "Exception in KnownFolderRestoreStateChange");
                }
            }, UiThreadPriority.Normal);
        }

        private void ActionQueueStateChanged(object sender, QueueState queueState)
        {
            if (this.handleSource == null)
            {
                return;
            }

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                try
                {
                    // Only the HasRunnableActions bit counts; a state carrying other bits but not
                    // this one clears actionsPending.
                    actionsPending = (queueState & QueueState.HasRunnableActions) != 0;
                    UpdateShutdownBlockEvent();
                }
                catch (Exception ex)
                {
                    this.logger.Error(ex, "Exception in PendingActionsCountChanged");
                }
            }, UiThreadPriority.Normal);
        }

        private void UpdateShutdownBlockEvent()
        {
            // Registers a reason when the first condition becomes pending, and removes it only
            // when both are clear; for example, actions finishing while a folder restore is still
            // pending keep the block.
            if (!this.shouldBlockShutdown && (this.actionsPending || this.folderRedirectionPending))
            {
                // If the create call fails the flag stays false, so the next state change tries
                // again.
                this.shouldBlockShutdown = this.AddShutdownBlockReason();
            }
            else if (this.shouldBlockShutdown && !this.actionsPending && !this.folderRedirectionPending)
            {
                this.RemoveShutdownBlockReason();
            }
        }

        private bool AddShutdownBlockReason()
        {
            // Pending uploads win the message when both conditions hold, and the text stays the
            // same until the reason is removed.
            var reasonMessage = this.actionsPending
                ? Ui.Resources.AppResources.ShutdownBlockReason_PendingUploads
                : Ui.Resources.AppResources.ShutdownBlockReason_RevertRedirection;

            var added = ShutdownBlockReasonCreate(this.handleSource.Handle, reasonMessage);
            if (added)
            {
                this.logger.Info($"{LogTag} Created a blocking reason for '{reasonMessage}'");
                this.blockingEvent.Reset();
            }
            else
            {
                this.logger.Error($"{LogTag} Unable to create blocking reason for '{reasonMessage}': {Marshal.GetLastWin32Error()}");
            }

            return added;
        }

        private void RemoveShutdownBlockReason()
        {
            if (ShutdownBlockReasonDestroy(this.handleSource.Handle))
            {
                this.logger.Info($"{LogTag} Blocking reason destroyed");
                // After a refused session-end query, removing the reason also closes the window;
                // OnClosed then finds the event already set and does not wait.
                this.shouldBlockShutdown = false;
                this.blockingEvent.Set();
                if (this.isBlockingShutdown)
                {
                    this.Close();
                }
            }
            else
            {
                this.logger.Error($"{LogTag} Blocking reason not destroyed: {Marshal.GetLastWin32Error()}");
            }
        }

        private IntPtr WindowProc_MainWindow(IntPtr hwnd, int msg,
            IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                switch (msg)
                {
                    case WM_QUERYENDSESSION:
                        logger?.Info($"{LogTag}Preparing to end session.");
                        // Once a reason is registered, the reply below is zero, which refuses the
                        // session end; otherwise it is one, which allows it.
                        if (this.shouldBlockShutdown)
                        {
                            this.isBlockingShutdown = true;
                            logger?.Info($"{LogTag}Session needs to block until pending actions are completed.");
                        }

                        handled = true;
                        return this.isBlockingShutdown ? IntPtr.Zero : new IntPtr(1);
                    case WM_ENDSESSION:
                        logger?.Info($"{LogTag}Ending session before waiting");
                        // Blocks until the reason is removed; when none was registered the event
                        // is already set and this returns at once.
                        WaitForBlockingEvent();
                        logger?.Info($"{LogTag}Ending session after waiting");
                        handled = true;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex, $"{LogTag}Error during processing message");
                // After a logged failure, leaving handled false passes the message on to default
                // processing.
                handled = false;
            }

            return IntPtr.Zero;
        }
    }
}
