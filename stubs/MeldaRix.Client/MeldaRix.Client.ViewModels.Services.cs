// Stand-in for the product's shared view-model services: MeldaRix.Client.ViewModels.Services.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.Services;

namespace MeldaRix.Client.ViewModels.Services
{
    /// <summary>
    /// Registers the view models of one client.
    /// </summary>
    public interface IViewModelProvider
    {
        void RegisterViewModels(ISimpleIoc ioc);
    }

    /// <summary>
    /// A view model whose note a notes dialog shows and edits.
    /// </summary>
    public interface INoteProvider
    {
        string Description { get; set; }
    }

    /// <summary>
    /// The address books.
    /// </summary>
    public interface IContactService
    {
        Task<IList<Contact>> GetPersonalContactsAsync(CancellationToken cancellationToken);

        Task<IList<Contact>> GetSharedContactsAsync(CancellationToken cancellationToken);

        Task<IList<Contact>> GetDistributionGroupsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The personal and shared contacts and the groups whose name or address contains the
        /// text, a page at a time.
        /// </summary>
        Task<IList<Contact>> SearchAsync(string text, int skip, int top);

        void AddToPersonalAddressBook(Contact contact);
    }

    /// <summary>
    /// The personal address book holds the contacts the user chose to keep; the shared one is the
    /// account's on the server, and the groups are the signed-in user's groups on the server.
    /// </summary>
    public class ContactService : IContactService
    {
        private readonly IAppService appService;
        private readonly IIdentityService identityService;
        private readonly ConcurrentDictionary<string, Contact> personalContacts = new ConcurrentDictionary<string, Contact>(StringComparer.OrdinalIgnoreCase);

        public ContactService(IAppService appService, IIdentityService identityService)
        {
            this.appService = appService;
            this.identityService = identityService;
        }

