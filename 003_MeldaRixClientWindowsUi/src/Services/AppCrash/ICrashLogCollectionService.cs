using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    /// <summary>
    /// Uploads the logs of a crashed run when the user allows it.
    /// </summary>
    public interface ICrashLogCollectionService
    {
        bool UserAllows();

        Task UploadLogs(string logId = null);
    }
}
