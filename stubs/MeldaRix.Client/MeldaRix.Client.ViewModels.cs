// Stand-in for the product's shared view-model library: MeldaRix.Client.ViewModels.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui;

namespace MeldaRix.Client.ViewModels
{
    /// <summary>
    /// The base of the client's view models: the app services, busy/loaded state, and the
    /// handling of failed actions (reported, then sent as an ErrorMessage).
    /// </summary>
    public abstract class SFViewModelBase : ViewModelBase
    {
        private const int CertificateExpiredHResult = -2147012859;
        private const int CertificateBadHostHResult = -2147012858;
        private const int CertificateSelfSignedHResult = -2147012851;

        private bool isBusy;
        private bool isLoaded;
        private bool isInUse;
        private bool? isVisible;

        protected SFViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(messenger)
        {
            AppService = appService;
            DispatcherService = dispatcherService;
            IdentityService = identityService;
            RegisterMessages();
        }

        public IAppService AppService { get; }

        public IUIDispatcherService DispatcherService { get; }

        public IIdentityService IdentityService { get; }

        protected IMeldaRixClient MeldaRixClient => AppService.MeldaRixClient;

        protected IReportingService ReportingService => AppService.ReportingService;

        protected IActionService ActionService => CommonServiceLocator.ServiceLocator.Current.GetInstance<IActionService>();

        public bool IsBusy
        {
            get => isBusy;
            set => Set(ref isBusy, value);
        }

        public bool IsLoaded
        {
            get => isLoaded;
            set => Set(ref isLoaded, value);
        }

        public bool IsInUse
        {
            get => isInUse;
            set => Set(ref isInUse, value);
        }

        /// <summary>
        /// Null until a view has shown or hidden the view model.
        /// </summary>
        public bool? IsVisible
        {
            get => isVisible;
            set => Set(ref isVisible, value);
        }

        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Names the property by an expression that reads it, e.g. () => IsBusy.
        /// </summary>
        public void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged(propertyExpression);
        }

        public virtual void Reset()
        {
            IsBusy = false;
            IsLoaded = false;
        }

        /// <summary>
        /// Runs from the constructor, so an override may use only what the base has set.
        /// </summary>
        protected virtual void RegisterMessages()
        {
        }

        protected async Task<ActionResult<T>> ExecuteActionAsync<T>(Task<ActionResult<T>> action, BreadcrumbBase breadcrumb)
        {
            ReportingService.LeaveBreadcrumb(breadcrumb.Breadcrumb);
            ActionResult<T> result;
            try
            {
                result = await action;
            }
            catch (Exception exception)
            {
                result = new ActionResult<T>(exception);
            }

            if (!result.Success)
            {
                HandleActionResult(result.Exception, breadcrumb);
            }

            return result;
        }

        /// <summary>
        /// False when the action threw; the failure has then been handled.
        /// </summary>
        protected async Task<bool> SafeActionExecute(Func<Task> action, BreadcrumbBase breadcrumb)
        {
            try
            {
                await action();
                return true;
            }
            catch (Exception exception)
            {
                HandleActionResult(exception, breadcrumb);
                return false;
            }
        }

        /// <summary>
        /// Reports the failure (or only logs it when it is ignorable) and tells the user through an
        /// ErrorMessage, except for a cancelled task.
        /// </summary>
        protected void HandleActionResult(Exception actionException, BreadcrumbBase breadcrumb, bool suppressException = false)
        {
            if (actionException == null || suppressException)
            {
                return;
            }

            if (actionException.IsIgnorableException())
            {
                AppService.LoggingService.Error(actionException);
            }
            else
            {
                ReportingService.HandledException(actionException);
            }

            if (actionException is TaskCanceledException)
            {
                return;
            }

            Exception finalException = null;
            if (actionException is HttpRequestException httpRequestException)
            {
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

            if (finalException == null)
            {
                finalException = breadcrumb == null ? actionException : breadcrumb.ToException(actionException);
            }

            MessengerInstance.Send(new ErrorMessage(finalException, breadcrumb?.Breadcrumb ?? string.Empty, this));
        }
    }

    /// <summary>
    /// A view model whose window closes by itself once the view model is no longer visible.
    /// </summary>
    public interface IAutoCloseViewModel
    {
        bool? IsVisible { get; }
    }

    public enum MeldaRixOperation
    {
        CheckIn,
        CheckOut,
        DiscardCheckOut,
        EditNote
    }

    public enum ConnectorAuthResult
    {
        Success,
        Failed,
        Skipped
    }

    /// <summary>
    /// A header a connector's sign-in page asks for.
    /// </summary>
    public class AuthenticationHeader
    {
        public AuthenticationHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    /// <summary>
    /// A recipient or address-book entry.
    /// </summary>
    public class ContactViewModel : SFViewModelBase
    {
        private readonly string key;
        private Contact contact;
        private bool isAdded;
        private bool isSelected;
        private bool requireAllInformation;
        private bool requireCompanyInfo;
        private bool addToPersonalAddressBook;
        private RelayCommand createContactCommand;

        public ContactViewModel(string key, IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.key = key;
        }

        public Contact Contact
        {
            get => contact;
            set
            {
                if (Set(ref contact, value))
                {
                    RaisePropertyChanged(nameof(Email));
                }
            }
        }

        public string Email => Contact?.Email;