        public Task<IList<Contact>> GetPersonalContactsAsync(CancellationToken cancellationToken)
        {
            IList<Contact> contacts = personalContacts.Values.OrderBy(DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            return Task.FromResult(contacts);
        }

        public async Task<IList<Contact>> GetSharedContactsAsync(CancellationToken cancellationToken)
        {
            var contacts = await appService.MeldaRixClient.Users.GetSharedContacts().ExecuteAsync(cancellationToken);
            return (contacts?.Feed ?? new List<Contact>()).OrderBy(DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public async Task<IList<Contact>> GetDistributionGroupsAsync(CancellationToken cancellationToken)
        {
            var userUrl = identityService.AppUser?.url;
            if (userUrl == null)
            {
                return new List<Contact>();
            }

            var groups = await appService.MeldaRixClient.Groups.GetByUser(userUrl).ExecuteAsync(cancellationToken);
            return (groups?.Feed ?? new List<Group>())
                .Select(g => new Contact { Id = g.Id, url = g.url, Name = g.Name, FirstName = g.Name, Email = g.Email })
                .ToList();
        }

        public async Task<IList<Contact>> SearchAsync(string text, int skip, int top)
        {
            var shared = await GetSharedContactsAsync(CancellationToken.None);
            var groups = await GetDistributionGroupsAsync(CancellationToken.None);
            return personalContacts.Values
                .Concat(shared.Where(c => !personalContacts.ContainsKey(c.Email ?? c.Id ?? string.Empty)))
                .Concat(groups)
                .Where(c => Matches(c, text))
                .OrderBy(DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Skip(skip)
                .Take(top)
                .ToList();
        }

        public void AddToPersonalAddressBook(Contact contact)
        {
            var key = contact.Email ?? contact.Id;
            if (!string.IsNullOrEmpty(key))
            {
                personalContacts[key] = contact;
            }
        }

        private static bool Matches(Contact contact, string text)
        {
            return string.IsNullOrEmpty(text)
                || Contains(contact.Email, text)
                || Contains(contact.FirstName, text)
                || Contains(contact.LastName, text)
                || Contains(contact.Name, text);
        }

        private static bool Contains(string value, string text)
        {
            return value != null && value.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static string DisplayName(Contact contact)
        {
            return contact.Name ?? $"{contact.FirstName} {contact.LastName}".Trim();
        }
    }

    /// <summary>
    /// Hands out the shared view models: one instance each, and one access-control view model per
    /// key until it is unregistered.
    /// </summary>
    public class ViewModelService : IViewModelService
    {
        private readonly ISimpleIoc ioc;
        private readonly ConcurrentDictionary<string, AccessControlViewModel> accessControlViewModels = new ConcurrentDictionary<string, AccessControlViewModel>();
        private readonly Lazy<AboutViewModel> about;
        private readonly Lazy<SendMessageOptionsViewModel> sendMessageOptions;
        private readonly Lazy<LocalSendMessageOptionsViewModel> defaultSendMessageOptions;
        private readonly Lazy<UserAuthenticationViewModel> userAuthentication;

        public ViewModelService(ISimpleIoc ioc)
        {
            this.ioc = ioc;
            about = new Lazy<AboutViewModel>(() => new AboutViewModel(AppService, Messenger, DispatcherService, IdentityService));
            sendMessageOptions = new Lazy<SendMessageOptionsViewModel>(() => new SendMessageOptionsViewModel(AppService, Messenger, DispatcherService, IdentityService));
            defaultSendMessageOptions = new Lazy<LocalSendMessageOptionsViewModel>(() => new LocalSendMessageOptionsViewModel(AppService, Messenger, ioc.GetInstance<ILocalUserService>(), DispatcherService, IdentityService));
            userAuthentication = new Lazy<UserAuthenticationViewModel>(() => new UserAuthenticationViewModel(AppService, Messenger, DispatcherService, IdentityService));
        }

        public AboutViewModel About => about.Value;

        public SettingsViewModel Settings => ioc.GetInstance<SettingsViewModel>();

        /// <summary>
        /// The options the share and request windows edit.
        /// </summary>
        public SendMessageOptionsViewModel SendMessageOptions => sendMessageOptions.Value;

        /// <summary>
        /// The options the settings window saves as the user's defaults.
        /// </summary>
        public SendMessageOptionsViewModel DefaultSendMessageOptions => defaultSendMessageOptions.Value;

        public UserAuthenticationViewModel UserAuthentication => userAuthentication.Value;

        private IAppService AppService => ioc.GetInstance<IAppService>();

        private IMessenger Messenger => ioc.GetInstance<IMessenger>();

        private IUIDispatcherService DispatcherService => ioc.GetInstance<IUIDispatcherService>();

        private IIdentityService IdentityService => ioc.GetInstance<IIdentityService>();

        public AccessControlViewModel GetAccessControlViewModel(string key)
        {
            return accessControlViewModels.GetOrAdd(key, k => new AccessControlViewModel(k, AppService, Messenger, this, DispatcherService, IdentityService));
        }

        /// <summary>
        /// Drops the view model kept under the key. View models the container built by key stay
        /// with the container.
        /// </summary>
        public void Unregister<T>(string key)
        {
            if (typeof(AccessControlViewModel).IsAssignableFrom(typeof(T)) && accessControlViewModels.TryRemove(key, out var viewModel))
            {
                viewModel.Cleanup();
            }
        }
    }

    /// <summary>
    /// The strings of the shared view models; the app sets Current to its own table.
    /// </summary>
    public abstract class ViewModelResources
    {
        public static ViewModelResources Current { get; set; }

        public abstract string Page_Queue_DownloadInProgress { get; }

        public abstract string Page_Queue_UploadInProgress { get; }

        public abstract string Page_Queue_WaitingInProgress { get; }

        public abstract string Page_Queue_Waiting { get; }

        public abstract string ErrorTransferringItem { get; }

        public abstract string Folder_FileBox { get; }

        public abstract string Toast_ItemDeletedSuccessfully { get; }

        public abstract string Toast_ItemsDeletedSuccessfully { get; }

        public abstract string Page_Settings_StorageUsed { get; }

        public abstract string Page_Settings_OfflineFileSize { get; }

        public abstract string Bytes { get; }

        public abstract string Kilobytes { get; }

        public abstract string Megabytes { get; }

        public abstract string Gigabytes { get; }

        public abstract string Terabytes { get; }

        public abstract string Petabytes { get; }

        public abstract string Exabytes { get; }

        public abstract string Zettabytes { get; }

        public abstract string Yottabytes { get; }

        public abstract string FileLockStatus_CheckedOutByCurrentUser { get; }

        public abstract string FileLockStatus_CheckedOutByOther { get; }

        public abstract string FailedToExecuteAction { get; }

        public abstract string AppBlocked { get; }

        public abstract string AuthenticationError { get; }

        public abstract string InvalidAuthenticationToken { get; }

        public abstract string ClientUser { get; }

        public abstract string FileLockStatus_Coauth { get; }

        public abstract string QueueError_Retrying { get; }

        public abstract string QueueError_RetryingWhenOnline { get; }

        public abstract string UploadError_FileCheckedOut { get; }

        public abstract string UploadError_FileExists { get; }

        public abstract string UploadError_NotAllowed { get; }

        public abstract string UploadError_NotFound { get; }

        public abstract string PersonalCloud { get; }

        public abstract string Workflows_AwaitingYourApproval { get; }

        public abstract string Workflows_AwaitingYourFeedback { get; }

        public abstract string Workflows_WaitingForApproval { get; }

        public abstract string Workflows_WaitingForFeedback { get; }

        public abstract string Workflows_OneSubmittedFeedback { get; }

        public abstract string Workflows_InProgressFormat { get; }

        public abstract string Workflows_ApprovedCountSingular { get; }

        public abstract string Workflows_ApprovedCountPlural { get; }

        public abstract string Workflows_OneApproved { get; }

        public abstract string Workflows_RejectedBy { get; }

        public abstract string Workflows_Rejected { get; }

        public abstract string Workflows_Cancelled { get; }

        public abstract string Workflows_ParticipantSummary { get; }

        public abstract string Workflows_InProgress { get; }

        public abstract string Workflows_FeedbackSubmitted { get; }

        public abstract string Workflows_FeedbackEnded { get; }

        public abstract string Workflows_FeedbackCountSingular { get; }

        public abstract string Workflows_FeedbackCountPlural { get; }

        public abstract string Workflows_RequestedChanges { get; }

        public virtual string CertificateExpired => "The server's security certificate has expired.";

        public virtual string CertificateBadHost => "The server's security certificate was issued for another host.";

        public virtual string CertificateSelfSigned => "The server's security certificate is self-signed and cannot be trusted.";
    }
}
