// Stand-in for the product's downloads: MeldaRix.Client.Windows.Cbfs.Transfer.Downloads.
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Downloads
{
    /// <summary>
    /// Writes a file's content into a stream. The in-memory server keeps no file content, so
    /// nothing is written.
    /// </summary>
    public interface IDownloader
    {
        Task Download(File file, Stream destination);
    }

    public class Downloader : IDownloader
    {
        public Task Download(File file, Stream destination)
        {
            return destination.FlushAsync();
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
