using CommonServiceLocator;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// The offer of a new version: which version is installed and which is offered, its release
    /// notes, the files still open on the drive, and the choice to install now or be reminded later.
    /// While the installer downloads, the progress comes in by message.
    /// </summary>
    public class UpdateAvailableViewModel : SFViewModelBase
    {
        private bool isInstalling;
        private int downloadProgress;

        public UpdateAvailableViewModel(string installedVersion, string newVersion, string releaseNotesLink,
            IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService,
            OpenFilesViewModel openFilesViewModel)
            : base(appService, messenger, dispatcherService, identityService)
        {
            InstalledVersion = installedVersion;
            NewVersion = newVersion;
            ReleaseNotesLink = releaseNotesLink;
            OpenFilesViewModel = openFilesViewModel;
            // Both commands are turned off once an install starts; isInstalling is never reset, so
            // they stay off for this instance.
            InstallCommand = new RelayCommand(ExecuteInstallCommand, () => !isInstalling);
            RemindMeLaterCommand = new RelayCommand(ExecuteRemindMeLaterCommand, () => !isInstalling);
        }

        public string InstalledVersion { get; }

        public string NewVersion { get; }

        public string ReleaseNotesLink { get; }

        public OpenFilesViewModel OpenFilesViewModel { get; }

        public RelayCommand InstallCommand { get; }

        public RelayCommand RemindMeLaterCommand { get; }

        public int DownloadProgress
        {
            get => downloadProgress;
            private set => Set(ref downloadProgress, value);
        }

        /// <summary>
        /// Resolved through the service locator on each use instead of being injected.
        /// </summary>
        private IUpdateService UpdateService => ServiceLocator.Current.GetInstance<IUpdateService>();

        protected override void RegisterMessages()
        {
            // Progress may arrive off the UI thread, so the bound property is set through the
            // dispatcher.
            MessengerInstance.Register<UpdateDownloadProgressMessage>(this, message =>
                DispatcherService.CheckBeginInvokeOnUI(() => DownloadProgress = message.PercentComplete));
        }

        private void ExecuteInstallCommand()
        {
            // Set before raising CanExecuteChanged so both buttons read it as off, and before
            // InstallUpdate so a second click cannot start another install.
            isInstalling = true;
            InstallCommand.RaiseCanExecuteChanged();
            RemindMeLaterCommand.RaiseCanExecuteChanged();
            UpdateService.InstallUpdate();
        }

        private void ExecuteRemindMeLaterCommand()
        {
            // Leaves isInstalling false, so both commands stay enabled.
            UpdateService.RemindMeLater();
        }
    }
}
