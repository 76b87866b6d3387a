// Stand-in for the product's transfer queue messages: MeldaRix.Client.Windows.Cbfs.Transfer.Messages.
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Messages
{
    /// <summary>
    /// Sent by a transfer queue each time one of its items changes status.
    /// </summary>
    public class TransferStatusMessage
    {
        public TransferStatusMessage(TransferQueueItem transferQueueItem, Item item, TransferType transferType, TransferStatus transferStatus)
        {
            TransferQueueItem = transferQueueItem;
            Item = item;
            TransferType = transferType;
            TransferStatus = transferStatus;
        }

        public TransferQueueItem TransferQueueItem { get; }

        public Item Item { get; }

        public TransferType TransferType { get; }

        public TransferStatus TransferStatus { get; }
    }

    /// <summary>
    /// Sent by a transfer queue when an item has finished, with the status of each of its parts.
    /// </summary>
    public class QueueItemCompleteMessage
    {
        public QueueItemCompleteMessage(TransferType type, TransferStatus status, IReadOnlyList<TransferStatusMessage> children)
        {
            Type = type;
            Status = status;
            Children = children;
        }

        public TransferType Type { get; }

        public TransferStatus Status { get; }

        public IReadOnlyList<TransferStatusMessage> Children { get; }
    }
}