        public bool IsAdded
        {
            get => isAdded;
            set => Set(ref isAdded, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set => Set(ref isSelected, value);
        }

        public bool RequireAllInformation
        {
            get => requireAllInformation;
            set => Set(ref requireAllInformation, value);
        }

        public bool RequireCompanyInfo
        {
            get => requireCompanyInfo;
            set => Set(ref requireCompanyInfo, value);
        }

        public bool AddToPersonalAddressBook
        {
            get => addToPersonalAddressBook;
            set => Set(ref addToPersonalAddressBook, value);
        }

        /// <summary>
        /// Replaces what creating the contact does.
        /// </summary>
        public Action CreateContactOverride { get; set; }

        /// <summary>
        /// Creates the contact entered: runs CreateContactOverride when one is set.
        /// </summary>
        public RelayCommand CreateContactCommand => createContactCommand ??= new RelayCommand(() => CreateContactOverride?.Invoke());

        /// <summary>
        /// The contact's server id, or the key this view model was made with while it has none.
        /// </summary>
        public string ViewModelId()
        {
            return Contact?.Id ?? key;
        }

        public override void Reset()
        {
            base.Reset();
            Contact = null;
            IsAdded = false;
            IsSelected = false;
            RequireAllInformation = false;
            RequireCompanyInfo = false;
            AddToPersonalAddressBook = false;
            CreateContactOverride = null;
        }
    }

    /// <summary>
    /// One entry of a folder's permissions.
    /// </summary>
    public class AccessControlViewModel : SFViewModelBase
    {
        private const string SuperUsersGroupName = "Super Users";

        private AccessControl accessControl;
        private AccessControl currentUserAccessControl;
        private ContactViewModel contactViewModel;
        private Folder folder;
        private bool isOwner;

        public AccessControlViewModel(string key, IAppService appService, IMessenger messenger, IViewModelService vmService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            Key = key;
        }

        public string Key { get; }

        public AccessControl AccessControl
        {
            get => accessControl;
            set
            {
                if (Set(ref accessControl, value))
                {
                    RaisePropertyChanged(nameof(IsSuperUsers));
                }
            }
        }

        /// <summary>
        /// The entry that gives the signed-in user access to the folder.
        /// </summary>
        public AccessControl CurrentUserAccessControl
        {
            get => currentUserAccessControl;
            set => Set(ref currentUserAccessControl, value);
        }

        public ContactViewModel ContactViewModel
        {
            get => contactViewModel;
            private set => Set(ref contactViewModel, value);
        }

        public Folder Folder
        {
            get => folder;
            set => Set(ref folder, value);
        }

        public bool IsOwner
        {
            get => isOwner;
            set => Set(ref isOwner, value);
        }

        public bool IsSuperUsers => AccessControl?.Principal is Group group
            && string.Equals(group.Name, SuperUsersGroupName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Takes the access of another entry, keeping this entry's principal.
        /// </summary>
        public void CopyAccessControl(AccessControlViewModel source)
        {
            AccessControl = new AccessControl
            {
                Item = source.AccessControl?.Item ?? Folder,
                Principal = AccessControl?.Principal,
                Actions = source.AccessControl?.Actions ?? 0
            };
        }

        /// <summary>
        /// Shows the entry's principal as a contact.
        /// </summary>
        public void PrincipalToContact(IViewModelService vmService)
        {
            var principal = AccessControl?.Principal;
            if (principal == null)
            {
                ContactViewModel = null;
                return;
            }

            ContactViewModel = new ContactViewModel(principal.Id, AppService, MessengerInstance, DispatcherService, IdentityService)
            {
                Contact = principal as Contact ?? new Contact
                {
                    Id = principal.Id,
                    url = principal.url,
                    Email = principal.Email,
                    Username = principal.Username,
                    Name = principal.Name,
                    FirstName = (principal as User)?.FirstName ?? principal.Name,
                    LastName = (principal as User)?.LastName
                }
            };
        }
    }

    /// <summary>
    /// The personal, shared and group address books, each loaded once from the contact service.
    /// </summary>
    public class AddressBookViewModel : SFViewModelBase
    {
        private readonly IContactService contactService;
        private ObservableCollection<ContactViewModel> currentCollection;

        public AddressBookViewModel(IAppService appService, IMessenger messenger, IContactService contactService, IViewModelService vmService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.contactService = contactService;
        }

        public ObservableCollection<ContactViewModel> PersonalContacts { get; } = new ObservableCollection<ContactViewModel>();

        public ObservableCollection<ContactViewModel> SharedContacts { get; } = new ObservableCollection<ContactViewModel>();

        public ObservableCollection<ContactViewModel> DistributionGroups { get; } = new ObservableCollection<ContactViewModel>();

        /// <summary>
        /// The address book shown.
        /// </summary>
        public ObservableCollection<ContactViewModel> CurrentCollection
        {
            get => currentCollection;
            set => Set(ref currentCollection, value);
        }

        public ObservableCollection<ContactViewModel> FilterResults { get; } = new ObservableCollection<ContactViewModel>();

        protected async Task ExecuteLoadPersonalContactsAsync(CancellationToken cancellationToken)
        {
            Fill(PersonalContacts, await contactService.GetPersonalContactsAsync(cancellationToken));
        }

        protected async Task ExecuteLoadSharedContactsAsync(CancellationToken cancellationToken)
        {
            Fill(SharedContacts, await contactService.GetSharedContactsAsync(cancellationToken));
        }

        protected async Task ExecuteLoadDistributionGroupsAsync(CancellationToken cancellationToken)
        {
            Fill(DistributionGroups, await contactService.GetDistributionGroupsAsync(cancellationToken));
        }

        public override void Reset()
        {
            base.Reset();
            PersonalContacts.Clear();
            SharedContacts.Clear();
            DistributionGroups.Clear();
        }

        private void Fill(ObservableCollection<ContactViewModel> target, IEnumerable<Contact> contacts)
        {
            target.Clear();
            foreach (var contact in contacts)
            {
                target.Add(new ContactViewModel(contact.Id, AppService, MessengerInstance, DispatcherService, IdentityService) { Contact = contact });
            }
        }
    }

    /// <summary>
    /// The options of a share: expiry, notifications, login, downloads, link to the latest
    /// version, access right and encryption.
    /// </summary>
    public abstract class MessageOptionsViewModel : SFViewModelBase
    {
        private ShareExpiration selectedExpirationOption;
        private ShareAccessRight selectedAccessRight;
        private bool encryptEmail;
        private bool notifyMe;
        private bool requireRecipientLogin;
        private bool sendMeACopy;
        private int maxDownloads = -1;
        private bool linkToLatest = true;
        private bool enableLinkToLatest = true;
        private string shareAccessLevelWarning;

