using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Checks for and installs application updates.
    /// </summary>
    public interface IUpdateService
    {
        Task InitAsync();

        void ReInit();

        void InstallUpdate();

        void RemindMeLater();
    }
}
