using MeldaRix.Client.Windows.Cbfs.Transfer.Services;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    /// <summary>
    /// The client's settings for the file uploader.
    /// </summary>
    public class FileUploaderSettings : IFileUploaderSettings
    {
    }
}
