/*
 * Builds a new LocalFile from an API File by copying seven properties: url, Id, StreamID, Name,
 * FileName, Zone and FileSizeBytes; nothing else on the File is carried over.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    /// <summary>
    /// Defines extension methods for the <see cref="File"/> class.
    /// </summary>
    public static class FileExtensions
    {
        public static LocalFile ToLocalFile(this File file)
        {
            return new LocalFile
            {
                url = file.url,
                Id = file.Id,
                StreamID = file.StreamID,
                Name = file.Name,
                FileName = file.FileName,
                Zone = file.Zone,
                FileSizeBytes = file.FileSizeBytes
            };
        }
    }
}
