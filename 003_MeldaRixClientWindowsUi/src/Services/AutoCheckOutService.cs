/*
 * Checks files out when they are opened on the mounted drive and checks them back in when they are
 * closed. Start subscribes to the running-files open and close events. Each event resolves the
 * path to a file item through the internal action service. If that succeeds, it runs a check-in or
 * check-out action obtained from the context menu action factory. The resulting tasks are handed
 * to Forget instead of being awaited, so the event handlers return without waiting for the lookup
 * or the action to finish.
 */
using System.Threading.Tasks;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class AutoCheckOutService : IAutoCheckOutService
    {
        private readonly IRunningFiles runningFiles;
        private readonly IInternalActionService internalActionService;
        private readonly IContextMenuActionFactory actionFactory;
        /// <summary>
        /// Fixed at construction: Silent selects the silent check-out action, and every other value
        /// selects the check-out that prompts the user.
        /// </summary>
        private readonly AutoCheckOutMode checkOutMode;

        public AutoCheckOutService(IRunningFiles runningFiles, IInternalActionService internalActionService, IContextMenuActionFactory actionFactory, AutoCheckOutMode checkOutMode)
        {
            this.runningFiles = runningFiles;
            this.internalActionService = internalActionService;
            this.actionFactory = actionFactory;
            this.checkOutMode = checkOutMode;
        }

        public void Start()
        {
            // Unsubscribing first means that calling Start twice leaves each handler attached once
            // rather than twice, so one open event never triggers two check-outs.
            this.Stop();
            this.runningFiles.FileOpen += this.OnFileOpened;
            this.runningFiles.FileClosed += this.OnFileClosed;
        }

        public void Stop()
        {
            this.runningFiles.FileOpen -= this.OnFileOpened;
            this.runningFiles.FileClosed -= this.OnFileClosed;
        }

        private void OnFileClosed(object sender, MountPointPath e)
        {
            this.CheckIn(e).Forget();
        }

        private void OnFileOpened(object sender, MountPointPath e)
        {
            this.CheckOut(e).Forget();
        }

        private async Task CheckIn(MountPointPath filePath)
        {
            var (isSuccess, file) = await this.internalActionService.TryGetItem<FileSystemFile>(filePath);

            // A path that does not resolve to a file item is dropped without a check-in and
            // without any log entry.
            if (!isSuccess)
            {
                return;
            }

            this.actionFactory.GetCheckIn(file)
                .Execute()
                .Forget();
        }

        private async Task CheckOut(MountPointPath filePath)
        {
            var (isSuccess, file) = await this.internalActionService.TryGetItem<FileSystemFile>(filePath);

            // Same rule as check-in: an unresolved path means no check-out action runs.
            if (!isSuccess)
            {
                return;
            }

            (this.checkOutMode == AutoCheckOutMode.Silent
                    ? this.actionFactory.GetSilentCheckOut(file)
                    : this.actionFactory.GetCheckOutWithPrompt(file))
                .Execute()
                .Forget();
        }
    }
}