        protected MessageOptionsViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            AccessRights.CollectionChanged += (sender, args) => RaisePropertyChanged(nameof(SupportsAccessRights));
        }

        public ObservableCollection<ShareExpiration> ExpirationOptions { get; } = new ObservableCollection<ShareExpiration>();

        public ShareExpiration SelectedExpirationOption
        {
            get => selectedExpirationOption;
            set => Set(ref selectedExpirationOption, value);
        }

        public ObservableCollection<ShareAccessRight> AccessRights { get; } = new ObservableCollection<ShareAccessRight>();

        public ShareAccessRight SelectedAccessRight
        {
            get => selectedAccessRight;
            set => Set(ref selectedAccessRight, value);
        }

        /// <summary>
        /// A choice of access rights exists only when the server offers more than one.
        /// </summary>
        public bool SupportsAccessRights => AccessRights.Count > 1;

        public bool EncryptEmail
        {
            get => encryptEmail;
            set => Set(ref encryptEmail, value);
        }

        public bool NotifyMe
        {
            get => notifyMe;
            set => Set(ref notifyMe, value);
        }

        public bool RequireRecipientLogin
        {
            get => requireRecipientLogin;
            set => Set(ref requireRecipientLogin, value);
        }

        public bool SendMeACopy
        {
            get => sendMeACopy;
            set => Set(ref sendMeACopy, value);
        }

        /// <summary>
        /// -1 allows any number of downloads.
        /// </summary>
        public int MaxDownloads
        {
            get => maxDownloads;
            set => Set(ref maxDownloads, value);
        }

        public bool LinkToLatest
        {
            get => linkToLatest;
            set
            {
                if (Set(ref linkToLatest, value))
                {
                    RaisePropertyChanged(nameof(EffectiveLinkToLatest));
                }
            }
        }

        public bool EnableLinkToLatest
        {
            get => enableLinkToLatest;
            set
            {
                if (Set(ref enableLinkToLatest, value))
                {
                    RaisePropertyChanged(nameof(EffectiveLinkToLatest));
                }
            }
        }

        public bool EffectiveLinkToLatest => LinkToLatest && EnableLinkToLatest;

        public string ShareAccessLevelWarning
        {
            get => shareAccessLevelWarning;
            set => Set(ref shareAccessLevelWarning, value);
        }

        /// <summary>
        /// The expiry in days; -1 never expires.
        /// </summary>
        public int ExpirationDays => SelectedExpirationOption?.ExpirationDays ?? ShareExpiration.Never.ExpirationDays;
    }

    /// <summary>
    /// The message options of a send or request, loaded from the signed-in user's saved defaults.
    /// </summary>
    public class SendMessageOptionsViewModel : MessageOptionsViewModel
    {
        private const int DefaultMaxExpirationDays = 366;

        private SendType sendType;
        private ShareActionType shareActionType;

        public SendMessageOptionsViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public SendType SendType
        {
            get => sendType;
            set => Set(ref sendType, value);
        }

        public ShareActionType ShareActionType
        {
            get => shareActionType;
            set => Set(ref shareActionType, value);
        }

