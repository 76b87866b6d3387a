using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Messages.SyncMigration;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    /// <summary>
    /// The screen shown while the migration is analysed; the analysis result goes out as a
    /// PreMigrationAnalysisDoneMessage.
    /// </summary>
    public class PreMigrationAnalysisViewModel : SFViewModelBase
    {
        private const string LogTag = "[PreMigrationAnalysisViewModel]";

        /// <summary>
        /// Fixed per instance; analysing another method needs a new view model.
        /// </summary>
        private readonly MigrationMethod migrationMethod;
        private readonly IPreMigrationAnalyzer preMigrationAnalyzer;
        private readonly ILogger logger;

        public PreMigrationAnalysisViewModel(
            MigrationMethod migrationMethod,
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IPreMigrationAnalyzer preMigrationAnalyzer,
            ILogger logger)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.migrationMethod = migrationMethod;
            this.preMigrationAnalyzer = preMigrationAnalyzer;
            this.logger = logger;
        }

        /// <summary>
        /// The analyzer turns every failure, cancellation included, into a result, so a message is
        /// always sent.
        /// </summary>
        public async Task Init(CancellationToken cancellationToken, bool freshAnalysis)
        {
            logger.Info($"{LogTag} Analysing for {migrationMethod}, fresh: {freshAnalysis}");
            // If AnalyzeAsync throws, no message is sent and the exception reaches the caller of
            // Init.
            var preMigrationInfo = await preMigrationAnalyzer.AnalyzeAsync(migrationMethod, cancellationToken, freshAnalysis);
            // The result is delivered by message rather than returned; Send calls the registered
            // handlers before Init completes.
            MessengerInstance.Send(new PreMigrationAnalysisDoneMessage { PreMigrationInfo = preMigrationInfo });
        }
    }
}
