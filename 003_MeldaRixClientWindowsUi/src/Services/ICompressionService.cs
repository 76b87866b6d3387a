using System.IO;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Packs the log files into one compressed file for upload.
    /// </summary>
    public interface ICompressionService
    {
        Task<Stream> GetCompressedLogs();

        void DeleteCompressedFile();
    }
}
