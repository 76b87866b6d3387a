/*
 * Stores the last run's exit type and the time of the last event-log check; the Try getters report
 * whether a value is stored.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public interface IAppCrashRegistryHelper
    {
        bool TryGetLastAppExitValue(out AppExitType appExitType);

        void SetLastAppExitValue(AppExitType appExitType);

        bool TryGetLastEventViewerCheckTime(out DateTime time);

        void SetLastEventViewerCheckTime(DateTime time);
    }
}
