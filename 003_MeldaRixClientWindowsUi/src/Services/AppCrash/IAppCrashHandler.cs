using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    /// <summary>
    /// Records how the application exits and reports the crashes of the last run.
    /// </summary>
    public interface IAppCrashHandler
    {
        AppExitType GetLastAppExitType();

        void MarkAppExitHandled(bool appCrashing);

        Task<bool> ReportUnhandledAppCrashAsync(string id);
    }
}
