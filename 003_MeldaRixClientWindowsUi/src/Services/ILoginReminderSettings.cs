/*
 * Supplies two intervals for the sign-in reminder.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface ILoginReminderSettings
    {
        TimeSpan GetReminderFrequency();

        TimeSpan GetIgnoreReminderInterval();
    }
}
