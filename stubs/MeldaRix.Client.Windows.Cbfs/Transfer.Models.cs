// Stand-in for the product's transfer models: MeldaRix.Client.Windows.Cbfs.Transfer.Models.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Models
{
    public enum TransferStatus
    {
        Queued,
        InProgress,
        Complete,
        Failed,
        Removed
    }

    public enum TransferType
    {
        Upload,
        ExternalUpload,
        ExternalDownload,
        SyncDownload
    }

    public static class TransferTypeExtensions
    {
        public static bool IsUpload(this TransferType transferType)
        {
            return transferType == TransferType.Upload || transferType == TransferType.ExternalUpload;
        }
    }

    public static class QueueItemHelper
    {
        public static bool HasItemFailed(bool hasError, TransferStatus status)
        {
            return hasError || status == TransferStatus.Failed;
        }
    }

    /// <summary>
    /// One transfer a queue holds, under an id of its own.
    /// </summary>
    public abstract class TransferQueueItem
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Why the server refused the transfer, when it did.
        /// </summary>
        public SafeEnum<ExceptionReason> ODataExceptionReason { get; set; }
    }

    public class TransferViewModel
    {
        public Item Item { get; set; }

        public DateTime LastModified { get; set; }

        public TransferQueueItem TransferQueueItem { get; set; }

        public TransferType TransferType { get; set; }

        public TransferStatus TransferStatus { get; set; }

        /// <summary>
        /// The server refused the transfer.
        /// </summary>
        public bool HasError => TransferQueueItem.ODataExceptionReason.Enum != null;

        /// <summary>
        /// What the transfer is doing, in the words of the queue page.
        /// </summary>
        public string ProgressText => TransferStatus == TransferStatus.Queued ? ViewModelResources.Current.Page_Queue_Waiting
            : TransferType.IsUpload() ? ViewModelResources.Current.Page_Queue_UploadInProgress : ViewModelResources.Current.Page_Queue_DownloadInProgress;
    }

    /// <summary>
    /// Keeps the transfers from the status messages the transfer queues send, and counts those
    /// still pending.
    /// </summary>
    public class TransfersViewModel
    {
        private readonly IUIDispatcherService dispatcherService;
        private readonly object pendingLock = new object();
        private readonly HashSet<string> pendingUploads = new HashSet<string>();
        private readonly HashSet<string> pendingDownloads = new HashSet<string>();

        public TransfersViewModel(IMessenger messenger, IUIDispatcherService dispatcherService)
        {
            this.dispatcherService = dispatcherService;
            messenger.Register<TransferStatusMessage>(this, HandleTransferStatusMessage);
        }

        /// <summary>
        /// Newest first, changed on the UI thread: a new transfer goes to the top, and a transfer
        /// whose status changes is replaced where it stands.
        /// </summary>
        public ObservableCollection<TransferViewModel> Transfers { get; } = new ObservableCollection<TransferViewModel>();

        public bool HasPendingUploads
        {
            get
            {
                lock (pendingLock)
                {
                    return pendingUploads.Count > 0;
                }
            }
        }

        public bool HasPendingDownloads
        {
            get
            {
                lock (pendingLock)
                {
                    return pendingDownloads.Count > 0;
                }
            }
        }

        private void HandleTransferStatusMessage(TransferStatusMessage message)
        {
            var pending = message.TransferType.IsUpload() ? pendingUploads : pendingDownloads;
            lock (pendingLock)
            {
                if (message.TransferStatus == TransferStatus.Queued || message.TransferStatus == TransferStatus.InProgress)
                {
                    pending.Add(message.TransferQueueItem.Id);
                }
                else
                {
                    pending.Remove(message.TransferQueueItem.Id);
                }
            }

            dispatcherService.CheckBeginInvokeOnUI(() => Keep(message));
        }

        private void Keep(TransferStatusMessage message)
        {
            var transfer = new TransferViewModel
            {
                Item = message.Item,
                LastModified = DateTime.Now,
                TransferQueueItem = message.TransferQueueItem,
                TransferType = message.TransferType,
                TransferStatus = message.TransferStatus
            };
            var index = Transfers.TakeWhile(t => t.TransferQueueItem != message.TransferQueueItem).Count();
            if (index == Transfers.Count)
            {
                Transfers.Insert(0, transfer);
            }
            else
            {
                Transfers[index] = transfer;
            }
        }
    }
}
