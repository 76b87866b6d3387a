/*
 * Crash handling switched off: the last exit always reads as Normal, marking an exit stores
 * nothing, and reporting completes at once with true.
 */
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class AppCrashDisabledHandler : IAppCrashHandler
    {

        public AppExitType GetLastAppExitType()
        {
            return AppExitType.Normal;
        }

        public void MarkAppExitHandled(bool appCrashing)
        {
            // no-op
        }

        public Task<bool> ReportUnhandledAppCrashAsync(string id)
        {
            return Task.FromResult(true);

        }
    }
}
