/*
 * Uploads local files and then runs one of three actions on the uploaded and selected items:
 * sending a share, generating a link, or creating a workflow, with an encrypted email path for
 * sending. Each command stores a callback in CurrentCompleteAction under LockObject and then calls
 * UploadAsync. When the upload ends, UploadComplete passes the upload's success to that callback
 * and then resets or restores the view. InnerLoadAsync resolves a WindowsSendItemsViewModel by Key
 * to hold the recipients and items. Its events and selection changes update validation flags, and
 * the PropertyChanged switch turns those flags into CanExecute refreshes; Reset unhooks and
 * unregisters that child again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Xamarin;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Helpers;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Capabilities;
using MeldaRix.Client.Cs.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Extensions;
using MeldaRix.Client.ViewModels.Filters;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SendExternalFilesViewModel : UploadExternalFilesViewModel
    {
        /// <summary>
        /// Local message file for an encrypted email send, created in SendEncryptedEmail;
        /// RemoveEncryptedEmailMessageFile deletes the file and sets this back to null.
        /// </summary>
        private FileInfo eeFileInfo;
        private readonly IViewModelService vmService;
        private readonly ICapabilityService capabilityService;
        /// <summary>
        /// Child view model holding recipients, items and the server-side commands; null before
        /// InnerLoadAsync and after Reset's UI callback, so most members check it for null first.
        /// </summary>
        private WindowsSendItemsViewModel sendItemsViewModel;
        private bool hasInvalidAddress;
        private bool hasInvalidDistributionGroup;
        private bool hasFileBox;
        private bool hasUnsupportedViewOnlyFileTypes;
        /// <summary>
        /// When true at the end of UploadComplete, the view is restored to its initial state
        /// instead of being reset, and the flag is cleared.
        /// </summary>
        private bool currentCompleteActionFailed;
        /// <summary>
        /// A non-null value switches the dialog into workflow mode, as read by IsWorkflow.
        /// </summary>
        private WorkflowOptionsViewModel workflowOptions;

        public SendExternalFilesViewModel(
            IAppService appService,
            IMessenger messenger,
            ITransferQueue transferQueue,
            IViewModelService vmService,
            IUIDispatcherService dispatcherService, 
            ICapabilityService capabilityService,
            IInternalActionService internalActionService,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, transferQueue, internalActionService, identityService)
        {
            // Each case refreshes the commands whose CanExecute reads that property; for example,
            // HasInvalidDistributionGroup is read only by CanExecuteSendCommand, so only
            // SendCommand is refreshed. The null-conditional calls cover events raised before the
            // commands are assigned below.
            this.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case "IsLoaded":
                        this.SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "IsFrozen":
                        SendCommand?.RaiseCanExecuteChanged();
                        GenerateLinkCommand?.RaiseCanExecuteChanged();
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    case "IsBusy":
                        SendCommand?.RaiseCanExecuteChanged();
                        GenerateLinkCommand?.RaiseCanExecuteChanged();
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    // All three CanExecute methods test the child for null and IsLoaded, so
                    // replacing it affects every command.
                    case "SendItemsViewModel":
                        SendCommand?.RaiseCanExecuteChanged();
                        GenerateLinkCommand?.RaiseCanExecuteChanged();
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    case "HasInvalidAddress":
                        SendCommand?.RaiseCanExecuteChanged();
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    case "HasInvalidDistributionGroup":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case "HasEncryptedEmailViolation":
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    // The setter also raises "IsWorkflow", which has no case here; only
                    // StartWorkflowCommand reads WorkflowOptions.
                    case "WorkflowOptions":
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };

            this.vmService = vmService;
            this.capabilityService = capabilityService;
            this.SendCommand = new RelayCommand(this.ExecuteSendCommand, this.CanExecuteSendCommand);
            this.GenerateLinkCommand = new RelayCommand(this.ExecuteGenerateLinkCommand, this.CanExecuteGenerateLinkCommand);
            this.StartWorkflowCommand = new RelayCommand(this.ExecuteStartWorkflowCommand, this.CanExecuteStartWorkflowCommand);
            // Selection changes are mirrored into the child's Items; Reset removes this
            // subscription.
            this.selectedItems.CollectionChanged += this.SelectedItems_CollectionChanged;
        }

        public WindowsSendItemsViewModel SendItemsViewModel
        {
            get { return this.sendItemsViewModel; }
            private set
            {
                if (this.sendItemsViewModel != value)
                {
                    this.sendItemsViewModel = value;
                    // ReSharper disable once ExplicitCallerInfoArgument
                    this.OnPropertyChanged("SendItemsViewModel");
                }
            }
        }

        /// <summary>
        /// Publicly settable; when true, both SendCommand and StartWorkflowCommand are disabled.
        /// </summary>
        public bool HasInvalidAddress
        {
            get { return this.hasInvalidAddress; }
            set
            {
                if (this.hasInvalidAddress != value)
                {
                    this.hasInvalidAddress = value;
                    // ReSharper disable once ExplicitCallerInfoArgument
                    this.OnPropertyChanged("HasInvalidAddress");
                }
            }
        }

        /// <summary>
        /// Written only by ValidateRecipients.
        /// </summary>
        public bool HasInvalidDistributionGroup
        {
            get { return this.hasInvalidDistributionGroup; }
            private set
            {
                if (this.hasInvalidDistributionGroup != value)
                {
                    this.hasInvalidDistributionGroup = value;
                    // ReSharper disable once ExplicitCallerInfoArgument
                    this.OnPropertyChanged("HasInvalidDistributionGroup");
                }
            }
        }

        /// <summary>
        /// Set in InnerLoadAsync from the CanUseFileBox role, and read by IsValidDrop to accept
        /// external file drops.
        /// </summary>
        public bool HasFileBox
        {
            get { return this.hasFileBox; }
            set
            {
                if (this.hasFileBox != value)
                {
                    this.hasFileBox = value;
                    // ReSharper disable once ExplicitCallerInfoArgument
                    this.OnPropertyChanged("HasFileBox");
                }
            }
        }

        /// <summary>
        /// Set by HandleErrorMessage when sharing fails for view-only file types; UploadComplete
        /// then restores the initial state. Cleared when a completion callback re-adds items or the
        /// selection becomes empty.
        /// </summary>
        public bool HasUnsupportedViewOnlyFileTypes
        {
            get { return this.hasUnsupportedViewOnlyFileTypes; }
            set
            {
                if (this.hasUnsupportedViewOnlyFileTypes != value)
                {
                    this.hasUnsupportedViewOnlyFileTypes = value;
                    // ReSharper disable once ExplicitCallerInfoArgument
                    this.OnPropertyChanged("HasUnsupportedViewOnlyFileTypes");
                }
            }
        }

        public bool CurrentCompleteActionFailed
        {
            get { return this.currentCompleteActionFailed; }
            set
            {
                if (this.currentCompleteActionFailed != value)
                {
                    this.currentCompleteActionFailed = value;
                    // ReSharper disable once ExplicitCallerInfoArgument
                    this.OnPropertyChanged("CurrentCompleteActionFailed");
                }
            }
        }

        /// <summary>
        /// IsWorkflow is derived from this value, so the setter raises both names.
        /// </summary>
        public WorkflowOptionsViewModel WorkflowOptions
        {
            get { return this.workflowOptions; }
            set
            {
                if (this.workflowOptions != value)
                {
                    this.workflowOptions = value;

                    // ReSharper disable once ExplicitCallerInfoArgument
                    this.OnPropertyChanged("IsWorkflow");
                    // ReSharper disable once ExplicitCallerInfoArgument
                    this.OnPropertyChanged("WorkflowOptions");
                }
            }
        }

        /// <summary>
        /// Used by GetContactList to drop distribution groups from the suggestions.
        /// </summary>
        private bool IsWorkflow => this.WorkflowOptions != null;

        /// <summary>
        /// A null Roles list gives a null result, which is not equal to true, so a user without a
        /// role list can still use the address book; only a list containing Client blocks it.
        /// </summary>
        public bool CanAccessAddressBook => IdentityService.AppUser.Roles?.Contains(UserRole.Client) != true;

        /// <summary>
        /// The selection handler is removed before base.Reset, so any selection changes made during
        /// the reset are not copied into the child that is being torn down.
        /// </summary>
        public override void Reset()
        {
            this.selectedItems.CollectionChanged -= this.SelectedItems_CollectionChanged;
            base.Reset();
            this.RemoveEncryptedEmailMessageFile();
            this.CurrentCompleteActionFailed = false;
            // Runs at once on the UI thread and is queued otherwise, so SendItemsViewModel may
            // still be non-null right after Reset returns.
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (this.SendItemsViewModel != null)
                {
                    this.SendItemsViewModel.SendCommand.CanExecuteChanged -= this.SendCommand_CanExecuteChanged;
                    this.SendItemsViewModel.Contacts.CollectionChanged -= this.Contacts_CollectionChanged;

                    // The child was resolved under this same Key in InnerLoadAsync, so the Key is
                    // required to unregister it.
                    Constraint.NotNull(Key, nameof(Key));

                    this.vmService.Unregister<SendItemsViewModel>(this.Key);

                    this.SendItemsViewModel.Reset();
                    this.SendItemsViewModel = null;
                }
            });
        }

        /// <summary>
        /// Unlike Reset, this keeps the child and its event subscriptions and clears only data. It
        /// assumes SendItemsViewModel is already loaded. The child's Reset may be queued, but
        /// EncryptedEmailMessageItem is cleared straight away.
        /// </summary>
        public void ResetData()
        {
            base.Reset();
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.SendItemsViewModel.Reset();
            });
            this.SendItemsViewModel.EncryptedEmailMessageItem = null;
            this.HasUnsupportedViewOnlyFileTypes = false;
            this.RemoveEncryptedEmailMessageFile();
            this.CurrentCompleteActionFailed = false;
        }

        /// <summary>
        /// Returns null when the child is missing, the address book is blocked, or the child's
        /// filter returns null. Otherwise each suggestion gets IsAdded set when its ViewModelId
        /// matches a To or Cc contact. In encrypted email or workflow mode, distribution groups are
        /// left out, so [alice, groupX] becomes [alice].
        /// </summary>
        public async Task<IEnumerable<ContactViewModel>> GetContactList(string partialName)
        {
            if (this.SendItemsViewModel == null || !this.CanAccessAddressBook)
            {
                return null;
            }
            else
            {
                var contactList = await this.SendItemsViewModel.FilterContacts(partialName);
                if (contactList == null)
                {
                    return null;
                }

                foreach (var vm in contactList)
                {
                    if (this.SendItemsViewModel.Contacts.Any((contact) => contact.ViewModelId() == vm.ViewModelId()) ||
                        this.SendItemsViewModel.CcContacts.Any((contact) => contact.ViewModelId() == vm.ViewModelId()))
                    {
                        vm.IsAdded = true;
                    }
                    else
                    {
                        vm.IsAdded = false;
                    }
                } 

                return IsEncryptedEmail || IsWorkflow ? contactList.Where(c => !c.Contact.IsDistributionGroup()) : contactList;
            }
        }

        /// <summary>
        /// The link is not generated here. The callback is prepared and the upload starts; the link
        /// is created from UploadComplete once uploaded files have server items.
        /// </summary>
        public async Task GenerateLinkAsync()
        {
            lock (this.LockObject)
            {
                // The complete action is set under LockObject before the upload starts, so
                // UploadComplete sees it when the upload ends. Items are rebuilt from
                // MeldaRixItems because uploaded files only have server items after the upload.
                this.CurrentCompleteAction = async success =>
                {
                    // Items are cleared even when the upload failed, so a failed upload never
                    // leaves stale items in the child.
                    this.SendItemsViewModel.Items.Clear();

                    if (success)
                    {
                        try
                        {
                            // The ErrorMessage subscription lasts only while the child's command
                            // runs, so a view-only sharing error raised during it sets
                            // HasUnsupportedViewOnlyFileTypes; finally removes the subscription
                            // even if the command throws.
                            this.MessengerInstance.Register<ErrorMessage>(this, this.HandleErrorMessage);

                            this.SendItemsViewModel.Items.AddRange(this.MeldaRixItems);
                            this.HasUnsupportedViewOnlyFileTypes = false;

                            await this.SendItemsViewModel.GenerateLinkCommand.ExecuteAsync();
                        }
                        finally
                        {
                            this.MessengerInstance.Unregister<ErrorMessage>(this);
                        }
                    }
                };
            }

            await this.UploadAsync();
        }

        /// <summary>
        /// External file drops the base rejects are still accepted when the user has the file box
        /// role and the drop has at least one external path.
        /// </summary>
        public override bool IsValidDrop(DragEventArgs e)
        {
            if (base.IsValidDrop(e))
            {
                return true;
            }

            return this.HasFileBox && e.IsValidExternalFileSource() && !e.Data.GetExternalFilePaths(false).IsNullOrEmpty();
        }

        /// <summary>
        /// The inner exception is cast with "as", so a null message, a null exception or a
        /// non-OData inner exception passes null to IsViewOnlySharingException. A match also sets
        /// actionFailed, which stops UploadComplete from calling Reset.
        /// </summary>
        public void HandleErrorMessage(ErrorMessage errorMessage)
        {
            if ((errorMessage?.Exception?.InnerException as ODataException).IsViewOnlySharingException())
            {
                this.HasUnsupportedViewOnlyFileTypes = true;
                this.actionFailed = true;
            }
        }

        /// <summary>
        /// Encrypted email cannot include connector items; a violation disables SendCommand through
        /// the PropertyChanged switch.
        /// </summary>
        public void ValidateEncryptedEmailState()
        {
            if (this.IsEncryptedEmail && this.HasConnectorItems)
            {
                this.HasEncryptedEmailViolation = true;
            }
            else 
            {
                this.HasEncryptedEmailViolation = false;
            }
        }

        /// <summary>
        /// Only To contacts are checked, not Cc contacts. For example, an encrypted email with a
        /// group in Cc and only people in To stays valid.
        /// </summary>
        public void ValidateRecipients()
        {
            if (this.IsEncryptedEmail)
            {
                if (this.SendItemsViewModel.Contacts.Any(c => c.Contact.IsDistributionGroup()))
                {
                    this.HasInvalidDistributionGroup = true;
                    return;
                }
            }

            this.HasInvalidDistributionGroup = false;
        }

        /// <summary>
        /// The event handlers attached here are removed in Reset. The child loads in Link mode. A
        /// null Roles list yields false, which disables both file box drops and uploading to a
        /// destination.
        /// </summary>
        protected override async Task InnerLoadAsync()
        {
            this.SendItemsViewModel = ServiceLocator.Current.GetInstance<WindowsSendItemsViewModel>(this.Key);
            this.SendItemsViewModel.SendCommand.CanExecuteChanged += this.SendCommand_CanExecuteChanged;
            this.SendItemsViewModel.Contacts.CollectionChanged += this.Contacts_CollectionChanged;
            await this.SendItemsViewModel.LoadAsync(null, ShareActionType.Link);

            var hasFileBox = IdentityService.AppUser.Roles?.Any(x => x == UserRole.CanUseFileBox) ?? false;
            this.HasFileBox = hasFileBox;
            this.CanUploadToDestination = hasFileBox;
        }

        /// <summary>
        /// A change in recipients can add or remove a distribution group, so validation and both
        /// recipient-dependent commands are re-run on the UI thread.
        /// </summary>
        private void Contacts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.ValidateRecipients();
                this.SendCommand.RaiseCanExecuteChanged();
                this.StartWorkflowCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// CanExecuteSendCommand calls the child's SendCommand.CanExecute, so a change there is
        /// forwarded to this SendCommand.
        /// </summary>
        private void SendCommand_CanExecuteChanged(object sender, EventArgs e)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.SendCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// Returns early until the child is loaded. When uploads are pending, the parent is
        /// Destination. With only existing items, it is the first selected item's folder; for
        /// example, two files selected in folder A give parent A. An item whose Parent is not a
        /// Folder falls back to Destination, and an empty selection gives null.
        /// </summary>
        private void SelectedItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (this.SendItemsViewModel?.Items == null)
            {
                return;
            }

            this.SendItemsViewModel.Items.Clear();
            this.SendItemsViewModel.Items.AddRange(this.SelectedItems);

            if (this.ItemsToUpload.Count > 0)
            {
                this.SendItemsViewModel.Parent = this.Destination;
            }
            else if (this.SelectedItems.Count > 0)
            {
                this.SendItemsViewModel.Parent = this.SelectedItems[0].Parent as Folder ?? this.Destination;
            }
            else
            {
                this.SendItemsViewModel.Parent = null;
            }

            // An empty selection has no view-only files, so the warning is cleared.
            if (this.SelectedItems.Count == 0)
            {
                this.HasUnsupportedViewOnlyFileTypes = false;
            }

            this.ValidateEncryptedEmailState();
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.GenerateLinkCommand.RaiseCanExecuteChanged();
                this.SendCommand.RaiseCanExecuteChanged();
                this.StartWorkflowCommand.RaiseCanExecuteChanged();
            });
        }

        protected override void UpdateCommands()
        {
            this.GenerateLinkCommand.RaiseCanExecuteChanged();
            this.SendCommand.RaiseCanExecuteChanged();
            this.StartWorkflowCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Requires an object URI, waits for the item's capabilities, and asks whether this single
        /// item may be shared from its parent folder.
        /// </summary>
        protected override bool CanAddExistingItem(Item item)
        {
            Constraint.NotNull(item.GetObjectUri(), "objectUri");
            var itemCapabilities = this.capabilityService.GetCapabilitiesAsync(item).Result;
            return this.ActionService.FolderActions.CanShare(itemCapabilities, item.Parent as Folder, new[] { item });
        }

        /// <summary>
        /// A null parent rejects every item. Otherwise the cached parent capabilities decide
        /// whether the whole list can be shared.
        /// </summary>
        protected override bool CanAddExistingItems(List<Item> items, Item parent)
        {
            if (parent == null)
            {
                return false;
            }

            Constraint.NotNull(parent.GetObjectUri(), "parentUri");

            this.capabilityService.TryGetCapabilities(parent, out var parentCapabilities);
            return this.ActionService.FolderActions.CanShare(parentCapabilities, parent as Folder, items);
        }

        /// <summary>
        /// Cancelling also removes any encrypted email message file from the pending uploads and
        /// deletes it from disk.
        /// </summary>
        protected override void ExecuteCancelCommand()
        {
            base.ExecuteCancelCommand();
            this.RemoveEncryptedEmailMessageFile();
        }

        #region Commands
        public RelayCommand SendCommand { get; }

        /// <summary>
        /// Progress tracking is initialised before either path starts its upload.
        /// </summary>
        protected virtual async void ExecuteSendCommand()
        {
            this.InitializeProgressTrackingData();

            if (this.IsEncryptedEmail)
            {
                await this.SendEncryptedEmail();
            }
            else
            {
                await this.SendShare();
            }
        }

        /// <summary>
        /// Blocked while loading, frozen or busy, or while any validation flag is set.
        /// </summary>
        protected virtual bool CanExecuteSendCommand()
        {
            if (!this.IsLoaded ||
                this.IsFrozen ||
                this.IsBusy ||
                this.SendItemsViewModel == null ||
                !this.SendItemsViewModel.IsLoaded ||
                this.HasInvalidAddress || 
                this.HasInvalidDistributionGroup ||
                this.HasEncryptedEmailViolation)
            {
                return false;
            }

            // Needs at least one existing or pending item and the child's own send permission; for
            // example, one pending upload and zero items is enough.
            return (this.SendItemsViewModel.Items.Count > 0 || 
                    this.ItemsToUpload.Count > 0) && 
                   this.SendItemsViewModel.SendCommand.CanExecute();
        }

        public RelayCommand GenerateLinkCommand { get; }

        protected virtual async void ExecuteGenerateLinkCommand()
        {
            this.InitializeProgressTrackingData();
            await this.GenerateLinkAsync();
        }

        /// <summary>
        /// Unlike send, this does not check this view model's IsLoaded or the address and recipient
        /// flags.
        /// </summary>
        protected virtual bool CanExecuteGenerateLinkCommand()
        {
            return !this.IsFrozen &&
                   !this.IsBusy &&
                   this.SendItemsViewModel != null &&
                   this.SendItemsViewModel.IsLoaded &&
                   (this.SendItemsViewModel.Items.Count > 0 || 
                   this.ItemsToUpload.Count > 0) &&
                   this.SendItemsViewModel.GenerateLinkCommand.CanExecute();
        }

        public RelayCommand StartWorkflowCommand { get; }

        /// <summary>
        /// The workflow is created from the completion callback, because a file that is still
        /// uploading has no server item until the upload ends.
        /// </summary>
        protected virtual async void ExecuteStartWorkflowCommand()
        {
            lock (this.LockObject)
            {
                this.CurrentCompleteAction = async success =>
                {
                    this.SendItemsViewModel.Items.Clear();

                    if (success)
                    {
                        // IsBusy disables all three commands while the workflow is being created.
                        this.IsBusy = true;
                        this.SendItemsViewModel.Items.AddRange(this.MeldaRixItems);
                        this.HasUnsupportedViewOnlyFileTypes = false;

                        // To contacts become active participants and Cc contacts become passive
                        // participants, in that order.
                        var participants = this.SendItemsViewModel.Contacts.Select(i => i.ToWorkflowParticipant(WorkflowRole.Active)).Concat(
                            this.SendItemsViewModel.CcContacts.Select(i => i.ToWorkflowParticipant(WorkflowRole.Passive))).ToList();

                        this.AppService.ReportingService.LeaveBreadcrumb(SendExternalFilesBreadcrumb.StartWorkflow.Breadcrumb);
                        this.AppService.ReportingService.SendEvent(
                            EventAction.GetCreateWorkflow(
                                this.WorkflowOptions.WorkflowType,
                                this.SendItemsViewModel.Items[0].FileName.GetLowercasePathExtension()));

                        // Only the first item is used; CanExecuteStartWorkflowCommand allows
                        // exactly one item in total.
                        var workflowResult = await this.ActionService.WorkflowActions.CreateWorkflowAsync(
                            this.WorkflowOptions.WorkflowType,
                            this.SendItemsViewModel.Items[0] as File,
                            participants,
                            this.WorkflowOptions.Due.GetValueOrDefault(),
                            this.WorkflowOptions.Message,
                            this.WorkflowOptions.RestartOnNewVersion);
                        
                        // UploadComplete reads actionFailed after this callback to decide whether
                        // to reset the view.
                        this.actionFailed = !workflowResult.Success;
                        this.HandleActionResult(workflowResult.Exception, SendExternalFilesBreadcrumb.StartWorkflow);

                        // Both tuple values of the result are forwarded to listeners in
                        // WorkflowStartedMessage.
                        if (workflowResult.Result != null)
                        {
                            this.MessengerInstance.Send(new WorkflowStartedMessage(workflowResult.Result.Item1, workflowResult.Result.Item2));
                        }

                        this.IsBusy = false;
                    }
                };
            }

            await this.UploadAsync();
        }

        /// <summary>
        /// Requires exactly one item across existing and pending items: one selected file with no
        /// uploads gives 1 and passes, while one file plus one upload gives 2 and fails. It also
        /// needs at least one To contact and a valid due date. When the single item is a pending
        /// upload, Items is empty and the capability check is skipped.
        /// </summary>
        protected virtual bool CanExecuteStartWorkflowCommand()
        {
            return !this.IsFrozen &&
                   !this.IsBusy &&
                   !this.HasInvalidAddress &&
                   this.SendItemsViewModel != null &&
                   this.SendItemsViewModel.IsLoaded &&
                   (this.SendItemsViewModel.Items.Count + this.ItemsToUpload.Count == 1 &&
                   this.SendItemsViewModel.Contacts.Count > 0 &&
                   this.WorkflowOptions?.DueDateIsValid == true &&
                   (this.SendItemsViewModel.Items.Count == 0 ||
                   this.ActionService.WorkflowActions.CanCreateWorkflow(
                       this.SendItemsViewModel.Capabilities,
                       this.SendItemsViewModel.Items[0],
                       this.SendItemsViewModel.Items[0].Parent as Folder))); 
        }
        #endregion

        /// <summary>
        /// The callback receives !actionFailed as its success flag and is then cleared, so a later
        /// upload does not run it again. View-only or callback failures restore the initial state,
        /// a clean run resets the view, and any other failure leaves the view unchanged.
        /// </summary>
        protected override async void UploadComplete()
        {
            this.ResetFlags();

            if (this.CurrentCompleteAction is not null && this.ShouldExecuteCurrentCompleteAction())
            {
                await this.CurrentCompleteAction(!this.actionFailed);
            }

            this.CurrentCompleteAction = null;
            this.OnItemsUploaded();
            if (this.HasUnsupportedViewOnlyFileTypes || this.CurrentCompleteActionFailed)
            {
                this.RestoreInitialState(true);
                this.CurrentCompleteActionFailed = false;
            }
            else if (!this.actionFailed)
            {
                this.Reset();
            }
        }

        /// <summary>
        /// Same pattern as GenerateLinkAsync, but the child's SendCommand runs on the uploaded
        /// items instead.
        /// </summary>
        private async Task SendShare()
        {
            lock (this.LockObject)
            {
                this.CurrentCompleteAction = async success =>
                {
                    this.SendItemsViewModel.Items.Clear();

                    if (success)
                    {
                        try
                        {
                            this.MessengerInstance.Register<ErrorMessage>(this, this.HandleErrorMessage);

                            this.SendItemsViewModel.Items.AddRange(this.MeldaRixItems);
                            this.HasUnsupportedViewOnlyFileTypes = false;

                            await this.SendItemsViewModel.SendCommand.ExecuteAsync();
                        }
                        finally
                        {
                            this.MessengerInstance.Unregister<ErrorMessage>(this);
                        }
                    }
                };
            }

            await this.UploadAsync();
        }

        /// <summary>
        /// The message text is written to a local file and queued as an upload. The encrypted email
        /// is created on the server first, because the upload Destination is built from its url and
        /// Id. If creation fails, the local file is deleted, an error is sent and no upload starts.
        /// </summary>
        private async Task SendEncryptedEmail()
        {
            this.eeFileInfo = await EncryptedEmailHelpers.CreateMessageFile(this.SendItemsViewModel.Message);

            this.AddExternalPath(new MountPointPath(this.eeFileInfo.FullName), null, false);
            this.EeFileLocalPath = this.eeFileInfo.FullName; 
            await this.SendItemsViewModel.CreateEncryptedEmailCommand.ExecuteAsync();

            if (this.SendItemsViewModel.EncryptedEmail == null)
            {
                this.eeFileInfo.Delete();
                this.MessengerInstance.Send(new ErrorMessage(new Exception(), "Unable to create Encrypted Email", null));
                return;
            }

            this.Destination = new Folder
            {
                url = this.SendItemsViewModel.EncryptedEmail.url,
                Id = this.SendItemsViewModel.EncryptedEmail.Id
            };

            lock (this.LockObject)
            {
                this.CurrentCompleteAction = async success =>
                {
                    this.SendItemsViewModel.Items.Clear();

                    if (success)
                    {
                        // Items are rebuilt with alias URLs and split by file name: for a
                        // report.pdf upload plus the message file, report.pdf goes to Items and
                        // the message file to EncryptedEmailMessageItem.
                        var items = this.meldaRixItems.Select(i => new Item { Id = i.Id, url = this.MeldaRixClient.Items.GetAlias(i.Id), FileName = i.FileName });
                        this.SendItemsViewModel.Items.AddRange(items.Where(i => i.FileName != this.eeFileInfo.Name));
                        this.SendItemsViewModel.EncryptedEmailMessageItem = items.FirstOrDefault(i => i.FileName == this.eeFileInfo.Name);
                        await this.SendItemsViewModel.SendEncryptedEmailCommand.ExecuteAsync();
                    }

                    // Runs whether or not the upload succeeded, so the local message file does not
                    // outlive the send attempt.
                    this.RemoveEncryptedEmailMessageFile();
                };
            }

            await this.UploadAsync();
        }

        /// <summary>
        /// The path is removed from ItemsToUpload before the file is deleted, so a later upload
        /// does not pick it up. The finally block clears the field even if deletion throws, and the
        /// exception still propagates.
        /// </summary>
        private void RemoveEncryptedEmailMessageFile()
        {
            if (this.eeFileInfo != null)
            {
                try
                {
                    this.ItemsToUpload.Remove(new MountPointPath(this.eeFileInfo.FullName));
                    if (this.eeFileInfo.Exists)
                    {
                        this.eeFileInfo.Delete();
                    }
                }
                finally
                {
                    this.eeFileInfo = null;
                }
            }
        }
    }
}
