// Stand-in for the product's transfer models: MeldaRix.Client.Windows.Cbfs.Transfer.Models.
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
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
    }

    /// <summary>
    /// Counts the transfers still pending from the status messages the transfer queues send.
    /// </summary>
    public class TransfersViewModel
    {
        private readonly object pendingLock = new object();
        private readonly HashSet<string> pendingUploads = new HashSet<string>();
        private readonly HashSet<string> pendingDownloads = new HashSet<string>();

        public TransfersViewModel(IMessenger messenger)
        {
            messenger.Register<TransferStatusMessage>(this, HandleTransferStatusMessage);
        }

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
        }
    }
}
