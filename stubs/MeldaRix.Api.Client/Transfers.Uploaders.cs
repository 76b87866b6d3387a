// Stand-in for the MeldaRix API client library: uploaders (MeldaRix.Api.Client.Transfers.Uploaders).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;

namespace MeldaRix.Api.Client.Transfers.Uploaders
{
    /// <summary>
    /// How a file is uploaded.
    /// </summary>
    public class FileUploaderConfig
    {
        public long ChunkSize { get; set; }
        public string FileName { get; set; }
        public string Details { get; set; }
        public long? FileSize { get; set; }
        public bool IgnoreQuotaMaximums { get; set; }
        public bool IgnoreExtensionFilters { get; set; }
        public Func<long, bool> SfApiQuotaChecker { get; set; }
    }

    /// <summary>
    /// The quota flags of a retried upload request, from its uploader's settings.
    /// </summary>
    public static class UploaderQuotaPatches
    {
        public static bool IgnoreFailQuotaMaximums(FileUploaderConfig config)
        {
            return config.IgnoreQuotaMaximums;
        }

        public static bool IgnoreExtensionFilters(FileUploaderConfig config)
        {
            return config.IgnoreExtensionFilters;
        }

        public static long? GetUpdatedFileSize(FileUploaderConfig config)
        {
            return config.FileSize;
        }
    }

    /// <summary>
    /// Uploads a stream into the folder its request names; the in-memory server keeps it, with its
    /// content, as a file of that folder: a new version of the file of that name there, if any.
    /// </summary>
    public class FileUploader
    {
        private readonly InternalMeldaRixClient client;
        private readonly UploadSpecificationRequest request;
        private readonly Stream stream;

        public FileUploader(InternalMeldaRixClient client, UploadSpecificationRequest request, Stream stream)
        {
            this.client = client;
            this.request = request;
            this.stream = stream;
        }

        public async Task<Models.File> UploadAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            await client.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            var parentId = InternalMeldaRixClient.IdFromUri(request.Parent);
            client.ItemRecords.TryGetValue(parentId ?? string.Empty, out var parent);
            var content = new MemoryStream();
            await stream.CopyToAsync(content).ConfigureAwait(false);
            var earlier = client.ItemRecords.Values.OfType<Models.File>()
                .FirstOrDefault(record => parentId != null && string.Equals(record.Parent?.Id, parentId, StringComparison.OrdinalIgnoreCase) && string.Equals(record.Name, request.FileName, StringComparison.OrdinalIgnoreCase));
            var file = new Models.File
            {
                Id = "fi" + Guid.NewGuid().ToString("N"),
                Name = request.FileName,
                FileName = request.FileName,
                Description = request.Details,
                FileSizeBytes = stream.Length,
                Hash = BitConverter.ToString(MD5.Create().ComputeHash(content.ToArray())).Replace("-", string.Empty).ToLowerInvariant(),
                CreationDate = DateTime.UtcNow,
                Parent = parent
            };
            file.url = client.EntityUri("Items", file.Id);
            file.StreamID = earlier?.StreamID ?? file.Id;
            client.FileContents[file.Id] = content.ToArray();
            client.ItemRecords[file.Id] = file;
            return client.Answer(file);
        }
    }
}
