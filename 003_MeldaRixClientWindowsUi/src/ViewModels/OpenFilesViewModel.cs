/*
 * Mirrors the files IRunningFiles reports as open in a bindable collection, seeding it from a
 * snapshot on Load and then following FileOpen and FileClosed events until Unload.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class OpenFilesViewModel : SFViewModelBase
    {
        private readonly IRunningFiles runningFiles;

        public ObservableCollection<MountPointPath> CurrentOpenFiles { get; }


        public OpenFilesViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
            IIdentityService identityService, IRunningFiles runningFiles)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.runningFiles = runningFiles;
            CurrentOpenFiles = new ObservableCollection<MountPointPath>();
        }
        public void Load()
        {
            // Unloading first makes Load repeatable: the list is cleared and the handlers are
            // detached, so a second call neither duplicates entries nor subscribes twice.
            Unload();

            CurrentOpenFiles.AddRange(runningFiles.GetCurrentOpenFiles());
            runningFiles.FileOpen += AddOpenFiles;
            runningFiles.FileClosed += RemoveOpenFiles;
        }

        public void Unload()
        {
            CurrentOpenFiles.Clear();
            runningFiles.FileOpen -= AddOpenFiles;
            runningFiles.FileClosed -= RemoveOpenFiles;
        }

        private void AddOpenFiles(object sender, MountPointPath filePath)
        {
            // Changes are posted through the dispatcher so the bound collection is modified on the
            // UI thread, whichever thread raised the event.
            DispatcherService.CheckBeginInvokeOnUI(() => { CurrentOpenFiles.Add(filePath); });
        }

        private void RemoveOpenFiles(object sender, MountPointPath filePath)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Removes one equal entry; a path that is not in the list is ignored.
                CurrentOpenFiles.Remove(filePath);
            });
        }

    }
}