        /// <summary>
        /// Fills the choices from the account and the server, then selects the user's defaults.
        /// </summary>
        public async Task LoadAsync()
        {
            IsBusy = true;
            try
            {
                var user = IdentityService.LocalUser;
                var maxDays = IdentityService.AppUser?.Account?.Preferences?.ShareIDMaxExpirationDays ?? DefaultMaxExpirationDays;
                var expirationOptions = ShareExpiration.GetExpirationOptions(maxDays);
                ExpirationOptions.SyncWith(expirationOptions.Item1);
                var expirationDays = user?.Send_Expiration ?? expirationOptions.Item2.ExpirationDays;
                SelectedExpirationOption = ExpirationOptions.FirstOrDefault(e => e.ExpirationDays == expirationDays) ?? expirationOptions.Item2;

                var accessRights = MeldaRixClient == null
                    ? null
                    : await MeldaRixClient.Shares.GetAccessRights(ShareActionType).ExecuteAsync();
                AccessRights.SyncWith(accessRights?.Feed ?? new List<ShareAccessRight>());
                SelectedAccessRight = AccessRights.FirstOrDefault(r => r.AccessRightType == user?.Send_ShareAccessRight?.AccessRightType)
                    ?? AccessRights.FirstOrDefault(r => r.AccessRightType == ShareAccessRightType.FullControl)
                    ?? AccessRights.FirstOrDefault();

                NotifyMe = user?.Send_NotifyMeOnDownload ?? false;
                RequireRecipientLogin = user?.Send_RequireRecipientLogin ?? false;
                SendMeACopy = user?.Send_SendMeACopy ?? false;
                MaxDownloads = user?.Send_MaxDownloads ?? -1;
                LinkToLatest = user?.Send_LinkToLatest ?? true;
                EncryptEmail = user?.Send_EncryptEmail ?? false;
                IsLoaded = true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void CopyOptionsTo(SendMessageOptionsViewModel target)
        {
            target.ExpirationOptions.SyncWith(ExpirationOptions);
            target.AccessRights.SyncWith(AccessRights);
            target.SendType = SendType;
            target.ShareActionType = ShareActionType;
            target.SelectedExpirationOption = SelectedExpirationOption;
            target.SelectedAccessRight = SelectedAccessRight;
            target.EncryptEmail = EncryptEmail;
            target.NotifyMe = NotifyMe;
            target.RequireRecipientLogin = RequireRecipientLogin;
            target.SendMeACopy = SendMeACopy;
            target.MaxDownloads = MaxDownloads;
            target.LinkToLatest = LinkToLatest;
            target.EnableLinkToLatest = EnableLinkToLatest;
            target.ShareAccessLevelWarning = ShareAccessLevelWarning;
        }

        public override void Reset()
        {
            base.Reset();
            ExpirationOptions.Clear();
            AccessRights.Clear();
            SelectedExpirationOption = null;
            SelectedAccessRight = null;
            EncryptEmail = false;
            NotifyMe = false;
            RequireRecipientLogin = false;
            SendMeACopy = false;
            MaxDownloads = -1;
            LinkToLatest = true;
            EnableLinkToLatest = true;
            ShareAccessLevelWarning = null;
        }
    }

    /// <summary>
    /// Message options that are the signed-in user's saved defaults.
    /// </summary>
    public class LocalSendMessageOptionsViewModel : SendMessageOptionsViewModel
    {
        private readonly ILocalUserService localUserService;

        public LocalSendMessageOptionsViewModel(IAppService appService, IMessenger messenger, ILocalUserService localUserService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.localUserService = localUserService;
        }

        /// <summary>
        /// Saves these options as the user's defaults.
        /// </summary>
        public async Task MakeDefaultForUserAsync()
        {
            var user = IdentityService.LocalUser;
            if (user == null)
            {
                return;
            }

            if (SelectedExpirationOption != null)
            {
                user.Send_Expiration = SelectedExpirationOption.ExpirationDays;
            }

            user.Send_ShareAccessRight = SelectedAccessRight ?? user.Send_ShareAccessRight;
            user.Send_EncryptEmail = EncryptEmail;
            user.Send_NotifyMeOnDownload = NotifyMe;
            user.Send_RequireRecipientLogin = RequireRecipientLogin;
            user.Send_SendMeACopy = SendMeACopy;
            user.Send_MaxDownloads = MaxDownloads;
            user.Send_LinkToLatest = LinkToLatest;
            await localUserService.UpdateUserAsync(user);
        }

        /// <summary>
        /// Forgets the user's saved defaults and loads the plain ones.
        /// </summary>
        public async Task ResetDefaultForUserAsync()
        {
            var user = IdentityService.LocalUser;
            if (user != null)
            {
                user.Send_Expiration = null;
                user.Send_ShareAccessRight = null;
                user.Send_ShareAccessLevel = null;
                user.Send_EncryptEmail = null;
                user.Send_NotifyMeOnDownload = null;
                user.Send_RequireRecipientLogin = null;
                user.Send_SendMeACopy = null;
                user.Send_MaxDownloads = null;
                user.Send_LinkToLatest = null;
                user.Send_ViewOnly = null;
                await localUserService.UpdateUserAsync(user);
            }

            await LoadAsync();
        }
    }

    /// <summary>
    /// What a send and a request share: the items, the folder they come from, the recipients, the
    /// subject and message, and the message options.
    /// </summary>
    public abstract class ShareBaseViewModel : SFViewModelBase
    {
        private readonly IContactService contactService;
        private Folder parent;
        private string subject;
        private string message;

        protected ShareBaseViewModel(IAppService appService, IMessenger messenger, IContactService contactService, IViewModelService vmService, IClipboardService clipboardService, ICapabilityService capabilityService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.contactService = contactService;
            ClipboardService = clipboardService;
            CapabilityService = capabilityService;
            MessageOptions = (vmService as ViewModelService)?.SendMessageOptions
                ?? new SendMessageOptionsViewModel(appService, messenger, dispatcherService, identityService);
        }

        protected IClipboardService ClipboardService { get; }

        protected ICapabilityService CapabilityService { get; }

        public SendMessageOptionsViewModel MessageOptions { get; }

        public ObservableCollection<Item> Items { get; } = new ObservableCollection<Item>();

        public ObservableCollection<ContactViewModel> Contacts { get; } = new ObservableCollection<ContactViewModel>();

        public Folder Parent
        {
            get => parent;
            set => Set(ref parent, value);
        }

        public string Subject
        {
            get => subject;
            set => Set(ref subject, value);
        }

        public string Message
        {
            get => message;
            set => Set(ref message, value);
        }

        public IDictionary<CapabilityName, Capability> Capabilities { get; private set; } = new Dictionary<CapabilityName, Capability>();

        public virtual async Task LoadAsync(Folder parent, ShareActionType shareActionType)
        {
            IsBusy = true;
            try
            {
                Parent = parent ?? Items.FirstOrDefault()?.Parent as Folder;
                MessageOptions.ShareActionType = shareActionType;
                await MessageOptions.LoadAsync();
                if (Parent != null)
                {
                    Capabilities = await CapabilityService.GetCapabilitiesAsync(Parent);
                }

                UpdateExpirationOptions();
                IsLoaded = true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Keeps the expiry choices within what the folder of the items allows.
        /// </summary>
        public void UpdateExpirationOptions()
        {
            var folderDays = Parent?.ExpirationDays;
            if (folderDays == null || folderDays <= 0)
            {
                return;
            }

            var allowed = MessageOptions.ExpirationOptions
                .Where(o => o.ExpirationDays != ShareExpiration.Never.ExpirationDays && o.ExpirationDays <= folderDays.Value)
                .ToList();
            if (allowed.Count == 0)
            {
                return;
            }

            MessageOptions.ExpirationOptions.SyncWith(allowed);
            if (!allowed.Contains(MessageOptions.SelectedExpirationOption))
            {
                MessageOptions.SelectedExpirationOption = allowed.Last();
            }
        }

        /// <summary>
        /// The known contacts whose name or address contains the text.
        /// </summary>
        public async Task<IEnumerable<ContactViewModel>> FilterContacts(string text, int skip = 0, int top = 50)
        {
            var contacts = await contactService.SearchAsync(text ?? string.Empty, skip, top);
            return contacts.Select(c => new ContactViewModel(c.Id, AppService, MessengerInstance, DispatcherService, IdentityService) { Contact = c }).ToList();
        }

        /// <summary>
        /// The share the options and items describe.
        /// </summary>
        protected Share ComposeShare()
        {
            var days = MessageOptions.ExpirationDays;
            return new Share
            {
                Items = Items.ToList(),
                Parent = Parent,
                ExpirationDate = days > 0 ? DateTime.UtcNow.AddDays(days) : (DateTime?)null,
                MaxDownloads = MessageOptions.MaxDownloads,
                RequireLogin = MessageOptions.RequireRecipientLogin,
                RequireUserInfo = false,
                UsesStreamIDs = MessageOptions.EffectiveLinkToLatest && Items.All(i => i.StreamID != null),
                ShareAccessRight = MessageOptions.SelectedAccessRight,
                Settings = new ShareSettings
                {
                    ExpireAfterNDays = days > 0 ? days : (int?)null,
                    NotifyOnUse = MessageOptions.NotifyMe
                }
            };
        }

        /// <summary>
        /// Remembers the recipients marked for the personal address book.
        /// </summary>
        protected void AddMarkedContactsToAddressBook(IEnumerable<ContactViewModel> contacts)
        {
            foreach (var contact in contacts.Where(c => c.AddToPersonalAddressBook && c.Contact != null))
            {
                contactService.AddToPersonalAddressBook(contact.Contact);
            }
        }

        public override void Reset()
        {
            base.Reset();
            Items.Clear();
            Contacts.Clear();
            Parent = null;
            Subject = null;
            Message = null;
            Capabilities = new Dictionary<CapabilityName, Capability>();
        }
    }

    /// <summary>
    /// The steps of sharing that the app's own breadcrumbs do not name.
    /// </summary>
    internal class ShareItemsBreadcrumb : BreadcrumbBase
    {
        public static readonly ShareItemsBreadcrumb GenerateLink = Create<ShareItemsBreadcrumb>("SendItems.GenerateLink");

        public static readonly ShareItemsBreadcrumb RequestFile = Create<ShareItemsBreadcrumb>("RequestItems.RequestFile");
    }

    /// <summary>
    /// Sends items by email through the server, by link, or as an encrypted email.
    /// </summary>
    public class SendItemsViewModel : ShareBaseViewModel
    {
        private EncryptedEmail encryptedEmail;
        private Item encryptedEmailMessageItem;

        public SendItemsViewModel(IAppService appService, IMessenger messenger, IContactService contactService, IViewModelService vmService, IClipboardService clipboardService, ICapabilityService capabilityService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, contactService, vmService, clipboardService, capabilityService, dispatcherService, identityService)
        {
            SendCommand = new AsyncRelayCommand(ExecuteSendCommand, CanExecuteSendCommand);
            GenerateLinkCommand = new AsyncRelayCommand(ExecuteGenerateLinkCommand, CanExecuteGenerateLinkCommand);
            CreateEncryptedEmailCommand = new AsyncRelayCommand(ExecuteCreateEncryptedEmailCommand, CanExecuteSendCommand);
            SendEncryptedEmailCommand = new AsyncRelayCommand(ExecuteSendEncryptedEmailCommand, () => EncryptedEmail != null);

            Items.CollectionChanged += (sender, args) => RaiseCommandsCanExecuteChanged();
            Contacts.CollectionChanged += (sender, args) => RaiseCommandsCanExecuteChanged();
            PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(IsBusy) || args.PropertyName == nameof(IsLoaded))
                {
                    RaiseCommandsCanExecuteChanged();
                }
            };
        }

        public ObservableCollection<ContactViewModel> CcContacts { get; } = new ObservableCollection<ContactViewModel>();

        public EncryptedEmail EncryptedEmail
        {
            get => encryptedEmail;
            private set => Set(ref encryptedEmail, value);
        }

        /// <summary>
        /// The uploaded file that holds the encrypted email's message.
        /// </summary>
        public Item EncryptedEmailMessageItem
        {
            get => encryptedEmailMessageItem;
            set => Set(ref encryptedEmailMessageItem, value);
        }

        public AsyncRelayCommand SendCommand { get; }

        public AsyncRelayCommand GenerateLinkCommand { get; }

        public AsyncRelayCommand CreateEncryptedEmailCommand { get; }

        public AsyncRelayCommand SendEncryptedEmailCommand { get; }

        protected bool CanExecuteGenerateLinkCommand()
        {
            return IsLoaded && !IsBusy && Items.Count > 0;
        }

        protected bool CanExecuteSendCommand()
        {
            return IsLoaded && !IsBusy && Items.Count > 0 && Contacts.Count > 0;
        }

        /// <summary>
        /// Creates a link share of the items; null when the server refused.
        /// </summary>
        public async Task<Share> GenerateLinkAsync()
        {
            IsBusy = true;
            Share share = null;
            await SafeActionExecute(async () =>
            {
                share = await MeldaRixClient.Shares.Create(ComposeShare(), MessageOptions.NotifyMe).ExecuteAsync();
            }, ShareItemsBreadcrumb.GenerateLink);
            IsBusy = false;
            return share;
        }

        private async Task ExecuteGenerateLinkCommand()
        {
            var share = await GenerateLinkAsync();
            if (share != null)
            {
                // The link is left on the clipboard; the message tells the user so.
                ClipboardService.SetUri(share.Uri);
                MessengerInstance.Send(new LinkGenerationCompleteMessage(share.Uri, Items.Snapshot()));
            }
        }

        private async Task ExecuteSendCommand()
        {
            IsBusy = true;
            var items = Items.Snapshot();
            var sent = await SafeActionExecute(async () =>
            {
                var parameters = new ShareSendParams
                {
                    Items = items.Select(i => MessageOptions.EffectiveLinkToLatest && i.StreamID != null ? i.StreamID : i.Id).ToList(),
                    Emails = Contacts.Concat(CcContacts).Select(c => c.Email).Where(e => !string.IsNullOrEmpty(e)).ToList(),
                    Subject = Subject,
                    Body = Message,
                    CcSender = MessageOptions.SendMeACopy,
                    ExpirationDays = MessageOptions.ExpirationDays,
                    MaxDownloads = MessageOptions.MaxDownloads,
                    NotifyOnDownload = MessageOptions.NotifyMe,
                    RequireLogin = MessageOptions.RequireRecipientLogin,
                    ShareAccessRight = MessageOptions.SelectedAccessRight,
                    IsViewOnly = MessageOptions.SelectedAccessRight?.IsViewOnly == true,
                    UsesStreamIDs = MessageOptions.EffectiveLinkToLatest && items.All(i => i.StreamID != null)
                };
                await MeldaRixClient.Shares.CreateSend(parameters).WithBaseUri(Parent?.url).ExecuteAsync();
            }, SendItemsBreadcrumb.ViaMeldaRix);
            IsBusy = false;

            if (sent)
            {
                AddMarkedContactsToAddressBook(Contacts.Concat(CcContacts));
                MessengerInstance.Send(new SendItemsCompleteMessage(items, true));
            }
        }

        private async Task ExecuteCreateEncryptedEmailCommand()
        {
            IsBusy = true;
            await SafeActionExecute(async () =>
            {
                var client = (IInternalMeldaRixClient)MeldaRixClient;
                var days = MessageOptions.ExpirationDays;
                EncryptedEmail = await client.EncryptedEmails.Create(new EncryptedEmailCreateParams
                {
                    ToRecipients = Contacts.Where(c => !string.IsNullOrEmpty(c.Email)).Select(c => new Principal { Email = c.Email }).ToList(),
                    Subject = Subject,
                    ExpirationDays = days > 0 ? days : (int?)null,
                    NotifyOnUse = MessageOptions.NotifyMe,
                    RequireLogin = MessageOptions.RequireRecipientLogin,
                    RequireUserInfo = !MessageOptions.RequireRecipientLogin,
                    SendSeparateActivation = false
                }).ExecuteAsync();
                MessengerInstance.Send(new CreateEncryptedEmailCompleteMessage(EncryptedEmail));
            }, SendItemsBreadcrumb.EncryptedEmail);
            IsBusy = false;
        }

        private async Task ExecuteSendEncryptedEmailCommand()
        {
            IsBusy = true;
            var sent = await SafeActionExecute(async () =>
            {
                var client = (IInternalMeldaRixClient)MeldaRixClient;
                await client.EncryptedEmails.Send(EncryptedEmail.url, new EncryptedEmailSendParams
                {
                    Message = EncryptedEmailMessageItem,
                    Attachments = Items.ToList()
                }).ExecuteAsync();
            }, SendItemsBreadcrumb.EncryptedEmail);
            IsBusy = false;

            if (sent)
            {
                AddMarkedContactsToAddressBook(Contacts);
                MessengerInstance.Send(new SendEncryptedEmailCompleteMessage());
            }
        }

        private void RaiseCommandsCanExecuteChanged()
        {
            SendCommand?.RaiseCanExecuteChanged();
            GenerateLinkCommand?.RaiseCanExecuteChanged();
            CreateEncryptedEmailCommand?.RaiseCanExecuteChanged();
        }

        public override void Reset()
        {
            base.Reset();
            CcContacts.Clear();
            EncryptedEmail = null;
            EncryptedEmailMessageItem = null;
        }
    }

    /// <summary>
    /// Asks the recipients to upload files into the parent folder.
    /// </summary>
    public class RequestItemsViewModel : ShareBaseViewModel
    {
        public RequestItemsViewModel(IAppService appService, IMessenger messenger, IContactService contactService, IViewModelService vmService, IClipboardService clipboardService, ICapabilityService capabilityService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, contactService, vmService, clipboardService, capabilityService, dispatcherService, identityService)
        {
            RequestCommand = new AsyncRelayCommand(ExecuteRequestCommand, CanExecuteRequestCommand);
            Contacts.CollectionChanged += (sender, args) => RequestCommand.RaiseCanExecuteChanged();
            PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(IsBusy) || args.PropertyName == nameof(IsLoaded) || args.PropertyName == nameof(Parent))
                {
                    RequestCommand.RaiseCanExecuteChanged();
                }
            };
        }

