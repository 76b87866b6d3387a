/*
 * Coalesces transfer and file-operation notifications from the messenger into one AggregateMessage
 * per type, counting repeats. Each aggregate is sent once its type has been quiet long enough.
 * Handlers call AddMessage, which maps each type to a node in a linked list ordered by last
 * update, newest first. A background loop started by Start wakes every five seconds and sends at
 * most the oldest entry, if its threshold has passed. Both structures are changed under
 * _aggregateMessagesLock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Services
{
	public class MessageAggregatorService : IMessageAggregatorService
	{
		/// <summary>
		/// Quiet-period thresholds: completed uploads and downloads wait 10 seconds while more
		/// transfers of that kind are pending and 0 seconds otherwise. Every other type waits 3
		/// seconds.
		/// </summary>
		private const int DefaultAggregationThresholdSeconds = 3;
		private const int PendingTransfersAggregationThresholdSeconds = 10;
		private const int NoPendingTransfersAggregationThresholdSeconds = 0;

		private const int MessageLoopWaitTimeInSeconds = 5;
		private static readonly string LogTag = "[MessageAggregatorService]";

		private readonly ILogger _logger;
		private readonly IMessenger _messenger;
		/// <summary>
		/// Resolved on first use, which is the first time a completion threshold is computed.
		/// </summary>
		private readonly Lazy<TransfersViewModel> _transfersViewModel;
		private bool _stopRequested = false;

		/// <summary>
		/// Index into _orderedMessages, so an existing type's node can be found and moved without
		/// searching the list. Both collections hold the same set of types.
		/// </summary>
		private readonly Dictionary<AggregateMessageType, LinkedListNode<AggregateMessageNode>> _aggregateMessages =
			new Dictionary<AggregateMessageType, LinkedListNode<AggregateMessageNode>>();
		private readonly LinkedList<AggregateMessageNode> _orderedMessages = 
			new LinkedList<AggregateMessageNode>();
		private readonly object _aggregateMessagesLock = new object();

		private class AggregateMessageNode {
			public DateTime MostRecentMessageReceivedDate { get; set; }

			public AggregateMessage Message { get; set; }
		}

		public MessageAggregatorService(ILogger logger, IMessenger messenger)
		{
			_logger = logger;
			_messenger = messenger;
			_transfersViewModel = new Lazy<TransfersViewModel>(() =>
			{
				return ServiceLocator.Current.GetInstance<TransfersViewModel>();
			});

			// Handlers run on the thread that sends each message, which is why AddMessage takes
			// the lock.
			messenger.Register<QueueItemCompleteMessage>(this, HandleQueueItemCompleteMessage);
			messenger.Register<MoveFailedNotificationMessage>(this, HandleMoveFailedMessage);
			messenger.Register<RenameFailedNotificationMessage>(this, HandleRenameFailedMessage);
			messenger.Register<DeleteFailedNotificationMessage>(this, HandleDeleteFailedMessage);

		}

		public void Start()
		{
			this._stopRequested = false;
			// The loop runs on the thread pool and is not awaited. Its exceptions are caught and
			// logged inside the loop.
			Task.Run(() => StartDequeueMessageLoop()).Forget();
		}

		public void Stop()
		{
			// The loop checks the flag only between iterations, so it can run for up to one more
			// wait after Stop.
			this._stopRequested = true;
		}

		private async Task StartDequeueMessageLoop()
		{
			while (!this._stopRequested)
			{
				try
				{
					// At most one aggregate is sent per pass, so N ready types take about N passes
					// of five seconds each to drain.
					this.SendAggregateMessageIfReady();
					await Task.Delay(TimeSpan.FromSeconds(MessageLoopWaitTimeInSeconds));
				}
				catch (Exception e)
				{
					_logger.Warn(e, "Exception while dequeueing aggregate messages");
				}
			}
		}

		private void SendAggregateMessageIfReady()
		{
			if(this._orderedMessages.Count == 0)
			{
				return;
			}

			lock (_aggregateMessagesLock)
			{
				// The last node is the type updated least recently. If it is not ready, newer
				// types are not checked in this pass.
				var node = this._orderedMessages.Last.Value;
				var intervalInSeconds = this.GetThresholdInSeconds(node.Message);
				var readyTimeFirstMessage = node.MostRecentMessageReceivedDate.AddSeconds(intervalInSeconds);

				// Example: an UploadFailed arrives at t=0 s and again at t=2 s. The stored time
				// becomes t=2 s, so with the 3-second threshold it is ready after t=5 s. It is
				// sent on the first pass after that with Count 2.
				if (DateTime.Now > readyTimeFirstMessage)
				{
					// Removing the type from both structures before sending lets a new message of
					// that type start a fresh aggregate.
					this._orderedMessages.RemoveLast();
					_aggregateMessages.Remove(node.Message.Type);
					_messenger.Send(node.Message);
				}
			}
		}

		private void HandleQueueItemCompleteMessage(QueueItemCompleteMessage message)
		{
			AggregateMessage aggregateMessage = null;
			// Only the completion branch keeps the returned aggregate, so only completions get a
			// FileName argument.
			if (message.Status == TransferStatus.Failed)
			{
				var messageType = this.GetAggregateMessageTypeForTransferFailure(message);
				this.AddMessage(messageType);
			}
			else if (message.Status == TransferStatus.Complete)
			{
				var messageType = this.GetAggregateMessageTypeForTransferSuccess(message);
				aggregateMessage = this.AddMessage(messageType);
			}
			else
			{
				_logger.Warn($"{LogTag} Invalid transfer status passed.");
			}

			if (aggregateMessage != null)	
			{
				// Overwritten on each completion, so the argument names the most recently
				// completed item.
				aggregateMessage.MessageArgs["FileName"] = GetItemNameFromMessage(message);
			}
		}

		private AggregateMessageType GetAggregateMessageTypeForTransferFailure(QueueItemCompleteMessage message)
		{
			switch (message.Type)
			{
				case TransferType.ExternalDownload:
					return AggregateMessageType.DownloadFailed;

				case TransferType.Upload:
					// Treat file upload conflicts that arise with a special aggregate message type
					var exceptionReason = message.Children[0].TransferQueueItem.ODataExceptionReason;
					if (exceptionReason == ExceptionReason.FileUploadConflict ||
						exceptionReason == ExceptionReason.Conflict)
					{
						return AggregateMessageType.UploadFileConflictFailed;
					}
					else
					{
						return AggregateMessageType.UploadFailed;
					}

				case TransferType.ExternalUpload:
					return AggregateMessageType.ExternalUploadFailed;

				default:
					_logger.Warn($"{LogTag} Invalid TransferType passed for failed transfer");
					break;
			}
			// An unknown transfer type falls through to the enum's default value after the warning
			// is logged.
			return (AggregateMessageType)default;
		}

		private AggregateMessageType GetAggregateMessageTypeForTransferSuccess(QueueItemCompleteMessage message)
		{
			switch (message.Type)
			{
				case TransferType.ExternalDownload:
					return AggregateMessageType.DownloadComplete;

				case TransferType.Upload:
					return AggregateMessageType.UploadComplete;

				case TransferType.ExternalUpload:
					return AggregateMessageType.ExternalUploadComplete;

				default:
					_logger.Warn($"{LogTag} Invalid TransferType passed for complete transfer");
					break;
			}

			return (AggregateMessageType)default;
		}

		private void HandleMoveFailedMessage(MoveFailedNotificationMessage message)
		{
			// The argument holds the value from the latest message of this type; earlier values
			// are overwritten.
			AddMessage(AggregateMessageType.MoveFailed).MessageArgs["MovedToRecovery"] = message.MovedToRecoveryFolder;
		}

		private void HandleRenameFailedMessage(RenameFailedNotificationMessage message)
		{
			AddMessage(AggregateMessageType.RenameFailed).MessageArgs["MovedToRecovery"] = message.MovedToRecoveryFolder;
		}

		private void HandleDeleteFailedMessage(DeleteFailedNotificationMessage message)
		{
			AddMessage(AggregateMessageType.DeleteFailed);
		}

		/// <summary>
		/// Returns the shared aggregate for the type so callers can set arguments on it.
		/// </summary>
		private AggregateMessage AddMessage(AggregateMessageType type)
		{
			lock (_aggregateMessagesLock)
			{
				if (!_aggregateMessages.ContainsKey(type))
				{
					// A new type goes to the front of the list. Its Count starts at the default
					// and is incremented to 1 below.
					var node = _orderedMessages.AddFirst(
						new AggregateMessageNode
						{
							MostRecentMessageReceivedDate = DateTime.Now,
							Message = new AggregateMessage { Type = type }
						});
					_aggregateMessages.Add(type, node);
				}
				else
				{
					// A repeated type gets a fresh timestamp and moves to the front, which
					// restarts its quiet period.
					var node = _aggregateMessages[type];
					node.Value.MostRecentMessageReceivedDate = DateTime.Now;
					_orderedMessages.Remove(node);
					_orderedMessages.AddFirst(node);
				}
				_aggregateMessages[type].Value.Message.Count++;

				return _aggregateMessages[type].Value.Message;
			}
		}

		private int GetThresholdInSeconds(AggregateMessage message)
		{
			if (message.Type == AggregateMessageType.UploadComplete)
			{
				return this.GetThresholdInSecondsForUploads();
			}

			if (message.Type == AggregateMessageType.DownloadComplete)
			{
				return this.GetThresholdInSecondsForDownloads();
			}

			return DefaultAggregationThresholdSeconds;
		}

		private int GetThresholdInSecondsForUploads()
		{
			// While uploads are pending, completion notices are held back so a batch of uploads
			// yields one aggregate. With none pending, the notice is ready on the next pass.
			if (_transfersViewModel.Value.HasPendingUploads)
			{
				return PendingTransfersAggregationThresholdSeconds;
			}

			return NoPendingTransfersAggregationThresholdSeconds;
		}

		private int GetThresholdInSecondsForDownloads()
		{
			if (_transfersViewModel.Value.HasPendingDownloads)
			{
				return PendingTransfersAggregationThresholdSeconds;
			}

			return NoPendingTransfersAggregationThresholdSeconds;
		}

		private string GetItemNameFromMessage(QueueItemCompleteMessage message)
		{
			// External downloads report the name of their root item; other transfers use the first
			// child's item.
			if(message.Children[0].TransferQueueItem is ExternalDownloadQueueItem externalDownloadQueueItem)
			{
				return externalDownloadQueueItem.RootItem.Name;
			}

			return message.Children[0].Item.Name;
		}
	}
}
