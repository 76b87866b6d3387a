/*
 * Decides when to offer the user a sync migration and drives the prompt cycle. Start initializes
 * the item service and then tries to show a tray notification. If prompting is not allowed yet, a
 * one-shot timer is armed for the stored next-prompt time, and when it fires it runs the same
 * check again. Dismissing the prompt moves the stored time forward by the configured frequency and
 * re-arms the timer, while clicking the notification opens the migration window. The persisted
 * next-prompt time and migration state are read through the settings object.
 */
using System;
using System.Linq;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class SyncMigrationService : ISyncMigrationService
    {
        private readonly IEligibilityValidatorService eligibilityValidatorService;
        private readonly GalaSoft.MvvmLight.Messaging.IMessenger messenger;
        private readonly ISyncMigrationItemService syncMigrationItemService;
        private readonly ISyncMigrationSettings syncMigrationSettings;
        private readonly ISfWindowsApp sfWindowsApp;
        private readonly ISyncMigrationAnalyticsService syncMigrationAnalyticsService;
        private readonly ILogger logger;

        private static readonly string LogTag = $"[{nameof(SyncMigrationService)}]";
        /// <summary>
        /// Holds at most one pending prompt timer, because SetupNotificationTimer stops and
        /// disposes the previous one before replacing it.
        /// </summary>
        private System.Timers.Timer notificationTimer;

        public SyncMigrationService(
            IEligibilityValidatorService eligibilityValidatorService,
            GalaSoft.MvvmLight.Messaging.IMessenger messenger,
            ISyncMigrationItemService syncMigrationItemService,
            ISyncMigrationSettings syncMigrationSettings,
            ISfWindowsApp sfWindowsApp,
            ISyncMigrationAnalyticsService syncMigrationAnalyticsService,
            ILogger logger)
        {
            this.eligibilityValidatorService = eligibilityValidatorService;
            this.messenger = messenger;
            this.syncMigrationItemService = syncMigrationItemService;
            this.syncMigrationSettings = syncMigrationSettings;
            this.sfWindowsApp = sfWindowsApp;
            this.syncMigrationAnalyticsService = syncMigrationAnalyticsService;
            this.logger = logger;
        }

        public void Start()
        {
            logger.Info($"{LogTag} Starting..");
            this.syncMigrationItemService.Initialize();
            this.ShowPromptNotification();
        }

        public void Stop()
        {
            logger.Info($"{LogTag} Stopping..");
            this.syncMigrationItemService.Uninitialize();
        }

        public bool CanMigrate()
        {
            // Only EligibilityResult.Eligible allows migration; every other result returns false
            // but is still logged.
            var result = this.eligibilityValidatorService.CheckMigrationEligibility(Version.Parse("1.0.0.0"), null);

            logger.Info($"{LogTag} Eligibility: {result}");

            return (result == EligibilityResult.Eligible);
        }

        /// <summary>
        /// The checks run in this order: migration-mode process, eligibility, finished migration,
        /// then the stored time. A time that was never stored reads as DateTime.MinValue, so it is
        /// always due.
        /// </summary>
        public bool CanPromptUserToMigrate()
        {
            if (this.IsAppRunningInMigrationMode())
            {
                return false;
            }

            if (!this.CanMigrate())
            {
                return false;
            }

            if (this.syncMigrationSettings.GetSyncMigrationState() == SyncMigrationState.ItemMigrationDone)
            {
                return false;
            }

            return (this.syncMigrationSettings.GetNextPromptTimeUtc() <= DateTime.UtcNow);
        }

        public void DismissMigrationPrompt()
        {
            logger.Info($"{LogTag} User dimissed the prompt");

            // Set next prompt time based on the configured prompt frequency
            this.syncMigrationSettings.SetNextPromptTimeUtc();
            // Re-arming here makes the prompt return after the new time instead of waiting for the
            // next Start.
            this.SetupNotificationTimer();
        }

        public void StartMigration()
        {
            var window = WindowManager.Show<SyncMigrationWindow>();
            window.StartMigration();
        }

        public void RestartAppInMigrationMode()
        {
            // We just fire and forget because we are restarting our own app
            this.sfWindowsApp.RestartApp("/migrate-sync").Forget();
        }

        public bool IsAppRunningInMigrationMode()
        {
            // Looks for the same switch that RestartAppInMigrationMode passes, ignoring case, so a
            // process started that way never prompts.
            return Environment.GetCommandLineArgs().Any(a => a.Equals("/migrate-sync", StringComparison.OrdinalIgnoreCase));           
        }

        public SyncMigrationState GetSyncMigrationState()
        {
            return this.syncMigrationSettings.GetSyncMigrationState();
        }

        /// <summary>
        /// Runs both from Start and from the timer's Elapsed handler. When prompting is not
        /// allowed, it re-arms the timer instead, so the check keeps repeating until it passes.
        /// </summary>
        private void ShowPromptNotification()
        {
            if (!this.CanPromptUserToMigrate())
            {
                this.SetupNotificationTimer(); 
                return;
            }

            this.syncMigrationAnalyticsService.SendNotificationShown();

            this.messenger.Send(new ShowSystemTrayMessage(
                AppResources.Notification_SyncTransfer_Message, 
                AppResources.Notification_SyncTransfer_Title,
                this.HandleNotificationClicked));
        }

        private void HandleNotificationClicked()
        {
            this.syncMigrationAnalyticsService.SendNotificiationClicked();

            this.StartMigration();
        }

        private void SetupNotificationTimer()
        {
            if (this.notificationTimer != null)
            {
                this.notificationTimer.Stop();
                this.notificationTimer.Dispose();
            }

            var nextPromptTimeUtc = this.syncMigrationSettings.GetNextPromptTimeUtc();
            // A time already in the past, including the unset DateTime.MinValue, is moved one
            // frequency period ahead. This way a prompt blocked for another reason, such as a
            // finished migration, is checked again after, for example, 7 days rather than straight
            // away.
            if (nextPromptTimeUtc < DateTime.UtcNow)
            {
                this.syncMigrationSettings.SetNextPromptTimeUtc();
                nextPromptTimeUtc = this.syncMigrationSettings.GetNextPromptTimeUtc();
            }

            // Example: with the next prompt at 12:00 UTC and the current time 09:30 UTC, this
            // gives 2.5 hours, which is 9,000,000 ms.
            var remainingTime = nextPromptTimeUtc - DateTime.UtcNow;
            this.notificationTimer = new System.Timers.Timer(remainingTime.TotalMilliseconds);
            // The timer fires once, and the ShowPromptNotification call in its handler decides
            // whether a new timer is armed.
            this.notificationTimer.AutoReset = false;
            this.notificationTimer.Elapsed += (sender, args) =>
            {
                this.ShowPromptNotification();
            };
            this.notificationTimer.Start();

            logger.Info($"{LogTag} Started notification timer for duration: {remainingTime}");
        }
    }
}