        public AsyncRelayCommand RequestCommand { get; }

        protected bool CanExecuteGenerateLinkCommand()
        {
            return IsLoaded && !IsBusy && Parent != null;
        }

        private bool CanExecuteRequestCommand()
        {
            return CanExecuteGenerateLinkCommand() && Contacts.Count > 0;
        }

        /// <summary>
        /// Creates the request share of the parent folder, which the server sends to the recipients
        /// with the subject and message.
        /// </summary>
        private async Task ExecuteRequestCommand()
        {
            IsBusy = true;
            var requested = await SafeActionExecute(async () =>
            {
                var share = ComposeShare();
                share.Recipients = Contacts.Select(c => c.Email).Where(e => !string.IsNullOrEmpty(e)).ToList();
                share.Subject = Subject;
                share.Message = Message;
                await MeldaRixClient.Shares.Create(share, MessageOptions.NotifyMe).ExecuteAsync();
            }, ShareItemsBreadcrumb.RequestFile);
            IsBusy = false;

            if (requested)
            {
                AddMarkedContactsToAddressBook(Contacts);
                MessengerInstance.Send(new RequestFileCompleteMessage());
            }
        }
    }

    /// <summary>
    /// The signed-in user's settings.
    /// </summary>
    public class SettingsViewModel : SFViewModelBase
    {
        private readonly ILocalUserService localUserService;

