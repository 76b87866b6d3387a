/*
 * Keeps the user's beta-feature opt-in in step with an account-level admin preference by polling
 * the server on a repeating timer that is started in the constructor. Each tick runs
 * ApplyUpdatedAdminSettingIfNeeded without awaiting it. That method compares the stored admin flag
 * with the fetched preference, saves any change, and clears the user's opt-in when the admin flag
 * has gone from true to false. Both flags live in ISettingsProvider and are saved right after each
 * change, and the BetaFeaturesAdminSettingDisabled event reports a forced opt-out.
 */
using System;
using System.Threading.Tasks;
using System.Timers;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Settings;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class BetaFeaturesService : IBetaFeaturesService
    {
        private const string LogTag = "[BetaFeaturesService]";
        private readonly IMeldaRixClient sfClient;
        private readonly ILogger logger;
        private readonly ISettingsProvider settingsProvider;
        private readonly IUserConnectionService userConnectionService;
        /// <summary>
        /// Read once in the constructor, so changes to the settings object later do not change the
        /// timer period.
        /// </summary>
        private readonly double pollingIntervalInMs;

        /// <summary>
        /// Raised from the timer's callback path, so handlers may run on a thread-pool thread
        /// rather than on the UI thread.
        /// </summary>
        public event EventHandler BetaFeaturesAdminSettingDisabled;
        private Timer timer;

        public BetaFeaturesService(IMeldaRixClient sfClient, ILogger logger, ISettingsProvider settingsProvider, IBetaFeaturesSettings betaFeaturesSettings, IUserConnectionService userConnectionService)
        {
            this.sfClient = sfClient;
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.userConnectionService = userConnectionService;
            this.pollingIntervalInMs = betaFeaturesSettings.PollingIntervalInMs;
            SetTimer();
        }

        /// <summary>
        /// Returns without a network call while the user is not connected. Otherwise, the fetched
        /// preference wins over the stored value, and a null result leaves the stored value as it
        /// is.
        /// </summary>
        public async Task ApplyUpdatedAdminSettingIfNeeded()
        {
            if (!userConnectionService.IsUserConnected) return;

            var existingSetting = IsBetaFeaturesEnabledByAdmin();
            logger.Info($"{LogTag} BetaFeatures stored admin setting is {existingSetting}");

            // Starts equal to the stored value, so a failed or unset fetch produces no change and
            // nothing is saved.
            var accountSetting = existingSetting;
            var accountPreference = await GetBetaFeatureAccountPreference();
            if (accountPreference != null)
            {
                accountSetting = accountPreference.Value;
                logger.Info($"{LogTag} BetaFeatures current admin setting is {accountSetting}");
            }
            else
            {
                logger.Info("[BetaFeaturesService] BetaFeatures account admin setting is unset, using existing setting");
            }

            if (existingSetting != accountSetting)
            {
                settingsProvider.BetaFeaturesEnabledByAdmin = accountSetting;
                settingsProvider.Save();

                // Example: stored true, account false, user opted in leads to disabling. Stored
                // false, account true only saves the new admin flag and leaves the user setting
                // alone.
                if (ShouldDisableBetaFeatures(existingSetting, accountSetting))
                {
                    // Admin setting change changed from enabled => disabled. Disable beta features for user
                    DisableBetaFeatures();
                }
            }
        }

        /// <summary>
        /// True only for an admin change from enabled to disabled while the user still has beta
        /// features on, so a user who already opted out gets no event.
        /// </summary>
        private bool ShouldDisableBetaFeatures(bool existingSetting, bool accountSetting)
        {
            return existingSetting && !accountSetting && IsBetaFeaturesEnabledByUser();
        }

        public void SaveUserSetting(bool enableBetaFeatures)
        {
            settingsProvider.BetaFeaturesEnabledByUser = enableBetaFeatures;
            settingsProvider.Save();
        }

        public bool IsBetaFeaturesEnabledByUser() => settingsProvider.BetaFeaturesEnabledByUser;

        public bool IsBetaFeaturesEnabledByAdmin() => settingsProvider.BetaFeaturesEnabledByAdmin;

        private void DisableBetaFeatures()
        {
            logger.Info("[BetaFeaturesService] BetaFeatures previously enabled by admin and disabled now");
            settingsProvider.BetaFeaturesEnabledByUser = false;
            settingsProvider.Save();

            this.BetaFeaturesAdminSettingDisabled?.Invoke(this, EventArgs.Empty);
        }

        private void SetTimer()
        {
            // The timer repeats at the configured interval and is enabled before the handler is
            // attached, so it begins counting as soon as the service is constructed.
            timer = new Timer(pollingIntervalInMs);
            timer.AutoReset = true;
            timer.Enabled = true;
            timer.Elapsed += Timer_elapsed;
        }

        private void Timer_elapsed(object sender, ElapsedEventArgs e)
        {
            // The task is not awaited, so this handler returns at once, and each tick starts its
            // own check.
            ApplyUpdatedAdminSettingIfNeeded().Forget();
        }

        /// <summary>
        /// Returns null both when the request throws, which is logged as an error, and when the
        /// account preference itself has no value. The caller treats both cases the same way.
        /// </summary>
        private async Task<bool?> GetBetaFeatureAccountPreference()
        {
            try
            {
                var entity = await sfClient.Items.Get(sfClient.Items.GetEntityUriFromId("top"), false).ExecuteAsync();
                var accountPreferences = await sfClient.Accounts.GetPreferences().ExecuteAsync();
                return accountPreferences.EnableVelvaNoBetaFeatures;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[BetaFeaturesService] Unable to fetch AccountPreferences");
                return null;
            }
        }
    }
}
