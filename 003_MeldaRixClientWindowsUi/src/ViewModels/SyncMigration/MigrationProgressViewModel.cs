using System;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    /// <summary>
    /// The screen shown while the synced items are migrated and the old sync app is removed; the
    /// outcome goes out as a MigrationCompletedMessage.
    /// </summary>
    public class MigrationProgressViewModel : SFViewModelBase
    {
        private const string LogTag = "[MigrationProgressViewModel]";

        private readonly PreMigrationInfo preMigrationInfo;
        private readonly ISyncItemsMigrator syncItemsMigrator;
        private readonly ISyncUninstaller syncUninstaller;
        private readonly ILogger logger;

        public MigrationProgressViewModel(
            PreMigrationInfo preMigrationInfo,
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ISyncItemsMigrator syncItemsMigrator,
            ISyncUninstaller syncUninstaller,
            ILogger logger)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.preMigrationInfo = preMigrationInfo;
            this.syncItemsMigrator = syncItemsMigrator;
            this.syncUninstaller = syncUninstaller;
            this.logger = logger;
        }

        /// <summary>
        /// A message is sent whatever happens, cancellation included, because the migration window
        /// waits for it before it may close.
        /// </summary>
        public async Task Init(CancellationToken cancellationToken)
        {
            var migrationResult = await Migrate(cancellationToken);

            logger.Info($"{LogTag} Migration finished: {migrationResult}");
            MessengerInstance.Send(new MigrationCompletedMessage
            {
                MigrationResult = migrationResult,
                PreMigrationInfo = preMigrationInfo
            });
        }

        /// <summary>
        /// The old sync app is removed only once its items are in the drive; failing to remove it
        /// does not undo the migration.
        /// </summary>
        private async Task<MigrationResult> Migrate(CancellationToken cancellationToken)
        {
            try
            {
                // Copy keeps the synced files where they are, so their content is copied; Move
                // takes them along with the sync root moved during the analysis.
                var copyContent = preMigrationInfo.MigrationMethod == MigrationMethod.Copy;
                if (!await syncItemsMigrator.Migrate(copyContent, cancellationToken))
                {
                    return MigrationResult.GenericError;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Error while migrating the sync items");
                return MigrationResult.GenericError;
            }

            try
            {
                if (!await syncUninstaller.Uninstall())
                {
                    return MigrationResult.SyncUninstallError;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Error while uninstalling the sync app");
                return MigrationResult.SyncUninstallError;
            }

            return MigrationResult.Success;
        }
    }
}
