using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    /// <summary>
    /// The first screen of the migration: the user chooses to move or to copy the synced files, and
    /// the choice goes out as a MigrationMethodMessage.
    /// </summary>
    public class MigrationHomeViewModel : SFViewModelBase
    {
        public MigrationHomeViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            SelectMigrationMethodCommand = new RelayCommand<MigrationMethod>(ExecuteSelectMigrationMethodCommand);
        }

        public RelayCommand<MigrationMethod> SelectMigrationMethodCommand { get; }

        private void ExecuteSelectMigrationMethodCommand(MigrationMethod migrationMethod)
        {
            MessengerInstance.Send(new MigrationMethodMessage { MigrationMethod = migrationMethod });
        }
    }
}