        public SettingsViewModel(IAppService appService, IMessenger messenger, ICredentialStorageProvider credentialStorage, ILocalUserService localUserService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.localUserService = localUserService;
        }

        public string Email => IdentityService.AppUser?.Email;

        public virtual Task LoadAsync()
        {
            RaisePropertyChanged(nameof(Email));
            IsLoaded = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Copies the settings onto the local user; the base keeps none of its own.
        /// </summary>
        public virtual void UpdateLocalUserProperties()
        {
        }

        public async Task SaveSettingsAsync()
        {
            UpdateLocalUserProperties();
            var user = IdentityService.LocalUser;
            if (user != null)
            {
                await localUserService.UpdateUserAsync(user);
            }
        }
    }

    /// <summary>
    /// The help page's about box: sends the app's logs to support.
    /// </summary>
    public class AboutViewModel : SFViewModelBase
    {
        private string productId;
        private string appVersion;

        public AboutViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            SendLogs = new AsyncRelayCommand(ExecuteSendLogs, () => productId != null);
        }

        public AsyncRelayCommand SendLogs { get; }

        public void Load(string productId, string appVersion)
        {
            this.productId = productId;
            this.appVersion = appVersion;
            IsLoaded = true;
            SendLogs.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Uploads the logs through the reporting service; the receipt is the upload's log id.
        /// </summary>
        private async Task ExecuteSendLogs()
        {
            MessengerInstance.Send(new SendLogsStartMessage());
            IsBusy = true;
            string receiptId = null;
            await SafeActionExecute(async () =>
            {
                receiptId = await ReportingService.SendLogsAsync(productId, false, string.Empty, appVersion);
            }, null);
            IsBusy = false;
            MessengerInstance.Send(new SendLogsCompleteMessage(receiptId));
        }
    }

