/*
 * Keeps a FilesOpen flag in step with the files open through IRunningFiles, for a reset-app
 * confirmation. Load takes a first reading and then subscribes to open and close events. Each
 * event re-queries the whole open-file list rather than using the path it carries. Unload detaches
 * both handlers, so it should pair with each Load. A second Load without Unload would subscribe
 * twice.
 */
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ResetAppConfirmationViewModel : SFViewModelBase
    {
        private bool filesOpen;
        private readonly IRunningFiles runningFiles;

        public bool FilesOpen
        {
            get => this.filesOpen;

            private set
            {
                // Skipping unchanged values avoids a notification on every event. Opening a second
                // file while one is already open keeps the flag true.
                if (this.filesOpen == value) 
                {
                    return;
                }

                this.filesOpen = value;
                this.OnPropertyChanged(nameof(this.FilesOpen));
            }
        }

        public ResetAppConfirmationViewModel(
            IAppService appService, 
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IRunningFiles runningFiles)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.runningFiles = runningFiles;
        }

        public void Load()
        {
            // The first reading comes before subscribing, so the flag is correct even if no event
            // ever fires.
            this.CheckIfFilesOpen();

            this.runningFiles.FileClosed += this.RunningFiles_FileClosed;
            this.runningFiles.FileOpen += this.RunningFiles_FileOpen;
        }

        public void Unload()
        {
            this.runningFiles.FileClosed -= this.RunningFiles_FileClosed;
            this.runningFiles.FileOpen -= this.RunningFiles_FileOpen;
        }

        /// <summary>
        /// The path in the event is ignored; the full list is counted again.
        /// </summary>
        private void RunningFiles_FileOpen(object sender, MountPointPath e)
        {
            this.CheckIfFilesOpen();
        }

        private void RunningFiles_FileClosed(object sender, MountPointPath e)
        {
            this.CheckIfFilesOpen();
        }

        private void CheckIfFilesOpen()
        {
            this.FilesOpen = this.runningFiles.GetCurrentOpenFiles().Any();
        }
    }
}
