/*
 * Sends items either as an emailed share link or as an encrypted email, and reports each step to
 * analytics and the messenger. For an encrypted email, SendEncryptedEmailAsync writes the message
 * body to a local file, creates the encrypted email package on the server, and queues that file
 * for upload. HandleQueueItemComplete then tracks the upload until none remain and calls
 * UploadCompleteAsync. UploadCompleteAsync runs the stored completion action, raises SendFinished
 * and resets all state. SendShareAsync skips the upload and calls UploadCompleteAsync at once, so
 * the share request runs inside the completion action. The instance keeps its state between these
 * calls, so one send must finish before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Cbfs.Transfer;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Api.Client;
using System.Threading;
using File = MeldaRix.Api.Client.Models.File;
using ShareModel = MeldaRix.Api.Client.Models.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// Command to handle Share-by-email
    /// </summary>
    public class SendByShareEmailCommand
    {
        /// <summary>
        /// HResult values that HandleActionResult compares against an HttpRequestException to
        /// choose a certificate message the user can read.
        /// </summary>
        private const int CertificateExpiredHResult = -2147012859;
        private const int CertificateBadHostHResult = -2147012858;
        private const int CertificateSelfSignedHResult = -2147012851;

        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly ITransferQueue transferQueue;
        /// <summary>
        /// Temporary local file holding the encrypted email message text. It is deleted when
        /// creating the package fails, and it is removed after the completion action runs.
        /// </summary>
        private FileInfo eeFileInfo;

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="appService">App Service instance</param>
        /// <param name="messenger">Messenger instance</param>
        /// <param name="transferQueue">Transfer queue instance</param>
        public SendByShareEmailCommand(IAppService appService, IMessenger messenger, ITransferQueue transferQueue)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.transferQueue = transferQueue;
        }

        /// <summary>
        /// Event handler for when the Send has finished.
        /// </summary>
        public event EventHandler<SendCompletedEventArgs> SendFinished;

        /// <summary>
        /// This represents the Destination folder of a Share or an Encrypted Email.
        /// </summary>
        public Folder Destination { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this instance has zone violation.
        /// </summary>
        public bool HasZoneViolation { get; protected set; }

        /// <summary>
        /// Gets or sets the encrypted email.
        /// </summary>
        /// <value>
        /// The encrypted email.
        /// </value>
        public EncryptedEmail EncryptedEmail { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the unified share is running.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// The Share By Email Client
        /// </summary>
        public IMeldaRixClient MeldaRixClient => appService.MeldaRixClient;

        /// <summary>
        /// Reporting service for analytics.
        /// </summary>
        public IReportingService ReportingService => appService.ReportingService;

        /// <summary>
        /// object for thread lock
        /// </summary>
        protected readonly object LockObject = new object();

        /// <summary>
        /// The uploads currently being tracked.
        /// </summary>
        protected readonly Dictionary<string, TransferQueueItemTask> TrackedUploads = new Dictionary<string, TransferQueueItemTask>();

        /// <summary>
        /// The items queued for upload, by their local path.
        /// </summary>
        protected internal readonly Dictionary<MountPointPath, Item> ItemsToUpload = new Dictionary<MountPointPath, Item>();

        /// <summary>
        /// Encrypted Email item of the destination file
        /// </summary>
        private Item EncryptEmailItem { get; set; }

        /// <summary>
        /// Validate the items to be shared prior to the share call
        /// </summary>
        private bool HasUnsupportedViewOnlyFileTypes { get; set; }

        /// <summary>
        /// Boolean result of the upload task flag
        /// </summary>
        protected bool ActionFailed = false;

        /// <summary>
        /// Backing field for CurrentCompleteAction. UploadCompleteAsync invokes it once, passing
        /// whether every tracked upload succeeded.
        /// </summary>
        private Func<bool, Task> currentCompleteAction;

        /// <summary>
        /// Gets or sets the current complete action.
        /// </summary>
        /// <value>
        /// The current complete action.
        /// </value>
        protected Func<bool, Task> CurrentCompleteAction
        {
            get
            {
                return currentCompleteAction;
            }
            set
            {
                // Assignments are ignored while an upload is running, so a second send cannot
                // replace the action of the one in progress. Both senders assign the action before
                // UploadAsync sets IsRunning, so their assignment always takes effect.
                if (!IsRunning)
                {
                    currentCompleteAction = value;
                }
            }
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset()
        {
            // Returns the command to its idle state so the instance can be used for another send.
            // UploadCompleteAsync calls it as its last step.
            HasZoneViolation = false;
            IsRunning = false;
            ActionFailed = false;
            HasUnsupportedViewOnlyFileTypes = false;
            // IsRunning was cleared on the line above, so the guarded setter accepts this null.
            CurrentCompleteAction = null;
            EncryptedEmail = null;
            EncryptEmailItem = null;
            Destination = null;
            eeFileInfo = null;
            ItemsToUpload.Clear();
            TrackedUploads.Clear();
        }

        /// <summary>
        /// Checks to see if there is a problem adding the item to the list with regards to Office 365 zone
        /// </summary>
        /// <returns></returns>
        protected virtual bool CanAddExternalItem(Item item, IList<Item> items)
        {
            // ReSharper disable once ArrangeRedundantParentheses
            return (items.Count > 0) == false ||
                    CoreUtils.GetProvider(items.First()) == CoreUtils.GetProvider(item);
        }

        /// <summary>
        /// Sends the encrypted email.
        /// </summary>
        /// <param name="sendEmailInformation">The email information.</param>
        /// <param name="itemsToShare">The items to attach.</param>
        /// <param name="destination">The destination folder.</param>
        public async Task SendEncryptedEmailAsync(SendEmailInformation sendEmailInformation, IList<Item> itemsToShare, Folder destination)
        {
            // Destination must be set before AddExternalPath, because the new file record takes
            // Destination as its Parent.
            Destination = destination;
            eeFileInfo = await EncryptedEmailHelpers.CreateMessageFile(sendEmailInformation.EmailMessage);
            // Registers the message file in ItemsToUpload and sets EncryptEmailItem to its
            // provisional record. If the file does not exist, nothing is added.
            AddExternalPath(new MountPointPath(eeFileInfo.FullName), itemsToShare);

            // Creating the package needs the ExecuteModifyRequests capability. Without it,
            // EncryptedEmail stays null and the branch below ends the send.
            if (CanCreateEncryptedEmail())
            {
                await CreateEncryptedEmailAsync(sendEmailInformation);
            }

            // A null EncryptedEmail means creation was skipped or failed. The temporary file is
            // deleted and an error message is published without starting any upload.
            if (EncryptedEmail == null)
            {
                eeFileInfo.Delete();
                this.messenger.Send(new ErrorMessage(new Exception(), "Unable to create Encrypted Email"));
                return;
            }

            // From here on, uploads go to the encrypted email's own container instead of the
            // destination folder the caller passed in, because UploadAsync enqueues to
            // Destination.url.
            this.Destination = new Folder
            {
                url = this.EncryptedEmail.url,
                Id = this.EncryptedEmail.Id
            };
            lock (LockObject)
            {
                // Runs after all uploads finish. On success, EncryptEmailItem holds the record
                // built from the uploaded message file by HandleQueueItemComplete.
                CurrentCompleteAction = async (success) =>
                {
                    if (success && EncryptEmailItem != null)
                    {
                        // Each attachment is rebuilt with a URL taken from the client's alias for
                        // its Id, so the request carries alias URLs rather than the caller's item
                        // URLs.
                        var toShare = itemsToShare.Select(i =>
                                            new Item
                                            {
                                                Id = i.Id,
                                                url = this.MeldaRixClient?.Items?.GetAlias(i.Id),
                                                FileName = i.FileName
                                            }
                                      ).ToList();

                        // create the new list as the list can be changed on the UI
                        var encryptEmailItem = new Item
                        {
                            Id = EncryptEmailItem.Id,
                            url = MeldaRixClient?.Items?.GetAlias(EncryptEmailItem.Id),
                            FileName = EncryptEmailItem.FileName
                        };

                        // The check reads the live EncryptEmailItem, while the request uses the
                        // copy made just above.
                        if (CanSendEncryptedEmail(EncryptEmailItem))
                        {
                            await SendEncryptedEmailAsync(toShare, encryptEmailItem);
                        }
                    }
                    // Runs whether or not the send happened, so the temporary message file is
                    // always cleaned up after completion.
                    RemoveEncryptedEmailMessageFile();
                };
            }
            // Starts the uploads. Completion is driven later by HandleQueueItemComplete, not by
            // the return of this call.
            await UploadAsync();
        }

        /// <summary>
        /// Sends the share asynchronous.
        /// </summary>
        public async Task SendShareAsync(IList<Item> itemsToShare, SendEmailInformation sendEmailInformation, Folder parentFolder)
        {
            // A null list ends the call before any state changes, so neither a completion action
            // nor SendFinished happens.
            if (itemsToShare == null)
            {
                return;
            }
            lock (LockObject)
            {
                // The share request runs inside the completion action so it shares the completion,
                // event and reset path used by uploads.
                CurrentCompleteAction = async (success) =>
                {
                    if (success)
                    {
                        try
                        {
                            // While the request runs, ErrorMessage publications reach
                            // HandleErrorMessage. This includes those sent by HandleActionResult,
                            // so a view-only sharing error can set ActionFailed before
                            // OnSendFinished reports it.
                            messenger.Register<ErrorMessage>(this, HandleErrorMessage);
                            await SendShareInnerAsync(itemsToShare, sendEmailInformation, parentFolder);
                        }
                        finally
                        {
                            // Unregistered in finally so this handler never outlives the share
                            // request, even when the request throws.
                            messenger.Unregister<ErrorMessage>(this);
                        }
                    }
                };
            }
            // No upload is needed for a share. ItemsToUpload is usually empty here, so this calls
            // the action with true unless ActionFailed was already set.
            await UploadCompleteAsync();
        }

        /// <summary>
        /// Sends the share asynchronous.
        /// </summary>
        [Interceptor]
        private async Task SendShareInnerAsync(IList<Item> itemsToShare, SendEmailInformation sendEmailInformation, Folder parentFolder)
        {
            // Records a breadcrumb, then starts the start event and timing only when default
            // timings are enabled. The same flag gates the finish events later.
            appService.ReportingService.LeaveBreadcrumb(SendItemsBreadcrumb.ViaMeldaRix.Breadcrumb);
            if (MeldaRixAnalyticsService.UseDefaultTimings)
            {
                ReportingService.SendEvent(EventAction.GetShareByMeldaRixStart(itemsToShare));
                ReportingService.StartTiming(EventTiming.GetShareByMeldaRixTiming(EventResult.Done));
            }

            // Stream IDs are used only when link-to-latest is in effect and every item has one. If
            // a single item lacks a StreamID, all items fall back to their Ids.
            var canLinkToLatestStreamId = sendEmailInformation.ShareOptions.EffectiveLinkToLatest && itemsToShare.All(x => x.StreamID != null);

            // Null options become defaults: -1 for ExpirationDays and MaxDownloads, and false for
            // the boolean flags. Contacts with an empty email are dropped from Emails.
            var shareSendParams = new ShareSendParams
            {
                CcSender = sendEmailInformation.ShareOptions.SendMeACopy ?? false,
                Emails = sendEmailInformation.Contacts.Where(x => !string.IsNullOrEmpty(x.Contact.Email)).Select(x => x.Contact.Email).ToList(),
                Subject = sendEmailInformation.EmailSubject,
                Body = sendEmailInformation.EmailMessage,
                ExpirationDays = sendEmailInformation.ShareOptions.ExpirationDays ?? -1,
                NotifyOnDownload = sendEmailInformation.ShareOptions.NotifyMeOnDownload ?? false,
                RequireLogin = sendEmailInformation.ShareOptions.RequireRecipientLogin ?? false,
                Items = itemsToShare.Select(x => canLinkToLatestStreamId ? x.StreamID : x.Id).ToList(),
                ShareAccessRight = sendEmailInformation.ShareOptions.ShareAccessRight,
                IsViewOnly = sendEmailInformation.ShareOptions.ShareAccessRight?.IsViewOnly == true,
                RequireUserInfo = false,
                SendAnon = false,
                MaxDownloads = sendEmailInformation.ShareOptions.MaxDownloads ?? -1,
                UsesStreamIDs = canLinkToLatestStreamId
            };

            var sendCommandFailed = false;
            // The flag is set to true before the request and back to false only after it returns.
            // If the request throws, the flag stays true and the error timing below runs.
            await SafeActionExecuteAsync(async () =>
            {
                sendCommandFailed = true;
                await (await GetSendShareQuery(shareSendParams, itemsToShare, parentFolder)).ExecuteAsync(CancellationToken.None);
                sendCommandFailed = false;
                if (MeldaRixAnalyticsService.UseDefaultTimings)
                {
                    appService.ReportingService.SendEvent(EventAction.GetShareRecipients(shareSendParams.Emails.Count()));
                    appService.ReportingService.StopAndSendTiming(EventTiming.GetShareByMeldaRixTiming(EventResult.Done));
                    appService.ReportingService.SendEvent(EventAction.GetShareByMeldaRixFinish(EventResult.Done));
                }
                // Published only after the request succeeds. A Snapshot of the items is sent
                // rather than the caller's list.
                this.messenger.Send(new SendItemsCompleteMessage(itemsToShare.Snapshot(), true));
            }, SendItemsBreadcrumb.ViaMeldaRix);

            // The error events go out only when the timing was still running. A null from
            // StopAndSendTiming means a finish was already reported.
            if (sendCommandFailed && MeldaRixAnalyticsService.UseDefaultTimings)
            {
                // if ending the timing did not return a time, then we already sent a 'timing finished' message,
                // meaning we don't need to do anything here. Only send when timing was actually still happening.
                if (ReportingService.StopAndSendTiming(EventTiming.GetShareByMeldaRixTiming(EventResult.Error)).HasValue)
                {
                    ReportingService.SendEvent(EventAction.GetShareByMeldaRixFinish(EventResult.Error));
                }
            }
        }

        /// <summary>
        /// Gets the send share query.
        /// </summary>
        /// <param name="shareSendParams">Params for the send share command</param>
        /// <param name="items">Items to Share</param>
        /// <param name="parFolder">Destination Folder </param>
        /// <returns>IQuery<Share></returns>
        [Interceptor]
        protected async Task<IQuery<ShareModel>> GetSendShareQuery(ShareSendParams shareSendParams, IList<Item> items, Folder parFolder)
        {
            // When the items' parent has a redirection, the send query is sent against that base
            // URI instead of the client's default.
            var query = appService.MeldaRixClient.Shares.CreateSend(shareSendParams);
            var parentUri = await GetParentUriAsync(items, parFolder);
            if (parentUri != null)
            {
                query.WithBaseUri(parentUri);
            }
            return query;
        }

        /// <summary>
        /// Gets the parent URI.
        /// </summary>
        /// <param name="items">Items To Share</param>
        /// <param name="parFolder">Parent Folder Instance</param>
        /// <returns>Task<Uri>.</returns>
        [Interceptor]
        protected async Task<Uri> GetParentUriAsync(IList<Item> items, Folder parFolder)
        {
            // The first item's parent is used if it is a Folder. Otherwise the folder passed in is
            // used. An empty list also falls back to the passed folder.
            var parentFolder = items.FirstOrDefault()?.Parent as Folder ?? parFolder;
            if (parentFolder.HasRemoteChildren.GetValueOrDefault())
            {
                // For a folder with remote children that has no Redirection loaded, the folder is
                // fetched again with Redirection expanded before it is read.
                if (parentFolder.Redirection == null)
                {
                    parentFolder = await appService.MeldaRixClient.Items.Get(parentFolder.GetObjectUri(true), false)
                                                    .Expand("Redirection")
                                                    .ExecuteAsync(CancellationToken.None) as Folder;
                }
                // Falls back to the folder's own url when no redirection exists, so the result is
                // never a redirection-only lookup failure.
                return parentFolder.Redirection?.Uri ?? parentFolder.url;
            }
            return parentFolder.url;
        }

        /// <summary>
        /// Uploads the async.
        /// </summary>
        protected async Task UploadAsync()
        {
            // A second call during a run returns at once, without a second registration or second
            // set of uploads.
            if (IsRunning)
            {
                // already running.
                return;
            }
            lock (LockObject)
            {
                IsRunning = true;
            }
            ActionFailed = false;
            // With nothing to upload, completion runs straight away with ActionFailed false, so
            // the completion action receives true.
            if (ItemsToUpload.Count == 0)
            {
                await UploadCompleteAsync();
                return;
            }

            // Unregistering first keeps exactly one QueueItemCompleteMessage handler per instance,
            // even across repeated runs.
            messenger.Unregister<QueueItemCompleteMessage>(this);
            messenger.Register<QueueItemCompleteMessage>(this, HandleQueueItemComplete);

            var currentTasks = new List<TransferQueueItemTask>();
            // Send Email need a new baseurl
            foreach (var path in ItemsToUpload.Keys)
            {
                // Each queued path is uploaded to Destination.url. For an encrypted email that is
                // the package container set in SendEncryptedEmailAsync.
                TransferQueueItemTask currentTask = this.transferQueue.EnqueueExternalUpload(path, Destination.url);
                currentTasks.Add(currentTask);
            }

            // Uploads are keyed by their transfer queue item Id, which HandleQueueItemComplete
            // matches against the children of each completion message.
            TrackedUploads.Clear();
            TrackedUploads.AddRange(currentTasks.Select(t => new KeyValuePair<string, TransferQueueItemTask>(t.TransferQueueItem.Id, t)));

            // The tasks are awaited one after another, but they were all enqueued above, so the
            // queue may process them concurrently.
            foreach (TransferQueueItemTask task in currentTasks)
            {
                await task;
            }
        }

        /// <summary>
        /// Resets the state
        /// </summary>
        protected void ResetFlags()
        {
            this.IsRunning = false;
        }

        /// <summary>
        /// Frees up resources, and calls the final complete action.
        /// </summary>
        protected async Task UploadCompleteAsync()
        {
            // IsRunning is cleared first so the completion action and Reset can assign
            // CurrentCompleteAction through its guarded setter.
            ResetFlags();
            messenger.Unregister<QueueItemCompleteMessage>(this);
            // The action gets true only if no tracked upload failed and no view-only error was
            // recorded.
            if (CurrentCompleteAction != null)
            {
                await CurrentCompleteAction(!ActionFailed);
            }
            // SendFinished is raised after the action, so any failure flags the action sets are
            // included in the event arguments.
            OnSendFinished();
            // Reset clears the completion action, destination and tracked uploads, leaving the
            // instance ready for the next send.
            Reset();
        }

        /// <summary>
        /// Called when [send finished].
        /// </summary>
        protected void OnSendFinished()
        {
            this.SendFinished?.Invoke(this, new SendCompletedEventArgs { SendFailed = ActionFailed, IsViewOnlyUnsupportedException = HasUnsupportedViewOnlyFileTypes });
        }

        /// <summary>
        /// Handles transfer completion messages while uploads are tracked. Child entries are
        /// matched by queue item Id, and each match is removed whether it succeeded or failed.
        /// </summary>
        private void HandleQueueItemComplete(QueueItemCompleteMessage msg)
        {
            lock (LockObject)
            {
                // Download and other non-upload messages are ignored, and the empty-count check
                // below is skipped for them.
                if (msg.Type.IsUpload() == false)
                {
                    return;
                }

                Dictionary<string, TransferQueueItemTask> trackedUploads = this.TrackedUploads;
                if (trackedUploads != null && msg.Children != null)
                {
                    foreach (TransferStatusMessage child in msg.Children)
                    {
                        if (trackedUploads.ContainsKey(child.TransferQueueItem.Id))
                        {
                            this.TrackedUploads.Remove(child.TransferQueueItem.Id);

                            // The parent message's Status decides the outcome for every matched
                            // child in that message. A completed upload replaces EncryptEmailItem
                            // with a record of the uploaded file.
                            if (msg.Status == TransferStatus.Complete)
                            {
                                // Tracked uploads are always created by EnqueueExternalUpload, and
                                // the cast relies on their queue items being
                                // ExternalUploadQueueItem.
                                File file = ((ExternalUploadQueueItem)child.TransferQueueItem).UploadedFile;
                                var localFile = CreateFileFromUploadedItem(Destination, file);
                                EncryptEmailItem = localFile;
                            }
                            else
                            {
                                ActionFailed = true;
                            }
                        }
                    }
                }
            }

            // The last removal from TrackedUploads triggers completion. The call is not awaited,
            // so the handler returns while completion runs.
            if (TrackedUploads.Count == 0)
            {
                UploadCompleteAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates a new Item from parent and uploaded item
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="upload"></param>
        /// <returns></returns>
        private LocalFile CreateFileFromUploadedItem(Item parent, File upload)
        {
            // Builds the record from the parent's object URI by replacing every occurrence of the
            // parent Id with the uploaded Id. For example, a URI ending in Items(p1) with parent
            // Id p1 and upload Id u7 becomes one ending in Items(u7).
            return new LocalFile
            {
                Id = upload.Id,
                Name = upload.Name.ToString(),
                FileName = upload.FileName.ToString(),
                url = new Uri(parent.GetObjectUri(false).ToString().Replace(parent.Id, upload.Id))
            };
        }

        /// <summary>
        /// Removes the encrypted email message file.
        /// </summary>
        private void RemoveEncryptedEmailMessageFile()
        {
            // Also drops the file's entry from ItemsToUpload, matching on a MountPointPath built
            // from the same full name used when it was added.
            if (eeFileInfo != null)
            {
                try
                {
                    ItemsToUpload.Remove(new MountPointPath(eeFileInfo.FullName));

                    if (eeFileInfo.Exists)
                    {
                        eeFileInfo.Delete();
                    }
                }
                finally
                {
                    // Cleared in finally so a failed delete still leaves no reference to the file,
                    // and a second call does nothing.
                    this.eeFileInfo = null;
                }
            }
        }

        /// <summary>
        /// Sending needs a created package with a URL, an uploaded message item, and the
        /// ExecuteModifyRequests capability.
        /// </summary>
        private bool CanSendEncryptedEmail(Item encryptEmailItem)
        {
            return EncryptedEmail != null
                && EncryptedEmail.url != null
                && encryptEmailItem != null
                && this.appService.ConnectionService.ConnectionCapabilities.HasFlag(ConnectionCapability.ExecuteModifyRequests);
        }

        /// <summary>
        /// Checks the connection to see if we can create the Encrypted Email package.
        /// </summary>
        /// <returns><c>true</c> if we can create the Encrypted Email package, otherwise <c>false</c>.</returns>
        public bool CanCreateEncryptedEmail()
        {
            return this.appService.ConnectionService.ConnectionCapabilities.HasFlag(ConnectionCapability.ExecuteModifyRequests);
        }

        /// <summary>
        /// Sends the uploaded message item with the attachments to the encrypted email package's
        /// URL. It uses the same failed-flag and timing pattern as the share send.
        /// </summary>
        [Interceptor]
        private async Task SendEncryptedEmailAsync(IList<Item> toShare, Item encryptEmailItem)
        {
            appService.ReportingService.LeaveBreadcrumb(SendItemsBreadcrumb.EncryptedEmail.Breadcrumb);
            var sendEncryptedEmailCommandFailed = false;
            if (MeldaRixAnalyticsService.UseDefaultTimings)
            {
                ReportingService.SendEvent(EventAction.GetShareByEncryptedEmailStart(toShare));
                ReportingService.StartTiming(EventTiming.GetShareByEncryptedEmailTiming(EventResult.Done));
            }

            var sendParams = new EncryptedEmailSendParams
            {
                Message = encryptEmailItem,
                Attachments = toShare
            };
            await SafeActionExecuteAsync(async () =>
            {
                sendEncryptedEmailCommandFailed = true;
                // The query comes from the internal client. The flag clears only after the request
                // finishes without throwing.
                await GetSendEncryptedEmailQuery(EncryptedEmail.url, sendParams)?.ExecuteAsync(CancellationToken.None);
                sendEncryptedEmailCommandFailed = false;
                if (MeldaRixAnalyticsService.UseDefaultTimings)
                {
                    appService.ReportingService.StopAndSendTiming(EventTiming.GetShareByEncryptedEmailTiming(EventResult.Done));
                    appService.ReportingService.SendEvent(EventAction.GetShareByEncryptedEmailFinish(EventResult.Done));
                }
                // Published only after a successful send. Failures are reported through
                // HandleActionResult instead.
                messenger.Send(new SendEncryptedEmailCompleteMessage());
            }, SendItemsBreadcrumb.EncryptedEmail);

            if (sendEncryptedEmailCommandFailed && MeldaRixAnalyticsService.UseDefaultTimings)
            {
                // if ending the timing did not return a time, then we already sent a 'timing finished' message,
                // meaning we don't need to do anything here. Only send when timing was actually still happening.
                if (ReportingService.StopAndSendTiming(EventTiming.GetShareByEncryptedEmailTiming(EventResult.Error)).HasValue)
                {
                    ReportingService.SendEvent(EventAction.GetShareByEncryptedEmailFinish(EventResult.Error));
                }
            }
        }

        /// <summary>
        /// Creates the encrypted email package on the server and stores the result in
        /// EncryptedEmail, which SendEncryptedEmailAsync checks to decide whether to continue.
        /// </summary>
        [Interceptor]
        protected virtual async Task CreateEncryptedEmailAsync(SendEmailInformation sendEmailInformation)
        {
            var createEncryptedEmailCommandFailed = false;
            appService.ReportingService.LeaveBreadcrumb(SendItemsBreadcrumb.EncryptedEmail.Breadcrumb);
            if (MeldaRixAnalyticsService.UseDefaultTimings)
            {
                appService.ReportingService.SendEvent(EventAction.GetCreateEncryptedEmailStart());
                appService.ReportingService.StartTiming(EventTiming.GetCreateEncryptedEmailTiming(EventResult.Done));
            }

            // Recipients with blank or whitespace-only emails are dropped. RequireUserInfo is the
            // inverse of RequireLogin and stays null when RequireLogin is null. For example,
            // RequireRecipientLogin true gives RequireLogin true and RequireUserInfo false.
            var createParams = new EncryptedEmailCreateParams
            {
                ToRecipients = sendEmailInformation.Contacts.Where(c => !string.IsNullOrWhiteSpace(c.Contact.Email))
                                    .Select(c => new Principal()
                                    {
                                        Email = c.Contact.Email
                                    }).ToList(),
                Subject = sendEmailInformation.EmailSubject,
                ExpirationDays = sendEmailInformation.ShareOptions.ExpirationDays,
                NotifyOnUse = sendEmailInformation.ShareOptions.NotifyMeOnDownload,
                SendSeparateActivation = false,
                RequireLogin = sendEmailInformation.ShareOptions.RequireRecipientLogin,
                RequireUserInfo = sendEmailInformation.ShareOptions.RequireRecipientLogin == null
                    ? (bool?)null : !sendEmailInformation.ShareOptions.RequireRecipientLogin.Value
            };

            await SafeActionExecuteAsync(async () =>
            {
                createEncryptedEmailCommandFailed = true;
                var result = await GetCreateEncryptedEmailQuery(createParams)?.ExecuteAsync(CancellationToken.None);
                EncryptedEmail = result;
                // A null result counts as a failure even though no exception was thrown. The Done
                // events below are still sent when timings are on, and the completion message is
                // published with the null value.
                createEncryptedEmailCommandFailed = EncryptedEmail == null;
                if (MeldaRixAnalyticsService.UseDefaultTimings)
                {
                    appService.ReportingService.SendEvent(EventAction.GetShareRecipients(createParams.ToRecipients.Count()));
                    appService.ReportingService.StopAndSendTiming(EventTiming.GetCreateEncryptedEmailTiming(EventResult.Done));
                    appService.ReportingService.SendEvent(EventAction.GetCreateEncryptedEmailFinish(EventResult.Done));
                }
                messenger.Send(new CreateEncryptedEmailCompleteMessage(EncryptedEmail));
                return;
            }, SendItemsBreadcrumb.EncryptedEmail);

            // The error events are sent only if the Done timing above was not already stopped, for
            // instance when the query threw before reaching it.
            if (createEncryptedEmailCommandFailed && MeldaRixAnalyticsService.UseDefaultTimings)
            {
                // if ending the timing did not return a time, then we already sent a 'timing finished' message,
                // meaning we don't need to do anything here. Only send when timing was actually still happening.
                if (appService.ReportingService.StopAndSendTiming(EventTiming.GetCreateEncryptedEmailTiming(EventResult.Error)).HasValue)
                {
                    appService.ReportingService.SendEvent(EventAction.GetCreateEncryptedEmailFinish(EventResult.Error));
                }
            }
        }

        [Interceptor]
        protected IQuery<EncryptedEmail> GetCreateEncryptedEmailQuery(EncryptedEmailCreateParams createParams)
        {
            // Returns null when the client does not implement IInternalMeldaRixClient.
            IInternalMeldaRixClient client = this.appService.MeldaRixClient as IInternalMeldaRixClient;
            return client?.EncryptedEmails.Create(createParams);
        }

        /// <summary>
        /// Like the create query, this returns null when the client is not an
        /// IInternalMeldaRixClient.
        /// </summary>
        [Interceptor]
        protected IQuery GetSendEncryptedEmailQuery(Uri url, EncryptedEmailSendParams sendParams)
        {
            IInternalMeldaRixClient client = this.appService.MeldaRixClient as IInternalMeldaRixClient;
            return client?.EncryptedEmails.Send(url, sendParams);
        }

        /// <summary>
        /// Adds an external path to the ItemsToUpload list
        /// </summary>
        /// <param name="path"></param>
        /// <param name="items"></param>
        /// <param name="filenameToUse">Forced Filename</param>
        private void AddExternalPath(MountPointPath path, IList<Item> items, string filenameToUse = null)
        {
            // Only files that exist on disk are registered. A missing path leaves ItemsToUpload,
            // EncryptEmailItem and HasZoneViolation unchanged.
            FileInfo fileInfo = new FileInfo(path.ToString());

            if (fileInfo.Exists)
            {
                File newFile = new File
                {
                    Parent = Destination,
                    FileName = filenameToUse ?? fileInfo.Name,
                    Name = filenameToUse ?? fileInfo.Name,
                    FileSizeBytes = fileInfo.Length,
                    url = MeldaRixClient.Items.GetAlias(Guid.NewGuid().ToString()) // Send Email need urls with 32 hex encoded doc guids.
                };

                // The file is accepted when the list is empty or its provider matches the provider
                // of the list's first item. Otherwise HasZoneViolation is set and the file is not
                // queued.
                if (CanAddExternalItem(newFile, items))
                {
                    HasZoneViolation = false;
                    EncryptEmailItem = newFile;
                    // Dictionary.Add throws if the same path is already registered, so each path
                    // can be added only once per run.
                    ItemsToUpload.Add(path, newFile);
                }
                else
                {
                    HasZoneViolation = true;
                }
            }
        }

        #region exceptionHandling

        /// <summary>
        /// Wraps a call with the handling method for full analytics coverage
        /// </summary>
        /// <param name="actionToExecute">The action to wrap</param>
        /// <param name="breadcrumbBase">The breadcrumb instance</param>
        public async Task<bool> SafeActionExecuteAsync(Func<Task> actionToExecute, BreadcrumbBase breadcrumbBase)
        {
            // Every exception from the action is caught and reported with suppression off. The
            // caller learns the outcome only from the returned bool.
            try
            {
                await actionToExecute();
                return true;
            }
            catch (Exception actionException)
            {
                HandleActionResult(actionException, breadcrumbBase, false);
                return false;
            }
        }

        /// <summary>
        /// Handles a callback from the web communications and decides what to report to analytics,
        /// user message service and logging service
        /// </summary>
        /// <param name="actionException">The exception that was thrown</param>
        /// <param name="breadcrumbBase">The breadcrumb instance</param>
        /// <param name="suppressException">Indicate whether to send an error message from this exception</param>
        protected void HandleActionResult(Exception actionException, BreadcrumbBase breadcrumbBase, bool suppressException = false)
        {
            // A null exception, or a suppressed one, produces no logging, reporting or message.
            if (actionException == null || suppressException)
            {
                return;
            }

            // Non-ignorable exceptions go to the reporting service, and ignorable ones are only
            // logged. In both cases the method continues to the cancellation check.
            if (actionException.IsIgnorableException() == false)
            {
                appService.ReportingService.HandledException(actionException);
            }
            else
            {
                appService.LoggingService.Error(actionException);
            }

            // Cancelled tasks are logged or reported above, but no error message is shown to the
            // user.
            if (actionException is TaskCanceledException)
            {
                return;
            }

            Exception finalException = null;

            HttpRequestException httpRequestException = actionException as HttpRequestException;

            if (httpRequestException != null)
            {
                // When the HResult matches one of the certificate codes, the user sees a specific
                // certificate message and the breadcrumb wrapping below is skipped.
                switch (httpRequestException.HResult)
                {
                    case CertificateExpiredHResult:
                        finalException = new UserDisplayableException(ViewModelResources.Current.CertificateExpired);
                        break;
                    case CertificateBadHostHResult:
                        finalException = new UserDisplayableException(ViewModelResources.Current.CertificateBadHost);
                        break;
                    case CertificateSelfSignedHResult:
                        finalException = new UserDisplayableException(ViewModelResources.Current.CertificateSelfSigned);
                        break;
                }
            }

            // Any other exception is wrapped by the breadcrumb, or passed through unchanged when
            // there is no breadcrumb.
            if (finalException == null)
            {
                finalException = breadcrumbBase == null ? actionException : breadcrumbBase.ToException(actionException);
            }

            var reason = breadcrumbBase == null ? "" : breadcrumbBase.Breadcrumb;

            // Published on the messenger. During a share send, HandleErrorMessage receives it and
            // checks it for a view-only sharing error.
            messenger.Send(new ErrorMessage(finalException, reason));
        }

        /// <summary>
        /// Handles the error message coming from the client proxy.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        private void HandleErrorMessage(ErrorMessage errorMessage)
        {
            // Only a view-only sharing error carried as an ODataException inner exception sets
            // these flags. Both flags then appear in the SendFinished arguments after the share
            // completes.
            if ((errorMessage?.Exception?.InnerException as ODataException).IsViewOnlySharingException())
            {
                HasUnsupportedViewOnlyFileTypes = true;
                ActionFailed = true;
            }
        }

        #endregion
    }
}
