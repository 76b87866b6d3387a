/*
 * Supplies the login reminder timings. The ignore interval is fixed at two minutes. The reminder
 * frequency is read from app config and clamped to between 1 and 12 hours, defaulting to 2 hours
 * when the setting is missing or unreadable.
 */
using System;
using MeldaRix.Client.Windows.Ui.Settings;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class LoginReminderSettings : ILoginReminderSettings
    {
        public const int IgnoreReminderIntervalInMinutes = 2;
        public const int MinmumReminderFrequencyInHours = 1;
        public const int MaximumReminderFrequencyInHours = 12;
        public const int DefaultReminderFrequencyInHours = 2;

        private const string LoginReminderFrequencyInHoursKey = "LoginReminderFrequencyInHours";

        private readonly IAppConfigSettingsProvider appConfigSettingsProvider;

        public LoginReminderSettings(IAppConfigSettingsProvider appConfigSettingsProvider)
        {
            this.appConfigSettingsProvider = appConfigSettingsProvider;
        }

        public TimeSpan GetReminderFrequency()
        {
            return TimeSpan.FromHours(this.GetReminderFrequencyInHours());
        }

        public TimeSpan GetIgnoreReminderInterval()
        {
            return TimeSpan.FromMinutes(IgnoreReminderIntervalInMinutes);
        }

        private int GetReminderFrequencyInHours()
        {
            // Clamping examples: 0 becomes 1 hour, 24 becomes 12 hours, and 5 stays 5. Because the
            // result is at least one hour, the frequency returned here is never zero.
            if (this.appConfigSettingsProvider.TryGetValue(LoginReminderFrequencyInHoursKey, out int value))
            {
                if (value < MinmumReminderFrequencyInHours)
                {
                    return MinmumReminderFrequencyInHours;
                }

                if (value > MaximumReminderFrequencyInHours)
                {
                    return MaximumReminderFrequencyInHours;
                }

                return value;
            }

            // Used when TryGetValue finds no integer under the key.
            return DefaultReminderFrequencyInHours;
        }
    }
}
