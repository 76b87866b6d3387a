/*
 * Runs a send screen for files that come from outside the app: local files are uploaded through
 * the inherited upload flow, and a stored completion action then shares them, generates a link,
 * starts a workflow or sends an encrypted email through a child WindowsSendItemsViewModel. Each
 * command stores an async lambda in CurrentCompleteAction under LockObject and then calls
 * UploadAsync; UploadComplete later runs that lambda with !actionFailed and decides whether to
 * reset the view or restore it. InnerLoadAsync obtains the child view model under Key, and Reset
 * tears it down on the UI thread. Validation flags feed the CanExecute methods, and change
 * handlers re-raise CanExecuteChanged so the buttons stay current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Enums;
using MeldaRix.Client.ViewModels.Extensions;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Models;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Manages the viewmodel to send files from a third party app
    /// </summary>
    public class SendExternalFilesViewModel : UploadExternalFilesViewModel
    {
        /// <summary>
        /// Temporary local message file for an encrypted email. It is uploaded with the user's
        /// files into the encrypted email container and deleted by RemoveEncryptedEmailMessageFile.
        /// </summary>
        private FileInfo eeFileInfo;
        private readonly IViewModelService vmService;
        private readonly ICapabilityService capabilityService;
        private WindowsSendItemsViewModel sendItemsViewModel;
        private bool hasInvalidAddress;
        private bool hasInvalidDistributionGroup;
        private bool hasFileBox;
        private bool hasUnsupportedViewOnlyFileTypes;
        /// <summary>
        /// Read by UploadComplete: when true, the view is restored for editing instead of being
        /// reset.
        /// </summary>
        private bool currentCompleteActionFailed;
        /// <summary>
        /// A non-null value switches the screen into workflow mode (see IsWorkflow).
        /// </summary>
        private WorkflowOptionsViewModel workflowOptions;

        public SendExternalFilesViewModel(IAppService appService, IMessenger messenger,
            ITransferQueue transferQueue, IViewModelService vmService, IUIDispatcherService dispatcherService,
            ICapabilityService capabilityService,
            IInternalActionService internalActionService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, transferQueue, internalActionService, identityService)
        {
            // Maps each changed property to the commands whose CanExecute reads it. For example,
            // HasInvalidDistributionGroup only gates SendCommand, while IsBusy gates all three.
            // The ?. calls tolerate a notification that arrives before the commands are created
            // below.
            PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(IsLoaded):
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(IsFrozen):
                        SendCommand?.RaiseCanExecuteChanged();
                        GenerateLinkCommand?.RaiseCanExecuteChanged();
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(IsBusy):
                        SendCommand?.RaiseCanExecuteChanged();
                        GenerateLinkCommand?.RaiseCanExecuteChanged();
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(SendItemsViewModel):
                        SendCommand?.RaiseCanExecuteChanged();
                        GenerateLinkCommand?.RaiseCanExecuteChanged();
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(HasInvalidAddress):
                        SendCommand?.RaiseCanExecuteChanged();
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(HasInvalidDistributionGroup):
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(HasEncryptedEmailViolation):
                        SendCommand?.RaiseCanExecuteChanged();
                        break;
                    case nameof(WorkflowOptions):
                        StartWorkflowCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };
            this.vmService = vmService;
            this.capabilityService = capabilityService;
            SendCommand = new RelayCommand(ExecuteSendCommand, CanExecuteSendCommand);
            GenerateLinkCommand = new RelayCommand(ExecuteGenerateLinkCommand, CanExecuteGenerateLinkCommand);
            StartWorkflowCommand = new RelayCommand(ExecuteStartWorkflowCommand, CanExecuteStartWorkflowCommand);

            // Keeps the child view model's item list mirrored from the current selection.
            selectedItems.CollectionChanged += SelectedItems_CollectionChanged;
        }

        public override void Reset()
        {
            // Detached before base.Reset so that selection changes made during the reset are not
            // mirrored into a child view model that is about to be discarded.
            selectedItems.CollectionChanged -= SelectedItems_CollectionChanged;

            base.Reset();
            RemoveEncryptedEmailMessageFile();
            CurrentCompleteActionFailed = false;
            // The child teardown runs on the UI thread: unhook this object's handlers, unregister
            // it under Key (which must be non-null), reset it, then drop it. Setting the property
            // to null raises a change notification, so every command re-evaluates to false.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (SendItemsViewModel != null)
                {
                    SendItemsViewModel.SendCommand.CanExecuteChanged -= SendCommand_CanExecuteChanged;
                    SendItemsViewModel.Contacts.CollectionChanged -= Contacts_CollectionChanged;
                    Constraint.NotNull(Key, nameof(Key));
                    vmService.Unregister<SendItemsViewModel>(Key);
                    SendItemsViewModel.Reset();
                    SendItemsViewModel = null;
                }
            });
        }

        /// <summary>
        /// Resets the view model data
        /// </summary>
        public void ResetData()
        {
            // Unlike Reset, this keeps the child view model registered and hooked and only clears
            // its contents. The selection handler also stays attached.
            base.Reset();
            if (SendItemsViewModel != null)
            {
                DispatcherService.CheckBeginInvokeOnUI(() => { SendItemsViewModel.Reset(); });
                // Cleared at once, whereas the child Reset above may run later on the UI thread.
                SendItemsViewModel.EncryptedEmailMessageItem = null;
            }
            HasUnsupportedViewOnlyFileTypes = false;
            RemoveEncryptedEmailMessageFile();
            CurrentCompleteActionFailed = false;
        }

        public async Task<IEnumerable<ContactViewModel>> GetContactList(string partialName)
        {
            // Returns null, not an empty list, when there is no child yet or when the user holds
            // the Client role.
            if (SendItemsViewModel == null || !CanAccessAddressBook)
            {
                return null;
            }

            var contacts = await SendItemsViewModel.FilterContacts(partialName);
            if (contacts == null)
            {
                return null;
            }
            // Flags each match that is already a To or CC recipient, compared by ViewModelId, so
            // the UI can show it as added.
            foreach (var vm in contacts)
            {
                if (SendItemsViewModel.Contacts.Any(contact => contact.ViewModelId() == vm.ViewModelId()) ||
                    SendItemsViewModel.CcContacts.Any(contact => contact.ViewModelId() == vm.ViewModelId()))
                {
                    vm.IsAdded = true;
                }
                else
                {
                    vm.IsAdded = false;
                }
            }

            // Encrypted email and workflow modes cannot take distribution groups, so groups are
            // filtered out. For example, a search that returns one group and one person yields
            // only the person in workflow mode.
            return (IsEncryptedEmail || IsWorkflow ? contacts.Where(c => !c.Contact.IsDistributionGroup()) : contacts);
        }

        public async Task GenerateLinkAsync()
        {
            lock (LockObject)
            {
                // The upload runs first. This lambda runs afterwards from UploadComplete with
                // success = !actionFailed. Items are cleared even on failure, so a failed upload
                // leaves the child with no items.
                CurrentCompleteAction = async (success) =>
                {
                    SendItemsViewModel.Items.Clear();
                    if (!success)
                    {
                        return;
                    }

                    try
                    {
                        // Listens for errors only while the link is being generated, so that a
                        // view-only sharing failure sets HasUnsupportedViewOnlyFileTypes. The
                        // finally block stops intercepting later errors.
                        MessengerInstance.Register<ErrorMessage>(this, HandleErrorMessage);
                        // Replaces the pre-upload selection with the items as they exist after the
                        // upload.
                        SendItemsViewModel.Items.AddRange(MeldaRixItems);
                        HasUnsupportedViewOnlyFileTypes = false;
                        await SendItemsViewModel.GenerateLinkCommand.ExecuteAsync();
                    }
                    finally
                    {
                        MessengerInstance.Unregister<ErrorMessage>(this);
                    }
                };
            }

            await UploadAsync();
        }

        /// <summary>
        /// Checks whether the storage source has files selected
        /// </summary>
        public override bool IsValidDrop(DragEventArgs e)
        {
            if (base.IsValidDrop(e))
            {
                return true;
            }

            //Possible that the source is valid, but no selected items are available
            return HasFileBox && e.IsValidExternalFileSource() && !e.Data.GetExternalFilePaths().IsNullOrEmpty();
        }

        public void HandleErrorMessage(ErrorMessage errorMessage)
        {
            // Only view-only sharing failures carried as an inner ODataException are handled; any
            // other error is left to other receivers.
            if ((errorMessage?.Exception?.InnerException as ODataException).IsViewOnlySharingException())
            {
                HasUnsupportedViewOnlyFileTypes = true;
                // Setting actionFailed here makes UploadComplete skip Reset. The view is restored
                // instead because HasUnsupportedViewOnlyFileTypes is now true.
                actionFailed = true;
            }
        }

        public void ValidateEncryptedEmailState()
        {
            // Connector items cannot go into an encrypted email. The violation disables
            // SendCommand through CanExecuteSendCommand.
            if (IsEncryptedEmail && HasConnectorItems)
            {
                HasEncryptedEmailViolation = true;
            }
            else
            {
                HasEncryptedEmailViolation = false;
            }
        }

        public void ValidateRecipients()
        {
            // Only the To list (Contacts) is checked, not CcContacts. When IsEncryptedEmail is
            // false, the && short-circuits and SendItemsViewModel is never touched.
            if (IsEncryptedEmail && SendItemsViewModel.Contacts.Any(c => c.Contact.IsDistributionGroup()))
            {
                HasInvalidDistributionGroup = true;
            }
            else
            {
                HasInvalidDistributionGroup = false;
            }
        }

        protected override async Task InnerLoadAsync()
        {
            // The child is resolved under the same Key that Reset later uses to unregister it.
            SendItemsViewModel = ServiceLocator.Current.GetInstance<WindowsSendItemsViewModel>(Key);
            // Handlers are attached before LoadAsync, so state changes during loading already
            // reach this view model.
            SendItemsViewModel.SendCommand.CanExecuteChanged += SendCommand_CanExecuteChanged;
            SendItemsViewModel.Contacts.CollectionChanged += Contacts_CollectionChanged;
            // IMPORTANT: action must be set to Link, so validation is correct in the viewmodel
            await SendItemsViewModel.LoadAsync(null, Api.Client.Models.ShareActionType.Link);
            // A null Roles collection compares as not true, so users without roles get no file
            // box.
            var canUploadToDestination = IdentityService.AppUser.Roles?.Any(x => x == UserRole.CanUseFileBox) == true;
            HasFileBox = canUploadToDestination;
            CanUploadToDestination = canUploadToDestination;
        }

        private void Contacts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A recipient change can flip the distribution group flag and the workflow requirement
            // of at least one To contact. Both are re-evaluated on the UI thread.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                ValidateRecipients();
                SendCommand.RaiseCanExecuteChanged();
                StartWorkflowCommand.RaiseCanExecuteChanged();
            });
        }

        private void SendCommand_CanExecuteChanged(object sender, EventArgs e)
        {
            // Forwards the child's command state, because CanExecuteSendCommand calls the child's
            // SendCommand.CanExecute.
            DispatcherService.CheckBeginInvokeOnUI(() => { SendCommand.RaiseCanExecuteChanged(); });
        }

        private void SelectedItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // No child yet (before load or after Reset), so there is nothing to mirror.
            if (SendItemsViewModel?.Items == null)
            {
                return;
            }

            // Rebuilt wholesale rather than patched, so the child always matches SelectedItems
            // exactly.
            SendItemsViewModel.Items.Clear();
            SendItemsViewModel.Items.AddRange(SelectedItems);

            // Pending uploads will land in Destination, so it becomes the share parent. Otherwise
            // the first selected item's parent folder is used, falling back to Destination if that
            // parent is not a Folder. For example, two files selected from folder A with nothing
            // pending gives Parent = A.
            if (ItemsToUpload.Count > 0)
            {
                SendItemsViewModel.Parent = Destination;
            }
            else if (SelectedItems.Count > 0)
            {
                SendItemsViewModel.Parent = SelectedItems[0].Parent as Folder ?? Destination;
            }
            else
            {
                SendItemsViewModel.Parent = null;
            }

            if (SelectedItems.Count == 0)
            {
                // With nothing selected, a previous view-only warning no longer applies.
                HasUnsupportedViewOnlyFileTypes = false;
            }

            // Selection changes can add or remove connector items, which matters for encrypted
            // email.
            ValidateEncryptedEmailState();

            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                GenerateLinkCommand.RaiseCanExecuteChanged();
                SendCommand.RaiseCanExecuteChanged();
                StartWorkflowCommand.RaiseCanExecuteChanged();
            });
        }

        private bool IsWorkflow => WorkflowOptions != null;

        #region public properties
        /// <summary>
        /// Returns a <see cref="SendItemsViewModel"/>
        /// </summary>
        public WindowsSendItemsViewModel SendItemsViewModel
        {
            get
            {
                return sendItemsViewModel;
            }
            private set
            {
                if (sendItemsViewModel != value)
                {
                    sendItemsViewModel = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool HasInvalidAddress
        {
            get
            {
                return hasInvalidAddress;
            }
            set
            {
                if (hasInvalidAddress != value)
                {
                    hasInvalidAddress = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool HasInvalidDistributionGroup
        {
            get
            {
                return hasInvalidDistributionGroup;
            }
            private set
            {
                if (hasInvalidDistributionGroup != value)
                {
                    hasInvalidDistributionGroup = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets whether the user can use the file box
        /// </summary>
        public bool HasFileBox
        {
            get
            {
                return hasFileBox;
            }
            set
            {
                if (hasFileBox != value)
                {
                    hasFileBox = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool HasUnsupportedViewOnlyFileTypes
        {
            get
            {
                return hasUnsupportedViewOnlyFileTypes;
            }
            set
            {
                if (hasUnsupportedViewOnlyFileTypes != value)
                {
                    hasUnsupportedViewOnlyFileTypes = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool CurrentCompleteActionFailed
        {
            get
            {
                return currentCompleteActionFailed;
            }
            set
            {
                if (currentCompleteActionFailed != value)
                {
                    currentCompleteActionFailed = value;
                    OnPropertyChanged();
                }
            }
        }

        public WorkflowOptionsViewModel WorkflowOptions
        {
            get
            {
                return workflowOptions;
            }
            set
            {
                if (workflowOptions != value)
                {
                    workflowOptions = value;
                    // IsWorkflow is derived from this value, so its change is announced too.
                    OnPropertyChanged(nameof(IsWorkflow));
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Client users cannot access the address book, any other user can.
        /// </summary>
        public bool CanAccessAddressBook
        {
            get
            {
                // The != true comparison grants access when Roles is null; only an explicit Client
                // role blocks it.
                return IdentityService.AppUser.Roles?.Contains(UserRole.Client) != true;
            }
        }

        #endregion

        protected override void UpdateCommands()
        {
            GenerateLinkCommand.RaiseCanExecuteChanged();
            SendCommand.RaiseCanExecuteChanged();
            StartWorkflowCommand.RaiseCanExecuteChanged();
        }

        protected override bool CanAddExistingItem(Item item)
        {
            // Cannot share connector items;
            Constraint.NotNull(item.GetObjectUri(), "objectUri");
            // Blocks on the capability task because this override is synchronous. The item must
            // have an object URI.
            var cap = capabilityService.GetCapabilitiesAsync(item).Result;
            // Asks whether this single item can be shared from its own parent folder in any share
            // mode.
            return ActionService.FolderActions.CanShare(cap, item.Parent as Folder, new List<Item> { item }, ShareMode.Any);
        }

        protected override bool CanAddExistingItems(List<Item> items, Item parent)
        {
            // Without a parent folder there is nothing to judge sharing against, so the items are
            // rejected.
            if (parent == null)
            {
                return false;
            }

            // Cannot share connector items;
            Constraint.NotNull(parent.GetObjectUri(), "parentUri");
            // Capabilities are looked up once for the parent rather than per item, and CanShare
            // judges the whole list against that parent.
            capabilityService.TryGetCapabilities(parent, out var cap);
            return ActionService.FolderActions.CanShare(cap, parent as Folder, items, ShareMode.Any);
        }

        protected override void ExecuteCancelCommand()
        {
            base.ExecuteCancelCommand();
            // A cancelled encrypted email must not leave its temporary message file on disk or in
            // the upload list.
            RemoveEncryptedEmailMessageFile();
        }

        #region commands
        /// <summary>
        /// Returns a Command to share to a specific user
        /// </summary>
        public RelayCommand SendCommand { get; }

        /// <summary>
        /// Declared async void because it is a RelayCommand callback. The branch on
        /// IsEncryptedEmail picks which completion action is stored before the upload.
        /// </summary>
        protected virtual async void ExecuteSendCommand()
        {
            InitializeProgressTrackingData();
            if (IsEncryptedEmail)
            {
                await SendEncryptedEmail();
            }
            else
            {
                await SendShare();
            }
        }

        protected virtual bool CanExecuteSendCommand()
        {
            // Any busy, frozen or invalid state blocks sending, and so does a child that is
            // missing or not loaded.
            if (!IsLoaded || IsFrozen || IsBusy || SendItemsViewModel == null || !SendItemsViewModel.IsLoaded ||
                HasInvalidAddress || HasInvalidDistributionGroup || HasEncryptedEmailViolation)
            {
                return false;
            }

            // Needs at least one existing item or pending upload, plus the child's own send check.
            // For example, zero selected items and one pending upload passes if the child's
            // SendCommand can execute.
            return (SendItemsViewModel.Items.Count > 0 || ItemsToUpload.Count > 0) && SendItemsViewModel.SendCommand.CanExecute();
        }

        /// <summary>
        /// Returns a Command to generate a shared link for send
        /// </summary>
        public RelayCommand GenerateLinkCommand { get; }

        protected virtual async void ExecuteGenerateLinkCommand()
        {
            InitializeProgressTrackingData();
            await GenerateLinkAsync();
        }

        protected virtual bool CanExecuteGenerateLinkCommand()
        {
            // Unlike sending, link generation ignores recipients, so the address and distribution
            // group flags are not checked.
            return !IsFrozen && !IsBusy && SendItemsViewModel != null && SendItemsViewModel.IsLoaded &&
                   (SendItemsViewModel.Items.Count > 0 || ItemsToUpload.Count > 0) && SendItemsViewModel.GenerateLinkCommand.CanExecute();
        }

        /// <summary>
        /// Returns a Command to start a workflow on the chosen file
        /// </summary>
        public RelayCommand StartWorkflowCommand { get; }

        protected virtual async void ExecuteStartWorkflowCommand()
        {
            lock (LockObject)
            {
                // Same deferred pattern as SendShare: the workflow is created only after the
                // upload completes.
                CurrentCompleteAction = async (success) =>
                {
                    SendItemsViewModel.Items.Clear();
                    if (!success)
                    {
                        return;
                    }
                    // Held busy while the workflow is created, which disables all three commands
                    // through the property handler.
                    IsBusy = true;
                    SendItemsViewModel.Items.AddRange(MeldaRixItems);

                    HasUnsupportedViewOnlyFileTypes = false;

                    // To contacts become Active participants and CC contacts become Passive ones.
                    var participantList = SendItemsViewModel.Contacts.Select(i => i.ToWorkflowParticipant(WorkflowRole.Active))
                        .Concat(SendItemsViewModel.CcContacts.Select(i => i.ToWorkflowParticipant(WorkflowRole.Passive)))
                        .ToList();
                    AppService.ReportingService.LeaveBreadcrumb(SendExternalFilesBreadcrumb.StartWorkflow.Breadcrumb);
                    AppService.ReportingService.SendEvent(EventAction.GetCreateWorkflow(WorkflowOptions.WorkflowType, MeldaRixAnalyticsService.GetLowercasePathExtension(SendItemsViewModel.Items[0].FileName)));
                    // Items[0] is the single file required by CanExecuteStartWorkflowCommand. A
                    // missing due date is passed as default(DateTime).
                    var result = await ActionService.WorkflowActions.CreateWorkflowAsync(WorkflowOptions.WorkflowType, SendItemsViewModel.Items[0] as Api.Client.Models.File, participantList,
                                                                                                 WorkflowOptions.Due.GetValueOrDefault(), WorkflowOptions.Message, WorkflowOptions.RestartOnNewVersion);
                    
                    // Recorded here so that UploadComplete, which reads actionFailed after this
                    // lambda, skips Reset on failure.
                    actionFailed = !result.Success;
                    HandleActionResult(result.Exception, SendExternalFilesBreadcrumb.StartWorkflow);

                    if (result.Result != null)
                    {
                        // Announces the new workflow to other listeners using the two values from
                        // the result tuple.
                        MessengerInstance.Send(new WorkflowStartedMessage(result.Result.Item1, result.Result.Item2));
                    }
                    IsBusy = false;
                };
            }

            await UploadAsync();
        }

        protected virtual bool CanExecuteStartWorkflowCommand()
        {
            // Requires exactly one file in total, at least one To contact, and workflow options
            // with a valid due date. The capability check runs only for an existing item; a file
            // still pending upload has none yet. For example, 0 items plus 1 pending upload skips
            // the check, while 1 item plus 1 upload totals 2 and fails.
            return !IsFrozen && !IsBusy && !HasInvalidAddress && SendItemsViewModel != null && SendItemsViewModel.IsLoaded &&
                   (SendItemsViewModel.Items.Count + ItemsToUpload.Count == 1 && SendItemsViewModel.Contacts.Count > 0 && WorkflowOptions != null && WorkflowOptions.DueDateIsValid) &&
                    (SendItemsViewModel.Items.Count == 0 || ActionService.WorkflowActions.CanCreateWorkflow(SendItemsViewModel.Capabilities, SendItemsViewModel.Items[0], SendItemsViewModel.Items[0].Parent as Folder));
        }
        #endregion

        protected override async void UploadComplete()
        {
            ResetFlags();
            // The stored action receives !actionFailed, so it knows whether the upload succeeded.
            if (CurrentCompleteAction != null && ShouldExecuteCurrentCompleteAction())
            {
                await CurrentCompleteAction(!actionFailed);
            }
            // Cleared so that the next upload cannot rerun a stale action.
            CurrentCompleteAction = null;
            OnItemsUploaded();
            // Checked after the action, so failures recorded while it ran (a view-only error or a
            // failed workflow) keep the view open. On a plain failure nothing is reset and the
            // current state stays.
            if (HasUnsupportedViewOnlyFileTypes || CurrentCompleteActionFailed)
            {
                // Keep the user in the view so they can edit their upload.
                RestoreInitialState();
                CurrentCompleteActionFailed = false;
            }
            else if (!actionFailed)
            {
                Reset();
            }
        }

        private async Task SendShare()
        {
            lock (LockObject)
            {
                // Same deferred pattern as GenerateLinkAsync, but it runs the child's SendCommand
                // on the uploaded items.
                CurrentCompleteAction = async (success) =>
                {
                    SendItemsViewModel.Items.Clear();
                    if (!success)
                    {
                        return;
                    }

                    try
                    {
                        MessengerInstance.Register<ErrorMessage>(this, HandleErrorMessage);
                        SendItemsViewModel.Items.AddRange(MeldaRixItems);
                        HasUnsupportedViewOnlyFileTypes = false;
                        await SendItemsViewModel?.SendCommand.ExecuteAsync();
                    }
                    finally
                    {
                        MessengerInstance.Unregister<ErrorMessage>(this);
                    }
                };
            }

            await UploadAsync();
        }

        private async Task SendEncryptedEmail()
        {
            // Order matters. The message text is written to a local file and queued for upload.
            // The server-side encrypted email is then created, and Destination is pointed at it,
            // so the upload lands inside that container.
            eeFileInfo = await EncryptedEmailHelpers.CreateMessageFile(SendItemsViewModel.Message);
            AddExternalPath(new MountPointPath(eeFileInfo.FullName), null, false);
            EeFileLocalPath = eeFileInfo.FullName;
            //Update the URI of the destination folder
            await SendItemsViewModel?.CreateEncryptedEmailCommand?.ExecuteAsync();
            // Creating the encrypted email failed, so the local message file is deleted and an
            // error is broadcast before anything is uploaded.
            if (SendItemsViewModel.EncryptedEmail == null)
            {
                eeFileInfo.Delete();
                MessengerInstance.Send(new ErrorMessage(new Exception(), "Unable to create Encrypted Email", null));
                return;
            }
            Destination = new Folder()
            {
                url = SendItemsViewModel.EncryptedEmail.url,
                Id = SendItemsViewModel.EncryptedEmail.Id,
            };
            lock (LockObject)
            {
                CurrentCompleteAction = async (success) =>
                {
                    SendItemsViewModel.Items.Clear();
                    if (success)
                    {
                        // Uploaded items are split by file name: everything except the message
                        // file becomes an attachment, with its url resolved through GetAlias.
                        SendItemsViewModel.Items.AddRange(meldaRixItems.Select(i => new Item()
                        {
                            Id = i.Id,
                            url = MeldaRixClient?.Items?.GetAlias(i.Id),
                            FileName = i.FileName
                        }).Where(i => i.FileName != eeFileInfo.Name));
                        // The uploaded item whose name matches the temporary file becomes the
                        // encrypted email message body.
                        SendItemsViewModel.EncryptedEmailMessageItem = meldaRixItems?.Select(i => new Item()
                        {
                            Id = i.Id,
                            url = MeldaRixClient?.Items?.GetAlias(i.Id),
                            FileName = i.FileName
                        }).FirstOrDefault(i => i.FileName == eeFileInfo.Name);
                        await SendItemsViewModel?.SendEncryptedEmailCommand?.ExecuteAsync();
                    }

                    // Runs whether or not the upload succeeded, so the temporary file never
                    // outlives the send.
                    RemoveEncryptedEmailMessageFile();
                };
            }

            await UploadAsync();
        }

        private void RemoveEncryptedEmailMessageFile()
        {
            if (eeFileInfo != null)
            {
                try
                {
                    // Removed from the pending uploads by path equality with the same full path
                    // that was queued.
                    ItemsToUpload.Remove(new MountPointPath(eeFileInfo.FullName));
                    if (eeFileInfo.Exists)
                    {
                        eeFileInfo.Delete();
                    }
                }
                finally
                {
                    // Nulled in finally, so a second call does nothing even if Remove or Delete
                    // threw.
                    eeFileInfo = null;
                }
            }
        }
    }
}