    /// <summary>
    /// Adds people to a folder.
    /// </summary>
    public class AddToFolderViewModel : SFViewModelBase
    {
        private Folder parent;
        private bool notifyUsers;

        public AddToFolderViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            CommonAccessControl = new AccessControlViewModel(Guid.NewGuid().ToString(), appService, messenger, null, dispatcherService, identityService)
            {
                AccessControl = new AccessControl()
            };
            AddToFolderCommand = new AsyncRelayCommand(ExecuteAddToFolderCommand, () => Parent != null && Contacts.Count > 0 && !IsBusy);
            Contacts.CollectionChanged += (sender, args) => AddToFolderCommand.RaiseCanExecuteChanged();
            PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(IsBusy) || args.PropertyName == nameof(Parent))
                {
                    AddToFolderCommand.RaiseCanExecuteChanged();
                }
            };
        }

        /// <summary>
        /// The people to add.
        /// </summary>
        public ObservableCollection<ContactViewModel> Contacts { get; } = new ObservableCollection<ContactViewModel>();

        /// <summary>
        /// Whether the server tells the people added that they have access now.
        /// </summary>
        public bool NotifyUsers
        {
            get => notifyUsers;
            set => Set(ref notifyUsers, value);
        }

        /// <summary>
        /// Gives each person the common access to the folder, then tells of the access controls made.
        /// </summary>
        public AsyncRelayCommand AddToFolderCommand { get; }

        private async Task ExecuteAddToFolderCommand()
        {
            IsBusy = true;
            var added = new List<AccessControl>();
            var done = await SafeActionExecute(async () =>
            {
                foreach (var contact in Contacts.Where(c => c.Contact != null).ToList())
                {
                    var accessControl = new AccessControl { Item = Parent, Principal = contact.Contact, Actions = CommonAccessControl.AccessControl.Actions };
                    added.Add(await MeldaRixClient.AccessControls.CreateByItem(Parent.url, accessControl, NotifyUsers).ExecuteAsync());
                }
            }, null);
            IsBusy = false;

            if (done)
            {
                Contacts.Clear();
                MessengerInstance.Send(new AddToFolderCompleteMessage(added, new[] { Parent }));
            }
        }

        /// <summary>
        /// The access every added person receives.
        /// </summary>
        public AccessControlViewModel CommonAccessControl { get; }

        public AccountPreferences Preferences => IdentityService.AppUser?.Account?.Preferences;

        public Folder Parent
        {
            get => parent;
            set => Set(ref parent, value);
        }
    }

    /// <summary>
    /// Checks a file in through the server and tells how it went.
    /// </summary>
    public class CheckInCheckOutViewModel : SFViewModelBase
    {
        private readonly ICapabilityService capabilityService;
        private File file;

        public CheckInCheckOutViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, ICapabilityService capabilityService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.capabilityService = capabilityService;
            CheckInCommand = new AsyncRelayCommand(ExecuteCheckInCommand, () => File != null && !IsBusy);
            CheckOutCommand = new AsyncRelayCommand(ExecuteCheckOutCommand, () => File != null && !IsBusy);
            DiscardCheckOutCommand = new AsyncRelayCommand(ExecuteDiscardCheckOutCommand, () => File != null && !IsBusy);
        }

        public event EventHandler<ActionResult<File>> CheckInComplete;

        public event EventHandler<ActionResult<File>> CheckOutComplete;

        public event EventHandler<ActionResult<File>> DiscardCheckOutComplete;

        public File File
        {
            get => file;
            private set => Set(ref file, value);
        }

        public AsyncRelayCommand CheckInCommand { get; }

        public AsyncRelayCommand CheckOutCommand { get; }

        public AsyncRelayCommand DiscardCheckOutCommand { get; }

        public async Task LoadAsync(File file)
        {
            File = file;
            await capabilityService.GetCapabilitiesAsync(file);
            IsLoaded = true;
            CheckInCommand.RaiseCanExecuteChanged();
        }

        private async Task ExecuteCheckInCommand()
        {
            CheckInComplete?.Invoke(this, await RequestAsync(MeldaRixClient.Items.CheckIn(File.url)));
        }

        private async Task ExecuteCheckOutCommand()
        {
            CheckOutComplete?.Invoke(this, await RequestAsync(MeldaRixClient.Items.CheckOut(File.url)));
        }

        private async Task ExecuteDiscardCheckOutCommand()
        {
            DiscardCheckOutComplete?.Invoke(this, await RequestAsync(MeldaRixClient.Items.DiscardCheckOut(File.url)));
        }

