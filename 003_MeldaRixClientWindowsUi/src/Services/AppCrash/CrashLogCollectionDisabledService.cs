/*
 * Crash log collection switched off: UserAllows always returns false without asking, and
 * UploadLogs completes at once without sending anything.
 */
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class CrashLogCollectionDisabledService : ICrashLogCollectionService
    {
        public Task UploadLogs(string logId = null)
        {
            return Task.CompletedTask;
        }

        public bool UserAllows()
        {
            return false;
        }
    }
}
