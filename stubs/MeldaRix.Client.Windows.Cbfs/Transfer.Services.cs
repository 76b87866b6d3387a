// Stand-in for the product's transfer queues (uploads and downloads of the drive): MeldaRix.Client.Windows.Cbfs.Transfer.Services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.Transfer.Downloads;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Worker;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Services
{
    public class TransferConfig
    {
        public TransferConfig(int maxConcurrentTransfers, long lowestMaxPartSize)
        {
            MaxConcurrentTransfers = maxConcurrentTransfers;
        }

        public int MaxConcurrentTransfers { get; }

        /// <summary>
        /// Syncing downloads every file kept offline; it gets as many workers as other transfers.
        /// </summary>
        public int MaxConcurrentSyncDownloads => MaxConcurrentTransfers;
    }

    /// <summary>
    /// One item of a transfer queue while it waits and runs; awaiting it waits for its end.
    /// </summary>
    public class TransferQueueItemTask
    {
        private readonly TaskCompletionSource<TransferStatus> completion = new TaskCompletionSource<TransferStatus>();

        public TransferQueueItemTask(TransferQueueItem transferQueueItem, TransferType transferType, Item item)
        {
            TransferQueueItem = transferQueueItem;
            TransferType = transferType;
            Item = item;
        }

        public TransferQueueItem TransferQueueItem { get; }

        public TransferType TransferType { get; }

        /// <summary>
        /// The item moved: the file downloaded, or the file uploaded once it is.
        /// </summary>
        public Item Item { get; set; }

        public TaskAwaiter<TransferStatus> GetAwaiter()
        {
            return completion.Task.GetAwaiter();
        }

        public void Complete(TransferStatus status)
        {
            completion.TrySetResult(status);
        }
    }

    public interface ITransferQueue
    {
        TransferQueueItemTask EnqueueExternalUpload(MountPointPath localFilePath, Uri destinationUrl);

        TransferQueueItemTask EnqueueExternalDownload(FileSystemFile file, MountPointPath destinationPath, Item rootItem, string rootId);
    }

    public interface ISyncTransferQueue
    {
        bool IsPaused { get; }

        /// <summary>
        /// Raised with true when the queue runs its items and with false when it holds them.
        /// </summary>
        event EventHandler<bool> SyncStatusChanged;

        void Pause();

        void Resume();
    }

    /// <summary>
    /// Holds transfers in the order they came, runs them on its worker pool unless paused, and
    /// sends a TransferStatusMessage at each status and a QueueItemCompleteMessage at the end.
    /// </summary>
    public class TransferQueue : ITransferQueue, ISyncTransferQueue
    {
        private readonly ITransferQueueItemFactory itemFactory;
        private readonly IWorkerPool<TransferQueueItemTask, TransferStatus> workerPool;
        private readonly IMessenger messenger;
        private readonly IUserConnectionService userConnectionService;
        private readonly ILogger logger;
        private readonly List<TransferQueueItemTask> waiting = new List<TransferQueueItemTask>();
        private bool isPaused;

        public TransferQueue(ITransferQueueItemFactory itemFactory, IWorkerPool<TransferQueueItemTask, TransferStatus> workerPool, IMessenger messenger, IUserConnectionService userConnectionService, TransferConfig config, ILogger logger)
        {
            this.itemFactory = itemFactory;
            this.workerPool = workerPool;
            this.messenger = messenger;
            this.userConnectionService = userConnectionService;
            this.logger = logger;
        }

        public event EventHandler<bool> SyncStatusChanged;

        public bool IsPaused
        {
            get
            {
                lock (waiting)
                {
                    return isPaused;
                }
            }
        }

        public TransferQueueItemTask EnqueueExternalUpload(MountPointPath localFilePath, Uri destinationUrl)
        {
            var name = System.IO.Path.GetFileName(localFilePath.ToString());
            var item = new File { Name = name, FileName = name };
            return Enqueue(new TransferQueueItemTask(itemFactory.CreateExternalUpload(localFilePath.ToString(), destinationUrl), TransferType.ExternalUpload, item));
        }

        public TransferQueueItemTask EnqueueExternalDownload(FileSystemFile file, MountPointPath destinationPath, Item rootItem, string rootId)
        {
            return Enqueue(new TransferQueueItemTask(itemFactory.CreateExternalDownload(file, destinationPath, rootItem, rootId), TransferType.ExternalDownload, file));
        }

        public void Pause()
        {
            lock (waiting)
            {
                if (isPaused)
                {
                    return;
                }

                isPaused = true;
            }

            SyncStatusChanged?.Invoke(this, false);
        }

        public void Resume()
        {
            List<TransferQueueItemTask> released;
            lock (waiting)
            {
                if (!isPaused)
                {
                    return;
                }

                isPaused = false;
                released = waiting.ToList();
                waiting.Clear();
            }

            SyncStatusChanged?.Invoke(this, true);
            foreach (var task in released)
            {
                Run(task);
            }
        }

        private TransferQueueItemTask Enqueue(TransferQueueItemTask task)
        {
            Send(task, TransferStatus.Queued);
            bool runNow;
            lock (waiting)
            {
                runNow = !isPaused;
                if (!runNow)
                {
                    waiting.Add(task);
                }
            }

            if (runNow)
            {
                Run(task);
            }

            return task;
        }

        private async void Run(TransferQueueItemTask task)
        {
            Send(task, TransferStatus.InProgress);
            TransferStatus status;
            try
            {
                status = userConnectionService.IsUserConnected ? await workerPool.Run(task) : TransferStatus.Failed;
            }
            catch (Exception e)
            {
                logger?.Error(e, $"[TransferQueue] Transfer of {task.TransferQueueItem.Id} failed");
                if (e is ODataException odataException)
                {
                    task.TransferQueueItem.ODataExceptionReason = odataException.ExceptionReason;
                }

                status = TransferStatus.Failed;
            }

            var statusMessage = Send(task, status);
            messenger.Send(new QueueItemCompleteMessage(task.TransferType, status, new[] { statusMessage }));
            task.Complete(status);
        }

        private TransferStatusMessage Send(TransferQueueItemTask task, TransferStatus status)
        {
            var message = new TransferStatusMessage(task.TransferQueueItem, task.Item, task.TransferType, status);
            messenger.Send(message);
            return message;
        }
    }

    public interface ITransferQueueItemFactory
    {
        ExternalUploadQueueItem CreateExternalUpload(string localFilePath, Uri destinationUrl);

        ExternalDownloadQueueItem CreateExternalDownload(FileSystemFile file, MountPointPath destinationPath, Item rootItem, string rootId);
    }

    public class TransferQueueItemFactory : ITransferQueueItemFactory
    {
        private readonly ILocalItemStore store;

        public TransferQueueItemFactory(ILocalItemStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// When the destination folder shows in the drive, the upload records where the file will
        /// show there.
        /// </summary>
        public ExternalUploadQueueItem CreateExternalUpload(string localFilePath, Uri destinationUrl)
        {
            var item = new ExternalUploadQueueItem(localFilePath, destinationUrl);
            var destinationId = MeldaRix.Api.Client.InternalMeldaRixClient.IdFromUri(destinationUrl);
            var destinationFolder = store.GetAll().OfType<FileSystemFolder>()
                .FirstOrDefault(folder => folder.url == destinationUrl || (destinationId != null && string.Equals(folder.Id, destinationId, StringComparison.OrdinalIgnoreCase)));
            if (destinationFolder != null)
            {
                item.DestinationLocalPath = destinationFolder.LocalPath.GetChildPath(new FileName(System.IO.Path.GetFileName(localFilePath)));
            }

            return item;
        }

        public ExternalDownloadQueueItem CreateExternalDownload(FileSystemFile file, MountPointPath destinationPath, Item rootItem, string rootId)
        {
            return new ExternalDownloadQueueItem(file, destinationPath, rootItem, rootId);
        }
    }

    /// <summary>
    /// Moves one queue item: a download into its destination folder, an upload into its
    /// destination folder on the server.
    /// </summary>
    public interface ITransferer
    {
        Task<TransferStatus> Transfer(TransferQueueItemTask task);
    }

    public class Transferer : ITransferer
    {
        private readonly IFileDownloader fileDownloader;
        private readonly IFileUploader fileUploader;

        public Transferer(IFileDownloader fileDownloader, IFileUploader fileUploader)
        {
            this.fileDownloader = fileDownloader;
            this.fileUploader = fileUploader;
        }

        public async Task<TransferStatus> Transfer(TransferQueueItemTask task)
        {
            switch (task.TransferQueueItem)
            {
                case ExternalDownloadQueueItem download:
                    await fileDownloader.DownloadAsync(download.FileToDownload, download.DestinationPath);
                    return TransferStatus.Complete;
                case ExternalUploadQueueItem upload:
                    upload.UploadedFile = await fileUploader.UploadAsync(upload.LocalFilePath, upload.DestinationUrl);
                    task.Item = upload.UploadedFile;
                    return TransferStatus.Complete;
                default:
                    return TransferStatus.Failed;
            }
        }
    }

    /// <summary>
    /// Uploads a local file into a folder of the server.
    /// </summary>
    public interface IFileUploader
    {
        Task<File> UploadAsync(string localFilePath, Uri destinationUrl);
    }

    public class FileUploader : IFileUploader
    {
        private readonly MeldaRix.Api.Client.IMeldaRixClient client;

        public FileUploader(MeldaRix.Api.Client.IMeldaRixClient client)
        {
            this.client = client;
        }

        public async Task<File> UploadAsync(string localFilePath, Uri destinationUrl)
        {
            using (var stream = System.IO.File.OpenRead(localFilePath))
            {
                var request = new MeldaRix.Api.Client.Transfers.UploadSpecificationRequest
                {
                    Parent = destinationUrl,
                    FileName = System.IO.Path.GetFileName(localFilePath),
                    FileSize = stream.Length
                };
                return await client.GetFileUploader(request, stream).UploadAsync();
            }
        }
    }

    public interface IFileUploaderSettings
    {
    }

    public interface ITransferExceptionHandler
    {
    }

    public class TransferExceptionHandler : ITransferExceptionHandler
    {
    }
}
