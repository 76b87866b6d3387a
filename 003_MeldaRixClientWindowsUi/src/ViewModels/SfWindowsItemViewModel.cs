/*
 * Backs a details view for one item: it loads extra details and status badges, builds the
 * checked-out and expiry text, loads folder access controls, and offers commands that send
 * messenger messages or call the action service. The constructor stores the services, starts a
 * background check of whether notes may be edited, and starts an auto-close poller. A
 * PropertyChanged handler refreshes command availability whenever IsBusy, Item, Folder, IsFolder
 * or EditAccessControlsCommand change. Callers run LoadAsync to fill details and badge flags, and
 * LoadAccessControlsAsync for folders; both read and update the shared Item instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Extensions;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using GalaSoft.MvvmLight.Ioc;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    [DebuggerDisplay("{GetType().Name}: Item = {Item.Name}, IsLoaded = {IsLoaded}")]
    public class SfWindowsItemViewModel : SFViewModelBase, IAutoCloseViewModel
    {
        /// <summary>
        /// Prefix for log messages written by LoadAccessControlsAsync.
        /// </summary>
        private static readonly string LogTag = nameof(SfWindowsItemViewModel);

        private readonly IPermissionService permissionService;
        private readonly IItemService itemService;
        private readonly IRemoteItemService remoteItemService;
        private readonly IViewModelService vmService;
        private readonly ICapabilityService capabilityService;
        private readonly IActionService actionService;
        /// <summary>
        /// Captured at construction so ItemUrl still has a value when Item.GetObjectUri(true)
        /// returns null later.
        /// </summary>
        private readonly Uri initialUri;
        /// <summary>
        /// Guards the check-and-claim step in LoadCheckedOutStatusAsync, so two readers of
        /// CheckedOutStatus cannot both start a load.
        /// </summary>
        private readonly object checkedOutStatusLock = new object();
        private readonly AutoClosePoller autoClosePoller;

        /// <summary>
        /// Null means no load has started, empty means a load has started or found no status to
        /// show, and any other value is the finished text.
        /// </summary>
        private string checkedOutStatus;
        private ObservableCollection<AccessControlViewModel> accessControls;

        private RelayCommand addPeopleToFolderCommand;
        private AsyncRelayCommand generateOpenInWebLinkCommand;
        private RelayCommand editAccessControlsCommand;
        private RelayCommand manageFolderPermissionsCommand;
        private RelayCommand viewDetailsCommand;
        private AsyncRelayCommand editDescriptionCommand;
        private string creatorName;
        private bool hasVirusWarning;
        private bool outForSignature;
        private string description;
        private DateTime? lastUploadDate;
        private bool hasStatusIndicators;
        /// <summary>
        /// Set asynchronously by LoadCanEditNotesAsync; it stays false until that permission check
        /// completes, so EditDescriptionCommand starts disabled.
        /// </summary>
        private bool canEditNotes;

        public SfWindowsItemViewModel(
            [ServiceKey] Item item,
            IAppService appService,
            IPermissionService permissionService,
            IItemService itemService,
            IRemoteItemService remoteItemService,
            IMessenger messenger,
            IViewModelService vmService,
            IUIDispatcherService dispatcherService,
            ICapabilityService capabilityService,
            IActionService actionService,
            ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            SelectedUsers = new System.Collections.Generic.HashSet<AccessControlViewModel>();

            // Commands are created lazily and their CanExecute reads these properties, so a change
            // must call RaiseCanExecuteChanged or bound buttons keep a stale enabled state. The
            // null-conditional calls skip commands that nobody has requested yet.
            PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(IsFolder):
                        addPeopleToFolderCommand?.RaiseCanExecuteChanged();
                        manageFolderPermissionsCommand?.RaiseCanExecuteChanged();
                        break;

                    case nameof(Folder):
                        addPeopleToFolderCommand?.RaiseCanExecuteChanged();
                        editAccessControlsCommand?.RaiseCanExecuteChanged();
                        break;

                    case nameof(IsBusy):
                        generateOpenInWebLinkCommand?.RaiseCanExecuteChanged();
                        editAccessControlsCommand?.RaiseCanExecuteChanged();
                        editDescriptionCommand?.RaiseCanExecuteChanged();
                        break;

                    case nameof(Item):
                        generateOpenInWebLinkCommand?.RaiseCanExecuteChanged();
                        editDescriptionCommand?.RaiseCanExecuteChanged();
                        break;

                    // ManageFolderPermissionsCommand's CanExecute delegates to
                    // EditAccessControlsCommand.CanExecute, so it is refreshed when that command's
                    // property changes.
                    case nameof(EditAccessControlsCommand):
                        manageFolderPermissionsCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };

            this.permissionService = permissionService;
            this.itemService = itemService;
            this.remoteItemService = remoteItemService;
            this.vmService = vmService;
            this.capabilityService = capabilityService;
            this.actionService = actionService;
            Item = item;
            // Goes through the Description setter, which raises HasDescription and Description and
            // refreshes EditDescriptionCommand.
            Description = item.Description;
            // Fire-and-forget: the constructor does not wait, and the permission result arrives
            // later through canEditNotes.
            LoadCanEditNotesAsync().Forget();
            Key = Item.Id.NotNull(nameof(Item.Id));
            initialUri = item.url.NotNull(nameof(item.url));

            // Deleting versions can change HasMultipleVersions, so the handler raises
            // notifications for it and for the badge flag.
            messenger.Register<ItemVersionsDeletedMessage>(this, HandleItemVersionsDeletedMessage);

            autoClosePoller = new AutoClosePoller(this, logger);
            // Polling starts as soon as the view model exists; the poller receives this instance
            // and raises CloseWindow, which the event below forwards to.
            autoClosePoller.Poll().Forget();
        }

        /// <summary>
        /// Subscribers attach to the poller's event, so the poller alone decides when the window
        /// closes.
        /// </summary>
        public event EventHandler CloseWindow
        {
            add => autoClosePoller.CloseWindow += value;
            remove => autoClosePoller.CloseWindow -= value;
        }

        [AutoCommand]
        public RelayCommand AddPeopleToFolderCommand => addPeopleToFolderCommand ??= new RelayCommand(ExecuteAddPeopleToFolderCommand, CanExecuteAddPeopleToFolderCommand);

        private bool CanExecuteAddPeopleToFolderCommand()
        {
            // Requires both a folder and the add-people permission; IsFolder alone is not enough.
            return IsFolder && permissionService.CanAddPeopleToFolder(Folder);
        }

        private void ExecuteAddPeopleToFolderCommand()
        {
            // Repeats the folder check at run time because the command can be executed directly,
            // without a CanExecute check first.
            if (Folder == null)
            {
                return;
            }
            MessengerInstance.Send(new AddPeopleToFolderStartMessage(this));
        }

        [AutoCommand]
        public AsyncRelayCommand GenerateOpenInWebLinkCommand => generateOpenInWebLinkCommand ??= new AsyncRelayCommand(ExecuteGenerateOpenInWebLinkCommand, CanExecuteGenerateOpenInWebLinkCommand);

        protected bool CanExecuteGenerateOpenInWebLinkCommand() => !IsBusy && permissionService.CanOpenItemInWeb(Item);

        protected async Task ExecuteGenerateOpenInWebLinkCommand()
        {
            // Setting IsBusy disables this command and both edit commands through the
            // PropertyChanged handler until the link request finishes.
            IsBusy = true;

            ReportingService.SendEvent(EventAction.GetOpenInMeldaRix());

            // The result is used only on success; on failure nothing is sent and the busy flag is
            // cleared above.
            var result = await ExecuteActionAsync(ActionService.ItemActions.GetWebAppLinkAsync(Item), ItemBreadcrumb.GetWebAppLink);

            IsBusy = false;

            if (result.Success)
            {
                MessengerInstance.Send(new OpenInWebMessage(result.Result.Uri));
            }
        }

        [AutoCommand]
        public RelayCommand EditAccessControlsCommand => editAccessControlsCommand ??= new RelayCommand(ExecuteEditAccessControlsCommand, CanExecuteEditAccessControlsCommand);

        /// <summary>
        /// Passes Folder, which is null for files; the permission service decides the outcome in
        /// that case.
        /// </summary>
        protected bool CanExecuteEditAccessControlsCommand() => !IsBusy && permissionService.CanManageFolderPermissions(Folder);

        protected void ExecuteEditAccessControlsCommand()
        {
            // Sends the current AccessControls instance, which is null until
            // LoadAccessControlsAsync has finished for a folder.
            MessengerInstance.Send(new EditAccessControlsMessage(AccessControls));
        }

        [AutoCommand]
        public RelayCommand ManageFolderPermissionsCommand => manageFolderPermissionsCommand ??= new RelayCommand(ExecuteManageFolderPermissionsCommand, CanExecuteManageFolderPermissionsCommand);

        private bool CanExecuteManageFolderPermissionsCommand()
        {
            // Combines the folder check with the busy and permission checks of
            // EditAccessControlsCommand, so both commands share one permission rule.
            return IsFolder && EditAccessControlsCommand.CanExecute();
        }

        private void ExecuteManageFolderPermissionsCommand()
        {
            if (Folder == null)
            {
                return;
            }
            MessengerInstance.Send(new ContextMenuActionStartMessage(this, ContextMenuAction.ManageFolderPermissions));
        }

        [AutoCommand]
        public RelayCommand ViewDetailsCommand => viewDetailsCommand ??= new RelayCommand(ExecuteViewDetailsCommand);

        private void ExecuteViewDetailsCommand()
        {
            MessengerInstance.Send(new ContextMenuActionStartMessage(this, ContextMenuAction.ViewDetails));
        }

        [AutoNotifierChanged(nameof(OnDescriptionChanged))]
        public string Description
        {
            get => description;
            set
            {
                var vm = this;
                // Notifications are raised only for a real change, so setting the same text twice
                // does not refresh bindings or the edit command.
                if (description != value)
                {
                    description = value;
                    vm.OnPropertyChanged(nameof(HasDescription));
                    vm.OnPropertyChanged(nameof(Description));
                    vm.OnDescriptionChanged();
                }
            }
        }

        private void OnDescriptionChanged()
        {
            EditDescriptionCommand?.RaiseCanExecuteChanged();
        }

        [AutoCommand]
        public AsyncRelayCommand EditDescriptionCommand => editDescriptionCommand ??= new AsyncRelayCommand(ExecuteEditDescriptionCommand, CanExecuteEditDescriptionCommand);

        /// <summary>
        /// Disabled while busy or until the asynchronous permission check has returned true.
        /// </summary>
        private bool CanExecuteEditDescriptionCommand() => !IsBusy && canEditNotes;

        private async Task LoadCanEditNotesAsync()
        {
            // Awaits the permission service, then refreshes the command so a button bound before
            // the check finished becomes enabled.
            canEditNotes = await permissionService.CanEditNotes(Item);
            editDescriptionCommand?.RaiseCanExecuteChanged();
        }

        private async Task ExecuteEditDescriptionCommand()
        {
            // Trims first so the value saved and the value shown match, for example "  note "
            // becomes "note".
            Description = Description?.Trim();
            IsBusy = true;
            try
            {
                await actionService.ItemActions.EditNotesAsync(Item, Description);
            }
            catch (Exception)
            {
                // On any failure the text reverts to Item.Description, the last value copied from
                // the server, and the exception is not rethrown.
                Description = Item.Description;
            }
            // Reached after both success and a handled failure, so the view is never left busy by
            // a failed save.
            IsBusy = false;
        }

        public string Key { get; }

        /// <summary>
        /// Prefers the item's current URI and falls back to the one captured when the view model
        /// was created.
        /// </summary>
        public Uri ItemUrl => Item.GetObjectUri(true) ?? initialUri;
        
        public Item Item { get; }

        /// <summary>
        /// Set semantics keep each selected access control at most once.
        /// </summary>
        public HashSet<AccessControlViewModel> SelectedUsers { get; }

        /// <summary>
        /// Folder and File are type tests on Item, so for a given Item at most one of them is
        /// non-null.
        /// </summary>
        public Folder Folder => Item as Folder;
        public bool IsFolder => Folder != null;

        public File File => Item as File;

        public string Name => Item.Name;

        /// <summary>
        /// Gives bindings an empty string instead of null when the item has no name.
        /// </summary>
        public string DisplayName => Item.Name ?? string.Empty;

        public string CreatorName
        {
            get => creatorName;
            private set
            {
                if (creatorName != value)
                {
                    creatorName = value;
                    OnPropertyChanged(nameof(CreatorName));
                }
            }
        }

        public bool HasVirusWarning
        {
            get => hasVirusWarning;
            private set
            {
                if (hasVirusWarning == value) return;
                hasVirusWarning = value;
                OnPropertyChanged(nameof(HasVirusWarning));
            }
        }

        /// <summary>
        /// Whitespace-only text counts as no description, matching the trim applied before saving.
        /// </summary>
        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
        /// <summary>
        /// A null flag from the server is treated as a single version.
        /// </summary>
        public bool HasMultipleVersions => Item.HasMultipleVersions ?? false;

        /// <summary>
        /// Reads the checked-out state from File, which is null when Item is a folder.
        /// </summary>
        public bool IsCheckedOut => File.IsCheckedOut();

        public bool OutForSignature
        {
            get => outForSignature;
            private set
            {
                if (outForSignature == value) return;
                outForSignature = value;
                OnPropertyChanged(nameof(OutForSignature));
            }
        }

        /// <summary>
        /// Any Favorite object on the item counts as favourite; its contents are not inspected.
        /// </summary>
        public bool IsFavorite => Item.Favorite != null;

        /// <summary>
        /// Clears IsLoaded first so bindings treat the view as not loaded while the fetch runs;
        /// IsBusy is reset in finally whatever the outcome.
        /// </summary>
        public async Task LoadAsync(CancellationToken ct)
        {
            try
            {
                IsLoaded = false;
                IsBusy = true;

                // The capabilities are passed to the details request below, so they must be
                // fetched first.
                var itemCapabilities = await capabilityService.GetCapabilitiesAsync(Item);

                // Get more details about the item (optimally using the capabilities we just got)
                var updatedItem = await remoteItemService.GetForViewDetails(Item, itemCapabilities, ct);

                // A null result leaves the existing values and badge flags unchanged, but IsLoaded
                // still becomes true.
                if (updatedItem != null)
                {
                    // The details screen displays Description, CreatorName and LastUploadDate. The last two of
                    // these are loaded lazily, so we need to update them now.
                    Item.Description = updatedItem.Description;
                    // Copies the description into Item first and then into the view model
                    // property, so a later failed edit reverts to this fresh value.
                    Description = Item.Description;
                    Item.CreatorFirstName = updatedItem.CreatorFirstName;
                    Item.CreatorLastName = updatedItem.CreatorLastName;
                    Item.CreationDate = updatedItem.CreationDate;
                    Item.ClientCreatedDate = updatedItem.CreationDate;
                    Item.ClientModifiedDate = updatedItem.ClientModifiedDate;
                    // Virus and e-signature data exist only on files, so they are copied only when
                    // both objects are files.
                    if (Item is File viewModelFileItem && updatedItem is File updatedFileItem)
                    {
                        viewModelFileItem.VirusStatus = updatedFileItem.VirusStatus;
                        viewModelFileItem.ESignatureDocument = updatedFileItem.ESignatureDocument;
                    }

                    // Plain concatenation: first name "Ann" with a null last name gives "Ann "
                    // with a trailing space.
                    CreatorName = Item.CreatorFirstName + " " + Item.CreatorLastName;
                    LastUploadDate = Item.LocalCreatedDate().LocalDateTime;
                    OutForSignature = (Item as File)?.ESignatureDocument != null;
                    // A missing virus status falls back to the enum default through
                    // GetValueOrDefault, and a folder gives null, so neither counts as a warning.
                    HasVirusWarning = (Item as File)?.VirusStatus.Enum.GetValueOrDefault() == FileVirusStatus.VirusWarning;

                    // Compute whether this item is to display any status indicator badges.
                    HasStatusIndicators = HasVirusWarning || IsCheckedOut || OutForSignature || IsFavorite || FileExpiresSoon || HasMultipleVersions;
                }

                // Reached only when both awaits succeed; any exception logs its message and leaves
                // IsLoaded false.
                IsLoaded = true;
            }
            catch (Exception e)
            {
                AppService.LoggingService.Error(e.Message);
                IsLoaded = false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Fills AccessControls for a folder, sorted for display, and records which entry applies
        /// to the current user so each row can be initialised with it.
        /// </summary>
        public async Task LoadAccessControlsAsync()
        {
            // Show Permissions tab only when view model is for a folder and the user is authenticated...
            if (!IsFolder || !AppService.UserConnectionService.IsUserConnected)
            {
                return;
            }

            // NotNull is applied to the folder's url before the connector check below.
            var url = Folder.url.NotNull(nameof(Folder.url));

            // ...and only when this isn't a connector item...
            if (url.IsConnectorItem())
            {
                return;
            }

            try
            {
                // The owner is stored on Item before the ACL view models are built, because
                // InitializeAccessControl reads Item.Owner to set IsOwner.
                var infoItem = await remoteItemService.GetFolderOwner(Folder);

                Item.Owner = infoItem;

                // Principal is expanded because matching and sorting below read Principal.Id and
                // the principal's names.
                var acls = await AppService.MeldaRixClient.AccessControls
                    .GetByItem(((ODataObject)Folder).GetObjectUri(false))
                    .Expand("Principal")
                    .ExecuteAsync(CancellationToken.None);

                if (acls?.Feed == null)
                {
                    AppService.LoggingService.Info($@"{LogTag} - {nameof(LoadAccessControlsAsync)}: API returned no items");
                    return;
                }


                // Looks first for an entry whose principal is the signed-in user; if none is
                // found, a matching group entry is used as the user's access control.
                var userId = IdentityService.AppUser?.Id;
                var currentUserAccessControl = acls.Feed.FirstOrDefault(x => x.Principal.Id == userId);
                if (currentUserAccessControl == null)
                {
                    // Groups are fetched only when some principal id begins with "g"; those
                    // entries are then matched by id against the groups returned for the user.
                    if (acls.Feed.Any(x => x.Principal.Id.StartsWith("g")))
                    {
                        var groupsByUser = await AppService.MeldaRixClient.Groups
                            .GetByUser(IdentityService.AppUser?.url)
                            .ExecuteAsync(CancellationToken.None);

                        if (groupsByUser?.Feed == null)
                        {
                            AppService.LoggingService.Info($"{LogTag} - {nameof(LoadAccessControlsAsync)}: API returned no groups for this user");
                            return;
                        }

                        var userGroupAccessControls = acls.Feed.Where(acl => acl.Principal.Id.StartsWith("g") && groupsByUser.Feed.Any(userGroup => userGroup.Id == acl.Principal.Id));
                        // Takes the first matching group entry; when there is none,
                        // currentUserAccessControl stays null and rows keep their existing
                        // CurrentUserAccessControl.
                        currentUserAccessControl = userGroupAccessControls?.FirstOrDefault();
                    }
                }

                // Sorts owner first and super users next, because false sorts before true on the
                // negated flags, then by name. Users use FullName, then LastName, then FirstName;
                // other principals use Principal.Name.
                AccessControls = new ObservableCollection<AccessControlViewModel>(
                    acls.Feed.Select(x => GetAccessControlViewModel(currentUserAccessControl, x))
                        .OrderBy(x => !x.IsOwner)
                        .ThenBy(x => !x.IsSuperUsers)
                        .ThenBy(x =>
                        {
                            var user = x.AccessControl.Principal as User;
                            if (user != null)
                            {
                                if (!string.IsNullOrEmpty(user.FullName))
                                {
                                    return user.FullName;
                                }
                                if (!string.IsNullOrEmpty(user.LastName))
                                {
                                    return user.LastName;
                                }
                                if (!string.IsNullOrEmpty(user.FirstName))
                                {
                                    return user.FirstName;
                                }
                            }
                            return x.AccessControl.Principal.Name;
                        })
                );
            }
            catch (Exception e)
            {
                // Exceptions are always swallowed here, and reported only while a connection
                // exists.
                if (AppService.ConnectionService.IsConnected())
                {
                    AppService.ReportingService.HandledException(e);
                }
            }
        }

        /// <summary>
        /// Assigning a new collection moves the CollectionChanged handler from the old collection
        /// to the new one, so items added later are initialised the same way as the loaded ones.
        /// </summary>
        public ObservableCollection<AccessControlViewModel> AccessControls
        {
            get => accessControls;
            set
            {
                if (accessControls != value)
                {
                    if (accessControls != null)
                    {
                        accessControls.CollectionChanged -= AccessControls_CollectionChanged;
                    }
                    accessControls = value;
                    RaisePropertyChanged(nameof(AccessControls));
                    if (value != null)
                    {
                        // Removing before adding keeps a single subscription, even if the same
                        // collection is assigned again after another one.
                        value.CollectionChanged -= AccessControls_CollectionChanged;
                        value.CollectionChanged += AccessControls_CollectionChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the item service no longer finds anything at the item's local path;
        /// the cast requires Item to implement IFileSystemItem.
        /// </summary>
        public async Task<bool> ShouldCloseWindow()
        {
            var path = ((IFileSystemItem) Item).LocalPath;

            return await itemService.GetAsync(path) == null;
        }

        public bool FileExpiresSoon
        {
            get
            {
                // Only a future expiry counts; ExpirationTimeSpan is zero when there is no date or
                // the date has passed.
                if (ExpirationTimeSpan.TotalMilliseconds > 0)
                {
                    var days = 7;
                    // Uses whole days only: 7 days 23 hours gives Days = 7 and counts as soon,
                    // while 8 days 1 hour does not.
                    return ExpirationTimeSpan.Days <= days;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds a tooltip from up to three non-zero parts of the remaining time, choosing the
        /// singular or plural unit for each, and returns null when nothing is left to show.
        /// </summary>
        public string ExpirationStatus
        {
            get
            {
                string message = null;
                if (ExpirationTimeSpan.TotalMilliseconds > 0)
                {
                    var daySuffix = ExpirationTimeSpan.Days == 1 ? AppResources.Time_Day : AppResources.Time_Days;
                    var hourSuffix = ExpirationTimeSpan.Hours == 1 ? AppResources.Time_Hour : AppResources.Time_Hours;
                    var minuteSuffix = ExpirationTimeSpan.Minutes == 1 ? AppResources.Time_Minute : AppResources.Time_Minutes;

                    // Each part is tested on its own: 2 days, 0 hours and 5 minutes take the days
                    // branch and format days with minutes using the two-part template.
                    var days = ExpirationTimeSpan.Days > 0;
                    var hours = ExpirationTimeSpan.Hours > 0;
                    var minutes = ExpirationTimeSpan.Minutes > 0;

                    // Less than one whole minute remaining makes all three flags false, so message
                    // stays null even though the expiry is in the future.
                    if (days && hours && minutes)
                    {
                        message = string.Format(AppResources.ToolTip_ItemExpiresSoon_All, ExpirationTimeSpan.Days, daySuffix, ExpirationTimeSpan.Hours, hourSuffix, ExpirationTimeSpan.Minutes, minuteSuffix);
                    }
                    else if (days)
                    {
                        if (hours)
                        {
                            message = string.Format(AppResources.Tooltip_ItemExpiresSoon_Double, ExpirationTimeSpan.Days, daySuffix, ExpirationTimeSpan.Hours, hourSuffix);
                        }
                        else if (minutes)
                        {
                            message = string.Format(AppResources.Tooltip_ItemExpiresSoon_Double, ExpirationTimeSpan.Days, daySuffix, ExpirationTimeSpan.Minutes, minuteSuffix);
                        }
                        else
                        {
                            message = string.Format(AppResources.Tooltip_ItemExpiresSoon_Single, ExpirationTimeSpan.Days, daySuffix);
                        }
                    }
                    else if (hours)
                    {
                        if (minutes)
                        {
                            message = string.Format(AppResources.Tooltip_ItemExpiresSoon_Double, ExpirationTimeSpan.Hours, hourSuffix, ExpirationTimeSpan.Minutes, minuteSuffix);
                        }
                        else
                        {
                            message = string.Format(AppResources.Tooltip_ItemExpiresSoon_Single, ExpirationTimeSpan.Hours, hourSuffix);
                        }
                    }
                    else if (minutes)
                    {
                        message = string.Format(AppResources.Tooltip_ItemExpiresSoon_Single, ExpirationTimeSpan.Minutes, minuteSuffix);
                    }
                }
                // Collapses a doubled period that the formatted text can contain; a null message
                // stays null.
                return message?.Replace("..", ".");
            }
        }

        public string CheckedOutStatus
        {
            get
            {
                // Reading the property starts a background load the first time a checked-out file
                // has no text yet; the current value is returned at once, and a notification
                // follows when the load completes.
                if (string.IsNullOrWhiteSpace(checkedOutStatus) && IsCheckedOut)
                {
                    LoadCheckedOutStatusAsync().Forget();
                }
                return checkedOutStatus;
            }
        }

        public async Task LoadCheckedOutStatusAsync()
        {
            if (File == null)
            {
                return;
            }

            // Claims the load by setting the field to empty inside the lock, so later callers see
            // a non-null value and return; the empty text also stops the getter's blank check from
            // succeeding once a load has finished.
            lock (checkedOutStatusLock)
            {
                if (checkedOutStatus != null)
                {
                    return;
                }
                checkedOutStatus = string.Empty;
            }

            // A null answer counts as not checked out by the current user, which decides below
            // whether the lock owner must be fetched from the server.
            var checkedOutByCurrentUser = File.IsCheckedOutByCurrentUser(AppService.MeldaRixClient, IdentityService.AppUser) ?? false;

            var supportsFileLock = await permissionService.GetSupportsFileLock(Item);
            var supportsCheckout = await permissionService.GetSupportsCheckOut(Item);

            // A file lock takes precedence over a plain checkout; if neither applies, the status
            // stays empty.
            if (supportsFileLock && File.FileLockInfo != null)
            {
                var lockExpiresAt = GetFileLockExpirationDate(File.FileLockInfo);
                var lockExpiresAtString = lockExpiresAt.ToLocalTime().GetConvertedDateTime("datetime");
                // Reuses the signed-in user when they hold the lock, saving a user request.
                var user = checkedOutByCurrentUser ? IdentityService.AppUser : await AppService.MeldaRixClient.Users.Get(File.FileLockInfo.Owner.Id).ExecuteAsync();
                checkedOutStatus = string.Format(AppResources.ViewDetails_Status_UserExpiresDate, user.FullNameShort, lockExpiresAtString);
            }
            else if (supportsCheckout && File.LockedBy != null)
            {
                checkedOutStatus = string.Format(AppResources.ViewDetails_Status_ByUser, File.LockedBy.FullNameShort);
            }

            // Raised after every completed load, including one that left the text empty, so
            // bindings read the final value.
            RaisePropertyChanged(nameof(CheckedOutStatus));
        }

        public DateTime? LastUploadDate
        {
            get => lastUploadDate;
            private set
            {
                if (lastUploadDate == value) return;

                lastUploadDate = value;
                OnPropertyChanged(nameof(LastUploadDate));
            }
        }

        public bool HasStatusIndicators
        {
            get => hasStatusIndicators;
            private set
            {
                if (hasStatusIndicators == value) return;
                hasStatusIndicators = value;
                OnPropertyChanged(nameof(HasStatusIndicators));
            }
        }


        /// <summary>
        /// Remaining time until the item's expiration, read in local time; it is zero when there is
        /// no expiration date or the date has already passed.
        /// </summary>
        private TimeSpan ExpirationTimeSpan
        {
            get
            {
                if (Item.ExpirationDate.HasValue)
                {
                    // ExpirationDate is treated as UTC and converted to local time so it can be
                    // compared with DateTime.Now.
                    var LocalExpirationDate = TimeZoneInfo.ConvertTimeFromUtc(Item.ExpirationDate.Value, TimeZoneInfo.Local);
                    if (LocalExpirationDate > DateTime.Now)
                    {
                        return LocalExpirationDate.Subtract(DateTime.Now);
                    }
                }
                return default;
            }
        }

        /// <summary>
        /// Without an explicit date, the expiry is estimated as half the lock timeout from now: a
        /// 60-minute timeout gives 30 minutes, and a missing timeout defaults to 24 hours, giving
        /// 12.
        /// </summary>
        private static DateTime GetFileLockExpirationDate(FileLock fileLock)
        {
            if (!fileLock.ExpirationDate.HasValue)
            {
                var timeout = fileLock.ExpirationTimeInMinutes.HasValue ? TimeSpan.FromMinutes(fileLock.ExpirationTimeInMinutes.Value) : TimeSpan.FromHours(24);
                var halfTimeout = new TimeSpan(timeout.Ticks / 2);
                return DateTime.Now.Add(halfTimeout);
            }
            else
            {
                var date = fileLock.ExpirationDate.Value;
                // An unspecified kind is relabelled as UTC with the same ticks, so the ToLocalTime
                // call in LoadCheckedOutStatusAsync shifts it rather than treating it as local.
                if (date.Kind == DateTimeKind.Unspecified)
                {
                    date = new DateTime(date.Ticks, DateTimeKind.Utc);
                }
                return date;
            }
        }

        private AccessControlViewModel GetAccessControlViewModel(AccessControl currentUser, AccessControl accessControl)
        {
            // The view model is looked up by access-control id, and AccessControl is assigned
            // before initialisation because InitializeAccessControl reads it.
            var vm = vmService.GetAccessControlViewModel(accessControl.Id);
            vm.AccessControl = accessControl;
            InitializeAccessControl(currentUser, vm);
            return vm;
        }

        private void AccessControls_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removals and resets carry no new items and need no initialisation.
            if (e.NewItems == null)
            {
                return;
            }

            var userId = IdentityService.AppUser?.Id;
            // Matches the current user only by principal id here; unlike LoadAccessControlsAsync,
            // it does not fall back to group entries.
            var currentUserAccessControl = AccessControls.FirstOrDefault(x => x.AccessControl?.Principal?.Id == userId);
            // Each added row is initialised with the current user's entry, or null when no entry
            // matches.
            foreach (var accessControl in e.NewItems.OfType<AccessControlViewModel>())
            {
                InitializeAccessControl(currentUserAccessControl?.AccessControl, accessControl);
            }
        }

        private void InitializeAccessControl(AccessControl currentUser, AccessControlViewModel accessControl)
        {
            // IsOwner is set only when the owner is known; otherwise the row keeps its existing
            // value.
            if (Item.Owner != null)
            {
                accessControl.IsOwner = accessControl.AccessControl.Principal.Id == Item.Owner.Id;
            }
            accessControl.Folder = Item as Folder;
            // A null current-user entry keeps any value the row already has, instead of clearing
            // it.
            if (currentUser != null)
            {
                accessControl.CurrentUserAccessControl = currentUser;
            }
            accessControl.PrincipalToContact(vmService);
        }


        /// <summary>
        /// Only raises notifications so bindings re-read these values; HasStatusIndicators itself
        /// is recomputed only by LoadAsync.
        /// </summary>
        private void HandleItemVersionsDeletedMessage(ItemVersionsDeletedMessage msg)
        {
            OnPropertyChanged(nameof(HasMultipleVersions));
            OnPropertyChanged(nameof(HasStatusIndicators));
        }

        /// <summary>
        /// Exposes the base IsVisible through the interface given to the auto-close poller.
        /// </summary>
        bool? IAutoCloseViewModel.IsVisible => IsVisible;
    }
}
