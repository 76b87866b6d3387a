/*
 * Shuts down the separate sync app process. Close signals a global named event asking it to exit,
 * then polls once a second for it to go. It kills the process when the event cannot be opened or
 * the wait runs out. The result comes from a final check of whether the process is still running.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Helpers;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class SyncAppExitHelper : ISyncAppExitHelper
    {
        private static readonly string LogTag = "[SyncAppExitHelper]";

        private const string CloseEventSync = @"Global\SyncCloseRequest";
        private const string SyncName = "MeldaRixSync";
        private readonly ISecureEventWaitHandleManager secureEventWaitHandleManager;
        private readonly IProcessHelper processHelper;
        private readonly ILogger logger;

        public SyncAppExitHelper(
            IProcessHelper processHelper,
            ISecureEventWaitHandleManager secureEventWaitHandleManager,
            ILogger logger)
        {
            this.secureEventWaitHandleManager = secureEventWaitHandleManager;
            this.processHelper = processHelper;
            this.logger = logger;
        }

        public async Task<bool> Close(int waitSeconds, CancellationToken cancellationToken)
        {
            try
            {
                // A sync app that is not running counts as already closed.
                if (!IsSyncRunning())
                {
                    return true;
                }

                // If the event cannot be signalled, the app is killed at once instead of waited
                // for.
                if (!SetEvent(CloseEventSync))
                {
                    logger.Warn($"{LogTag} Error in setting event, so just terminating the app");
                    ExitSync();
                }
                else if (!await WaitForSyncExit(waitSeconds, cancellationToken))
                {
                    logger.Warn(LogTag + " Error in waiting for exit event, so just terminating the app");
                    ExitSync();
                }
                else
                {
                    logger.Trace(LogTag + " Wait done. sync exited");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a cancellation from the wait's delay, lands here and
                // skips the kill, so the result then depends only on the final running check.
                logger.Error(ex, LogTag + " error while wait for app exit");
            }

            return !IsSyncRunning();
        }

        private bool SetEvent(string eventName)
        {
            using (SecureEventWaitHandle waitHandle = this.secureEventWaitHandleManager.Open(eventName))
            {
                // The handle is disposed by the using block either way; an unavailable handle
                // returns false, which sends Close down the kill path.
                if (waitHandle.IsAvailable)
                {
                    waitHandle.Set();
                    return true;
                }
            }

            return false;
        }

        private bool IsSyncRunning()
        {
            bool isRunning = processHelper.IsProcessRunning(SyncName, true);
            logger.Info($"{LogTag} IsSyncRunning: {isRunning}");
            return isRunning;
        }

        private void ExitSync()
        {
            processHelper.KillProcess(SyncName, true);
        }

        private async Task<bool> WaitForSyncExit(int waitSeconds, CancellationToken cancellationToken)
        {
            // Checks once per second while counting down. With waitSeconds 5 it checks six times
            // across about five seconds, and the last check has no delay after it. A negative
            // value checks nothing and returns false.
            while (waitSeconds >= 0)
            {
                logger.Trace(LogTag + " WaitForSyncExit: checking if still running");
                if (!IsSyncRunning())
                {
                    logger.Trace(LogTag + " WaitForSyncExit: not running");
                    return true;
                }

                if (waitSeconds > 0)
                {
                    await Task.Delay(1000, cancellationToken);
                }

                waitSeconds--;
            }

            return false;
        }
    }
}
