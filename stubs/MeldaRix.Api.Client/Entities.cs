// Stand-in for the MeldaRix API client library: the entities that build requests on the client's records (MeldaRix.Api.Client.Entities).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Entities
{
    public interface IToolSurveysEntity
    {
        IQuery<ToolSurvey> GetCurrent(AppCodes appCode);
        IQuery Completed(Uri url);
    }

    public interface IItemsEntity
    {
        IQuery<Item> Get(Uri url, bool includeDeleted = true);
        IQuery<ODataFeed<Item>> GetRecents();
        IQuery<ODataFeed<Item>> Stream(Uri url);
        IQuery<File> CheckOut(Uri url);
        IQuery<File> CheckIn(Uri url);
        IQuery<File> DiscardCheckOut(Uri url);
        Uri GetAlias(string id);
        Uri GetEntityUriFromId(string id);
    }

    public interface ISharesEntity
    {
        IQuery<Share> Create(Share share, bool notify = false, bool direct = false);
        IQuery<Share> Update(Uri url, Share share, bool appendItems = true, bool notify = false);
        IQuery Delete(Uri url);
        IQuery<Share> CreateSend(ShareSendParams parameters);
        IQuery<ODataFeed<ShareAccessRight>> GetAccessRights(ShareActionType shareActionType);
        IQuery<ODataFeed<Share>> GetSharesForItemByStreamId(Uri url, bool includeShareUrl = false, bool includeExpired = false);
    }

    public interface IUsersEntity
    {
        IQuery<User> Get();
        IQuery<User> Get(string id);
        IQuery<Redirection> WebAppLink();
        IQuery<ODataFeed<Contact>> GetSharedContacts();
    }

    public interface IAccountsEntity
    {
        IQuery<Account> Get();
        IQuery<AccountPreferences> GetPreferences();
    }

    public interface IAccessControlsEntity
    {
        IQuery<ODataFeed<AccessControl>> GetByItem(Uri url);
        IQuery<AccessControl> CreateByItem(Uri url, AccessControl accessControl, bool notifyUser = false);
    }

    public interface IGroupsEntity
    {
        IQuery<ODataFeed<Group>> GetByUser(Uri url);
    }

    public interface IWorkflowsEntity
    {
        IQuery<WorkflowLink> GetLink(Uri url);
        IQuery<ODataFeed<Workflow>> GetInitiated();
        IQuery<ODataFeed<Workflow>> GetShared();
    }

    public interface IEncryptedEmailsEntity
    {
        IQuery<EncryptedEmail> Create(EncryptedEmailCreateParams parameters);
        IQuery Send(Uri url, EncryptedEmailSendParams parameters);
    }

    /// <summary>
    /// What every entity shares: its client, which holds the records, and the not-found answer.
    /// </summary>
    public abstract class EntityBase
    {
        protected EntityBase(InternalMeldaRixClient client)
        {
            this.Client = client;
        }

        protected InternalMeldaRixClient Client { get; }

        protected static ODataException NotFound(string what)
        {
            return new ODataException(HttpStatusCode.NotFound, what + " not found.", ExceptionReason.NotFound);
        }

        protected static T Find<T>(IDictionary<string, T> records, Uri url, string what)
        {
            var id = InternalMeldaRixClient.IdFromUri(url);
            if (id == null || !records.TryGetValue(id, out var record))
            {
                throw NotFound(what + " " + url);
            }

            return record;
        }

        /// <summary>
        /// The item at an address by its id, or by its stream id the latest version of it.
        /// </summary>
        protected Item FindItem(Uri url)
        {
            return FindItem(InternalMeldaRixClient.IdFromUri(url) ?? string.Empty);
        }

        protected Item FindItem(string id)
        {
            if (Client.ItemRecords.TryGetValue(id, out var item))
            {
                return item;
            }

            return Client.ItemRecords.Values
                .Where(record => string.Equals(record.StreamID, id, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(record => record.CreationDate ?? DateTime.MinValue)
                .FirstOrDefault() ?? throw NotFound("Item " + id);
        }

        protected ODataFeed<T> Feed<T>(IEnumerable<T> records) where T : class
        {
            var list = records.Select(Client.Answer).ToList();
            return new ODataFeed<T> { Feed = list };
        }

        protected User RequireCurrentUser()
        {
            return Client.CurrentUser ?? throw NotFound("Current user");
        }
    }

    public class ToolSurveysEntity : EntityBase, IToolSurveysEntity
    {
        public ToolSurveysEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        public IQuery<ToolSurvey> GetCurrent(AppCodes appCode)
        {
            return new Query<ToolSurvey>(Client, query =>
            {
                ToolSurvey survey;
                if (!Client.CurrentSurveys.TryGetValue(appCode, out survey))
                {
                    throw NotFound(string.Format("Current survey for {0}", appCode));
                }

                // A copy, as a server sends one: the caller fills in its URL.
                return Client.Answer(survey);
            });
        }

        public IQuery Completed(Uri url)
        {
            return new Query(Client, () =>
            {
                if (!Client.CurrentSurveys.Values.Any(survey => survey.url == url))
                {
                    throw NotFound(string.Format("Survey at {0}", url));
                }

                Client.CompletedSurveys.Add(url);
            });
        }
    }

    public class ItemsEntity : EntityBase, IItemsEntity
    {
        public ItemsEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        public IQuery<Item> Get(Uri url, bool includeDeleted = true)
        {
            return new Query<Item>(Client, query => Client.Answer(FindItem(url)));
        }

        /// <summary>
        /// The files, most recently changed first.
        /// </summary>
        public IQuery<ODataFeed<Item>> GetRecents()
        {
            return new Query<ODataFeed<Item>>(Client, query => Feed(Client.ItemRecords.Values
                .OfType<File>()
                .OrderByDescending(file => file.ClientModifiedDate ?? file.CreationDate ?? DateTime.MinValue)
                .Cast<Item>()));
        }

        /// <summary>
        /// The versions of an item: the items of its stream, in the order and number asked for.
        /// </summary>
        public IQuery<ODataFeed<Item>> Stream(Uri url)
        {
            return new Query<ODataFeed<Item>>(Client, query =>
            {
                var found = FindItem(url);
                var stream = found.StreamID ?? found.Id;
                var versions = Client.ItemRecords.Values.Where(item => string.Equals(item.StreamID ?? item.Id, stream, StringComparison.OrdinalIgnoreCase)).ToList();
                IEnumerable<Item> ordered = versions;
                if (query.Ordering != null)
                {
                    var parts = query.Ordering.Split(' ');
                    var property = typeof(Item).GetProperty(parts[0]);
                    ordered = parts.Length > 1 && parts[1] == "desc"
                        ? versions.OrderByDescending(item => property.GetValue(item))
                        : versions.OrderBy(item => property.GetValue(item));
                }

                return Feed(query.Count.HasValue ? ordered.Take(query.Count.Value) : ordered);
            });
        }

        /// <summary>
        /// Locks the file for the current user.
        /// </summary>
        public IQuery<File> CheckOut(Uri url)
        {
            return new Query<File>(Client, query =>
            {
                var file = FindLockable(url);
                file.LockedBy = RequireCurrentUser();
                file.FileLockInfo = new FileLock { Owner = file.LockedBy };
                return Client.Answer(file);
            });
        }

        /// <summary>
        /// Releases the lock; the file keeps its version, as no new one is uploaded with it.
        /// </summary>
        public IQuery<File> CheckIn(Uri url)
        {
            return new Query<File>(Client, query => Unlock(url));
        }

        public IQuery<File> DiscardCheckOut(Uri url)
        {
            return new Query<File>(Client, query => Unlock(url));
        }

        public Uri GetAlias(string id)
        {
            return Client.EntityUri("Items", id);
        }

        public Uri GetEntityUriFromId(string id)
        {
            return Client.EntityUri("Items", id);
        }

        private File Unlock(Uri url)
        {
            var file = FindLockable(url);
            file.LockedBy = null;
            file.FileLockInfo = null;
            return Client.Answer(file);
        }

        /// <summary>
        /// The file at the address, refused while another user holds it checked out.
        /// </summary>
        private File FindLockable(Uri url)
        {
            var file = FindItem(url) as File ?? throw NotFound("File " + url);
            var owner = file.FileLockInfo?.Owner ?? file.LockedBy;
            if (owner != null && !string.Equals(owner.Id, RequireCurrentUser().Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new ODataException(HttpStatusCode.Conflict, $"{file.Name} is checked out by {owner.FullName ?? owner.Email ?? owner.Id}.", ExceptionReason.Conflict);
            }

            return file;
        }
    }

    public class SharesEntity : EntityBase, ISharesEntity
    {
        public SharesEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        /// <summary>
        /// Keeps the share under a new id, with its address and link built from that id. The sent
        /// share gets them too.
        /// </summary>
        public IQuery<Share> Create(Share share, bool notify = false, bool direct = false)
        {
            return new Query<Share>(Client, query => Keep(share, notify, query.BaseUri));
        }

        /// <summary>
        /// Changes the kept share by the values the sent one carries; its items are added to the
        /// kept ones or replace them.
        /// </summary>
        public IQuery<Share> Update(Uri url, Share share, bool appendItems = true, bool notify = false)
        {
            return new Query<Share>(Client, query =>
            {
                var record = Find(Client.ShareRecords, url, "Share");
                foreach (var property in typeof(Share).GetProperties().Where(p => p.CanWrite && p.Name != nameof(Share.Items)))
                {
                    var value = property.GetValue(share);
                    if (value != null && !value.Equals(default(SafeEnum<ShareAccessLevel>)) && !value.Equals(default(SafeEnum<ShareSubType>)))
                    {
                        property.SetValue(record, value);
                    }
                }

                if (share.Items != null)
                {
                    // Appending adds only the items the share does not hold yet.
                    record.Items = appendItems && record.Items != null
                        ? record.Items.Concat(share.Items.Where(item => !record.Items.Any(kept => string.Equals(kept.Id, item.Id, StringComparison.OrdinalIgnoreCase)))).ToList()
                        : share.Items;
                }

                if (notify)
                {
                    record.Settings = record.Settings ?? new ShareSettings();
                    record.Settings.NotifyOnUse = true;
                }

                CopyIdentity(record, share);
                return Client.Answer(record);
            });
        }

        public IQuery Delete(Uri url)
        {
            return new Query(Client, () =>
            {
                var record = Find(Client.ShareRecords, url, "Share");
                Client.ShareRecords.Remove(record.Id);
            });
        }

        /// <summary>
        /// Sends the items by email: keeps an email share of them with its recipients, subject and
        /// message.
        /// </summary>
        public IQuery<Share> CreateSend(ShareSendParams parameters)
        {
            return new Query<Share>(Client, query =>
            {
                var items = parameters.Items.Select(FindItem).ToList();
                var share = new Share
                {
                    ShareSubType = ShareSubType.Email,
                    Items = items,
                    Recipients = parameters.Emails,
                    Subject = parameters.Subject,
                    Message = parameters.Body,
                    ExpirationDate = parameters.ExpirationDays == -1 ? DateTime.MaxValue : DateTime.UtcNow.AddDays(parameters.ExpirationDays),
                    MaxDownloads = parameters.MaxDownloads,
                    RequireLogin = parameters.RequireLogin,
                    RequireUserInfo = parameters.RequireUserInfo,
                    UsesStreamIDs = parameters.UsesStreamIDs,
                    ShareAccessRight = parameters.ShareAccessRight,
                    Settings = new ShareSettings { NotifyOnUse = parameters.NotifyOnDownload }
                };
                return Keep(share, parameters.NotifyOnDownload, query.BaseUri);
            });
        }

        public IQuery<ODataFeed<ShareAccessRight>> GetAccessRights(ShareActionType shareActionType)
        {
            return new Query<ODataFeed<ShareAccessRight>>(Client, query =>
                Feed(Client.AccessRightRecords.TryGetValue(shareActionType, out var rights) ? rights : new List<ShareAccessRight>()));
        }

        /// <summary>
        /// The shares holding the item or another version of it; expired ones only when asked.
        /// </summary>
        public IQuery<ODataFeed<Share>> GetSharesForItemByStreamId(Uri url, bool includeShareUrl = false, bool includeExpired = false)
        {
            return new Query<ODataFeed<Share>>(Client, query =>
            {
                var item = FindItem(url);
                var stream = item.StreamID ?? item.Id;
                var feed = Feed(Client.ShareRecords.Values
                    .Where(share => share.Items != null && share.Items.Any(i => string.Equals(i.StreamID ?? i.Id, stream, StringComparison.OrdinalIgnoreCase)))
                    .Where(share => includeExpired || !(share.ExpirationDate < DateTime.UtcNow)));
                if (!includeShareUrl)
                {
                    foreach (var share in feed.Feed)
                    {
                        share.Uri = null;
                    }
                }

                return feed;
            });
        }

        /// <summary>
        /// A share of no items is a request. Its folder is the one it names, else the item the
        /// query was based on.
        /// </summary>
        private Share Keep(Share share, bool notify, Uri baseUri)
        {
            var record = Client.Answer(share);
            record.Parent = record.Parent ?? (Client.ItemRecords.TryGetValue(InternalMeldaRixClient.IdFromUri(baseUri) ?? string.Empty, out var parent) ? parent : null);
            record.ShareType = record.ShareType ?? (record.Items == null || record.Items.Count == 0 ? ShareType.Request : ShareType.Send);
            record.Id = "s" + Guid.NewGuid().ToString("N");
            record.url = Client.EntityUri("Shares", record.Id);
            record.Uri = new Uri(Client.BaseUri.GetLeftPart(UriPartial.Authority) + "/d-" + record.Id);
            record.Settings = record.Settings ?? new ShareSettings();
            record.Settings.NotifyOnUse = record.Settings.NotifyOnUse ?? notify;
            Client.ShareRecords[record.Id] = record;
            CopyIdentity(record, share);
            return Client.Answer(record);
        }

        private static void CopyIdentity(Share from, Share to)
        {
            to.Id = from.Id;
            to.url = from.url;
            to.Uri = from.Uri;
        }
    }

    public class UsersEntity : EntityBase, IUsersEntity
    {
        public UsersEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        public IQuery<User> Get()
        {
            return new Query<User>(Client, query => Client.Answer(RequireCurrentUser()));
        }

        public IQuery<User> Get(string id)
        {
            return new Query<User>(Client, query =>
            {
                if (Client.CurrentUser != null && string.Equals(Client.CurrentUser.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return Client.Answer(Client.CurrentUser);
                }

                return Client.Answer(Client.UserRecords.TryGetValue(id, out var user) ? user : throw NotFound("User " + id));
            });
        }

        /// <summary>
        /// The web app of the current user's account.
        /// </summary>
        public IQuery<Redirection> WebAppLink()
        {
            return new Query<Redirection>(Client, query =>
            {
                var account = RequireCurrentUser().Account ?? throw NotFound("Account");
                return new Redirection { Uri = new Uri("https://" + account.Subdomain + "." + Client.BaseUri.Host + "/") };
            });
        }

        /// <summary>
        /// The shared address book of the current user's account.
        /// </summary>
        public IQuery<ODataFeed<Contact>> GetSharedContacts()
        {
            return new Query<ODataFeed<Contact>>(Client, query =>
            {
                RequireCurrentUser();
                lock (Client.SharedContactRecords)
                {
                    return Feed(Client.SharedContactRecords.ToList());
                }
            });
        }
    }

    public class AccountsEntity : EntityBase, IAccountsEntity
    {
        public AccountsEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        public IQuery<Account> Get()
        {
            return new Query<Account>(Client, query => Client.Answer(RequireCurrentUser().Account ?? throw NotFound("Account")));
        }

        public IQuery<AccountPreferences> GetPreferences()
        {
            return new Query<AccountPreferences>(Client, query =>
                Client.Answer(RequireCurrentUser().Account?.Preferences ?? throw NotFound("Account preferences")));
        }
    }

    public class AccessControlsEntity : EntityBase, IAccessControlsEntity
    {
        public AccessControlsEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        public IQuery<ODataFeed<AccessControl>> GetByItem(Uri url)
        {
            return new Query<ODataFeed<AccessControl>>(Client, query =>
            {
                var item = FindItem(url);
                lock (Client.AccessControlRecords)
                {
                    return Feed(Client.AccessControlRecords.Where(acl => string.Equals(acl.Item?.Id, item.Id, StringComparison.OrdinalIgnoreCase)).ToList());
                }
            });
        }

        /// <summary>
        /// Gives the principal the access control's rights on the item: keeps a new access control
        /// under a new id. A principal without an id, e.g. a person known only by address, is kept
        /// as a new user.
        /// </summary>
        public IQuery<AccessControl> CreateByItem(Uri url, AccessControl accessControl, bool notifyUser = false)
        {
            return new Query<AccessControl>(Client, query =>
            {
                var item = FindItem(url);
                var principal = accessControl.Principal ?? throw new ODataException(HttpStatusCode.BadRequest, "An access control needs a principal.");
                if (principal.Id == null)
                {
                    var user = new User { Id = "u" + Guid.NewGuid().ToString("N"), Email = principal.Email, Name = principal.Name };
                    user.url = Client.EntityUri("Users", user.Id);
                    Client.UserRecords[user.Id] = user;
                    principal = user;
                }

                var record = new AccessControl { Id = "ac" + Guid.NewGuid().ToString("N"), Item = item, Principal = principal, Actions = accessControl.Actions };
                record.url = Client.EntityUri("AccessControls", record.Id);
                lock (Client.AccessControlRecords)
                {
                    Client.AccessControlRecords.Add(record);
                }

                return Client.Answer(record);
            });
        }
    }

    public class GroupsEntity : EntityBase, IGroupsEntity
    {
        public GroupsEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        /// <summary>
        /// The groups the user at the address is a member of.
        /// </summary>
        public IQuery<ODataFeed<Group>> GetByUser(Uri url)
        {
            return new Query<ODataFeed<Group>>(Client, query =>
            {
                var id = InternalMeldaRixClient.IdFromUri(url);
                return Feed(Client.GroupRecords.Values.Where(group => group.Contacts.Any(contact => string.Equals(contact.Id, id, StringComparison.OrdinalIgnoreCase))));
            });
        }
    }

    public class WorkflowsEntity : EntityBase, IWorkflowsEntity
    {
        public WorkflowsEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        /// <summary>
        /// The workflow's page in the web app of the current user's account.
        /// </summary>
        public IQuery<WorkflowLink> GetLink(Uri url)
        {
            return new Query<WorkflowLink>(Client, query =>
            {
                var workflow = Find(Client.WorkflowRecords, url, "Workflow");
                var account = RequireCurrentUser().Account ?? throw NotFound("Account");
                return new WorkflowLink { Link = "https://" + account.Subdomain + "." + Client.BaseUri.Host + "/workflows/" + workflow.Id };
            });
        }

        /// <summary>
        /// The workflows the current user started.
        /// </summary>
        public IQuery<ODataFeed<Workflow>> GetInitiated()
        {
            return new Query<ODataFeed<Workflow>>(Client, query =>
            {
                var user = RequireCurrentUser();
                return Feed(Client.WorkflowRecords.Values.Where(workflow => string.Equals(workflow.Creator?.Id, user.Id, StringComparison.OrdinalIgnoreCase)));
            });
        }

        /// <summary>
        /// The workflows the current user takes part in, by id or by address.
        /// </summary>
        public IQuery<ODataFeed<Workflow>> GetShared()
        {
            return new Query<ODataFeed<Workflow>>(Client, query =>
            {
                var user = RequireCurrentUser();
                return Feed(Client.WorkflowRecords.Values.Where(workflow => workflow.Participants.Any(participant =>
                    (participant.Id != null && string.Equals(participant.Id, user.Id, StringComparison.OrdinalIgnoreCase))
                    || (participant.Email != null && string.Equals(participant.Email, user.Email, StringComparison.OrdinalIgnoreCase)))));
            });
        }
    }

    public class EncryptedEmailsEntity : EntityBase, IEncryptedEmailsEntity
    {
        public EncryptedEmailsEntity(InternalMeldaRixClient client)
            : base(client)
        {
        }

        public IQuery<EncryptedEmail> Create(EncryptedEmailCreateParams parameters)
        {
            return new Query<EncryptedEmail>(Client, query =>
            {
                var email = new EncryptedEmail
                {
                    Id = "ee" + Guid.NewGuid().ToString("N"),
                    Subject = parameters.Subject,
                    ToRecipients = parameters.ToRecipients.ToList()
                };
                email.url = Client.EntityUri("EncryptedEmails", email.Id);
                Client.EncryptedEmailRecords[email.Id] = email;
                return Client.Answer(email);
            });
        }

        public IQuery Send(Uri url, EncryptedEmailSendParams parameters)
        {
            return new Query(Client, () =>
            {
                var email = Find(Client.EncryptedEmailRecords, url, "Encrypted email");
                email.Sent = true;
            });
        }
    }
}
