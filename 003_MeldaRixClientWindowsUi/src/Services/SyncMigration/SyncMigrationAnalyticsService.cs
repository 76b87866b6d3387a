/*
 * Sends sync migration analytics. Each public method gets a ready-made EventAction from
 * MigrationAnalyticsEvents, some passing the migration method or a result. It hands that to
 * SendEvent, which logs the action name and forwards the event to the reporting service.
 */
using System;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class SyncMigrationAnalyticsService : ISyncMigrationAnalyticsService
    {
        private readonly IReportingService reportingService;
        private readonly ILogger logger;

        public SyncMigrationAnalyticsService(IReportingService reportingService, ILogger logger)
        {
            this.reportingService = reportingService;
            this.logger = logger;
        }

        /// <summary>
        /// Notification, dashboard and home-view events take no arguments.
        /// </summary>
        public void SendNotificationShown()
        {
            SendEvent(MigrationAnalyticsEvents.GetNotificationShown());
        }

        public void SendNotificiationClicked()
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetNotificationClicked();

            SendEvent(eventAction);
        }

        public void SendDashboardMigrateOptionClicked()
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetDashboardMigrateOptionClicked();

            SendEvent(eventAction);
        }

        public void SendDashboardDismissOptionClicked()
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetDashboardDismissOptionClicked();

            SendEvent(eventAction);
        }

        public void SendDashboardEllipsisOptionsMigrateClicked()
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetDashboardEllipsisOptionsMigrateClicked();

            SendEvent(eventAction);
        }

        public void SendMigrationHomeViewShown()
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetMigrationHomeViewShown();

            SendEvent(eventAction);
        }

        /// <summary>
        /// The analysis events each pass the migration method to the event builder.
        /// </summary>
        public void SendMigrationAnalysisStarted(MigrationMethod migrationMethod)
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetMigrationAnalysisStarted(migrationMethod);

            SendEvent(eventAction);
        }

        public void SendMigrationAnalysisSucceeded(MigrationMethod migrationMethod)
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetMigrationAnalysisSucceeded(migrationMethod);

            SendEvent(eventAction);
        }

        /// <summary>
        /// Besides the method, the failed-analysis event builder receives the
        /// PreMigrationAnalysisResult that made the analysis fail.
        /// </summary>
        public void SendMigrationAnalysisFailed(MigrationMethod migrationMethod, PreMigrationAnalysisResult preMigrationAnalysisResult)
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetMigrationAnalysisFailed(migrationMethod, preMigrationAnalysisResult);

            SendEvent(eventAction);
        }

        /// <summary>
        /// Migration start and success events, like the analysis ones, are built from the migration
        /// method alone.
        /// </summary>
        public void SendMigrationStarted(MigrationMethod migrationMethod)
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetMigrationStarted(migrationMethod);

            SendEvent(eventAction);
        }

        public void SendMigrationSucceeded(MigrationMethod migrationMethod)
        {
            EventAction eventAction = MigrationAnalyticsEvents.GetMigrationSucceeded(migrationMethod);

            SendEvent(eventAction);
        }

        /// <summary>
        /// Like the analysis failure, the migration failure builder gets both the method and the
        /// MigrationResult.
        /// </summary>
        public void SendMigrationFailed(MigrationMethod migrationMethod, MigrationResult migrationResult)
        {
            SendEvent(MigrationAnalyticsEvents.GetMigrationFailed(migrationMethod, migrationResult));
        }

        /// <summary>
        /// Every event goes through this one method; there is no catch here, so an exception from
        /// the reporting service reaches the caller of the public Send method.
        /// </summary>
        private void SendEvent(EventAction eventAction)
        {
            string sendTag = "[SyncMigrationAnalyticsService]";
            // Logging happens before sending, so the log records the attempt even if SendEvent
            // then throws.
            logger.Info($"{sendTag} sending event: {eventAction.Action}");
            reportingService.SendEvent(eventAction);
        }
    }
}
