/*
 * Persists the sync migration state, the chosen migration method and the next prompt time through
 * a settings provider, and reads the prompt frequency from app config. Each setter writes its key
 * and saves straight away. Each getter returns NotSet, or default(DateTime) for the prompt time,
 * when TryGetValue fails. SetNextPromptTimeUtc combines the current UTC time with the frequency
 * from GetPromptFrequencyDays.
 */
using System;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class SyncMigrationSettings : ISyncMigrationSettings
    {
        /// <summary>
        /// Used both when the config key is absent and when it holds zero or a negative number.
        /// </summary>
        private const int DefaultPromptFrequencyDays = 7;

        private const string SyncMigrationPromptFrequencyKey = "SyncMigrationPromptFrequencyDays";
        private const string NextPromptTimeUtcKey = "NextPromptTimeUtc";
        private const string MigrationMethodKey = "MigrationMethod";
        private const string MigrationStateKey = "MigrationState";

        private readonly ISettingsProvider settingsProvider;
        private readonly IAppConfigSettingsProvider appConfigSettingsProvider;
        private readonly ILogger logger;

        private static readonly string LogTag = $"[{nameof(SyncMigrationSettings)}]";

        public SyncMigrationSettings(
            ISettingsProvider settingsProvider,
            IAppConfigSettingsProvider appConfigSettingsProvider,
            ILogger logger)
        {
            this.settingsProvider = settingsProvider;
            this.appConfigSettingsProvider = appConfigSettingsProvider;
            this.logger = logger;
        }

        public void SetSyncMigrationState(SyncMigrationState syncMigrationState)
        {
            // The value is saved immediately, so the state survives a restart.
            this.settingsProvider[MigrationStateKey] = syncMigrationState;
            this.settingsProvider.Save();
        }

        public SyncMigrationState GetSyncMigrationState()
        {
            if (this.settingsProvider.TryGetValue(MigrationStateKey, out SyncMigrationState syncMigrationState))
            {
                return syncMigrationState;
            }

            return SyncMigrationState.NotSet;
        }

        public void SetMigrationMethod(MigrationMethod migrationMethod)
        {
            this.settingsProvider[MigrationMethodKey] = migrationMethod;
            this.settingsProvider.Save();
        }

        public MigrationMethod GetMigrationMethod()
        {
            if (this.settingsProvider.TryGetValue(MigrationMethodKey, out MigrationMethod migrationMethod))
            {
                return migrationMethod;
            }

            return MigrationMethod.NotSet;
        }

        public DateTime GetNextPromptTimeUtc()
        {
            if (this.settingsProvider.TryGetValue(NextPromptTimeUtcKey, out DateTime utcDateTime))
            {
                return utcDateTime;
            }

            // default(DateTime) is DateTime.MinValue, which is earlier than any real time, so
            // callers treat an unset value as already due.
            return default;
        }

        public void SetNextPromptTimeUtc()
        {
            var promptFrequencyDays = this.GetPromptFrequencyDays();

            logger.Info($"{LogTag} Prompt frequency days: {promptFrequencyDays}");

            // Example: with a 7-day frequency and the current time 10:00 UTC on day 1, the next
            // prompt is 10:00 UTC on day 8.
            this.settingsProvider[NextPromptTimeUtcKey] = DateTime.UtcNow.AddDays(promptFrequencyDays);
            this.settingsProvider.Save();
        }

        public int GetPromptFrequencyDays()
        {
            // The default is also passed to the provider so that a missing key yields 7.
            var promptFrequency = this.appConfigSettingsProvider.GetValueOrDefault(SyncMigrationPromptFrequencyKey, DefaultPromptFrequencyDays);

            // Example: a configured 14 gives 14, while a configured 0 or -3 gives 7.
            return promptFrequency > 0
                ? promptFrequency
                : DefaultPromptFrequencyDays;
        }
    }
}