        /// <summary>
        /// The server's answer, or its refusal, for the caller to handle.
        /// </summary>
        private async Task<ActionResult<File>> RequestAsync(Api.Client.Requests.IQuery<File> request)
        {
            IsBusy = true;
            try
            {
                return new ActionResult<File>(await request.ExecuteAsync());
            }
            catch (Exception exception)
            {
                return new ActionResult<File>(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// One version of a file.
    /// </summary>
    public class ItemVersionViewModel : SFViewModelBase, Services.INoteProvider
    {
        private bool isCurrent;
        private bool isSelected;

        public ItemVersionViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, ICapabilityService capabilityService, IIdentityService identityService, Item item)
            : base(appService, messenger, dispatcherService, identityService)
        {
            Item = item;
        }

        public Item Item { get; }

        public string Description
        {
            get => Item.Description;
            set
            {
                if (Item.Description != value)
                {
                    Item.Description = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool IsCurrent
        {
            get => isCurrent;
            set => Set(ref isCurrent, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            set => Set(ref isSelected, value);
        }
    }

    /// <summary>
    /// Signs in to a connector with a user name and password.
    /// </summary>
    public class UserAuthenticationViewModel : SFViewModelBase
    {
        public UserAuthenticationViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }
    }

    /// <summary>
    /// The options of a workflow to start: its kind, due date, message and restart rule.
    /// </summary>
    public class WorkflowOptionsViewModel : SFViewModelBase
    {
        private WorkflowType workflowType;
        private DateTime? due;
        private string message;
        private bool restartOnNewVersion;

        public WorkflowOptionsViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public WorkflowType WorkflowType
        {
            get => workflowType;
            set => Set(ref workflowType, value);
        }

        public DateTime? Due
        {
            get => due;
            set
            {
                if (Set(ref due, value))
                {
                    RaisePropertyChanged(nameof(DueDateIsValid));
                }
            }
        }

        /// <summary>
        /// A due date must be set and lie after today.
        /// </summary>
        public bool DueDateIsValid => Due.HasValue && Due.Value.Date > DateTime.Today;

        public string Message
        {
            get => message;
            set => Set(ref message, value);
        }

        public bool RestartOnNewVersion
        {
            get => restartOnNewVersion;
            set => Set(ref restartOnNewVersion, value);
        }
    }

    /// <summary>
    /// One workflow of the list: its due date, status and file.
    /// </summary>
    public class WorkflowViewModel
    {
        public WorkflowViewModel(Workflow workflow)
        {
            Workflow = workflow;
        }

        public Workflow Workflow { get; }

        public DateTime? DueDate => Workflow.Due;

        public WorkflowStatus Status => Workflow.Status;

        public string FileName => Workflow.Item?.FileName ?? Workflow.Item?.Name;
    }

    /// <summary>
    /// The workflows the user started or takes part in, a page at a time, sorted by a field.
    /// </summary>
    public class WorkflowsViewModel : SFViewModelBase
    {
        private const int PageSize = 50;

        private readonly List<Workflow> loaded = new List<Workflow>();
        private DashboardView view = DashboardView.Initiated;
        private string sortField = "LastStatusUpdate";
        private bool sortAscending;

        public WorkflowsViewModel(IAppService appService, IMessenger messenger, IViewModelService vmService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            LoadInitiatedCommand = new AsyncRelayCommand(() => LoadViewAsync(DashboardView.Initiated));
            LoadSharedCommand = new AsyncRelayCommand(() => LoadViewAsync(DashboardView.Shared));
        }

        public ObservableCollection<WorkflowViewModel> Workflows { get; } = new ObservableCollection<WorkflowViewModel>();

        public ObservableCollection<WorkflowViewModel> SelectedWorkflows { get; } = new ObservableCollection<WorkflowViewModel>();

        public AsyncRelayCommand LoadInitiatedCommand { get; }

        public AsyncRelayCommand LoadSharedCommand { get; }

        public string SortField
        {
            get => sortField;
            private set => Set(ref sortField, value);
        }

        public bool SortAscending
        {
            get => sortAscending;
            private set => Set(ref sortAscending, value);
        }

        public Task LoadAsync()
        {
            return LoadViewAsync(view);
        }

        /// <summary>
        /// Sorts by the field, ascending at first; sorting by the same field again flips the
        /// direction unless keepDirection is set.
        /// </summary>
        public Task SortAsync(string field, bool keepDirection)
        {
            if (field != SortField)
            {
                SortAscending = true;
            }
            else if (!keepDirection)
            {
                SortAscending = !SortAscending;
            }

            SortField = field;
            ShowFirstPage();
            return Task.CompletedTask;
        }

        public Task GetNextPage()
        {
            foreach (var workflow in Sorted().Skip(Workflows.Count).Take(PageSize))
            {
                Workflows.Add(new WorkflowViewModel(workflow));
            }

            return Task.CompletedTask;
        }

        public override void Reset()
        {
            base.Reset();
            loaded.Clear();
            Workflows.Clear();
            SelectedWorkflows.Clear();
        }

        private async Task LoadViewAsync(DashboardView newView)
        {
            view = newView;
            IsBusy = true;
            try
            {
                var workflows = newView == DashboardView.Initiated
                    ? await MeldaRixClient.Workflows.GetInitiated().ExecuteAsync()
                    : await MeldaRixClient.Workflows.GetShared().ExecuteAsync();
                loaded.Clear();
                loaded.AddRange(workflows.Feed);
                ShowFirstPage();
                IsLoaded = true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ShowFirstPage()
        {
            Workflows.Clear();
            SelectedWorkflows.Clear();
            GetNextPage();
        }

        private IEnumerable<Workflow> Sorted()
        {
            var property = typeof(Workflow).GetProperty(SortField ?? string.Empty);
            if (property == null)
            {
                return loaded;
            }

            return SortAscending
                ? loaded.OrderBy(w => property.GetValue(w))
                : loaded.OrderByDescending(w => property.GetValue(w));
        }
    }
}
