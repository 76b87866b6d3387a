// Stand-in for the product's downloads: MeldaRix.Client.Windows.Cbfs.Transfer.Downloads.
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Downloads
{
    /// <summary>
    /// Writes a file's content, as the in-memory server keeps it for that version, into a stream; a
    /// file the server holds no content of is empty.
    /// </summary>
    public interface IDownloader
    {
        Task Download(File file, Stream destination);
    }

    public class Downloader : IDownloader
    {
        private readonly IMeldaRixClient client;

        public Downloader(IMeldaRixClient client)
        {
            this.client = client;
        }

        public async Task Download(File file, Stream destination)
        {
            if (ServerRecords.Server(client).FileContents.TryGetValue(file.Id, out var content))
            {
                await destination.WriteAsync(content, 0, content.Length);
            }

            await destination.FlushAsync();
        }
    }

    /// <summary>
    /// Saves a file of the drive into a folder of the machine.
    /// </summary>
    public interface IFileDownloader
    {
        Task DownloadAsync(FileSystemFile file, MountPointPath destinationFolder);
    }

    public class FileDownloader : IFileDownloader
    {
        private readonly IDownloader downloader;

        public FileDownloader(IDownloader downloader)
        {
            this.downloader = downloader;
        }

        public async Task DownloadAsync(FileSystemFile file, MountPointPath destinationFolder)
        {
            var folder = destinationFolder.ToString();
            System.IO.Directory.CreateDirectory(folder);
            using (var stream = System.IO.File.Create(System.IO.Path.Combine(folder, file.FileName.ToString())))
            {
                await downloader.Download(file, stream);
            }
        }
    }

    public interface IDownloadSpecificationFactory
    {
    }

    public class DownloadSpecificationFactory : IDownloadSpecificationFactory
    {
    }
}
