// Stand-in for the MeldaRix API client library: upload requests (MeldaRix.Api.Client.Transfers).
using System;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Transfers
{
    /// <summary>
    /// Asks where and how to upload a file into a folder.
    /// </summary>
    public class UploadSpecificationRequest
    {
        public UploadSpecificationRequest()
        {
        }

        public UploadSpecificationRequest(Uri target)
        {
            this.Target = target;
            this.Parent = target;
        }

        public Uri Target { get; }
        public Uri Parent { get; set; }
        public UploadMethod Method { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public long? CurrentFileSize { get; set; }
        public long? ChunkSize { get; set; }
        public bool Raw { get; set; }
        public string Details { get; set; }
        public bool IgnoreQuotaMaximums { get; set; }
        public bool IgnoreQuotaInitialUpload { get; set; }
        public bool IgnoreExtensionFilters { get; set; }

        public IQuery<UploadSpecification> CloseOutCloudStorageUpload()
        {
            return Specify();
        }

        public IQuery<UploadSpecification> CloseOutCloudStorageMultiPartUpload()
        {
            return Specify();
        }

        /// <summary>
        /// The specification for this request, for the client to run; the in-memory server needs no
        /// upload address.
        /// </summary>
        internal IQuery<UploadSpecification> Specify()
        {
            return new Query<UploadSpecification>(null, query => new UploadSpecification());
        }
    }
}
