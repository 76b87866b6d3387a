// Stand-in for the MeldaRix API client library: the client, which is also the server, keeping its records in memory (MeldaRix.Api.Client).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Credentials;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Executors;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;

namespace MeldaRix.Api.Client
{
    public interface IMeldaRixClient
    {
        Uri BaseUri { get; }
        Configuration Configuration { get; }
        IItemsEntity Items { get; }
        ISharesEntity Shares { get; }
        IUsersEntity Users { get; }
        IAccountsEntity Accounts { get; }
        IAccessControlsEntity AccessControls { get; }
        IGroupsEntity Groups { get; }
        IWorkflowsEntity Workflows { get; }

        void SetConfiguration(Configuration configuration);
        void AddCredentials(Uri uri, string authenticationType, ICredentials credentials);
        void AddOAuthCredentials(OAuthToken token);
        NetworkCredential GetCredential(Uri uri, string authenticationType);
        FileUploader GetFileUploader(UploadSpecificationRequest uploadSpecificationRequest, Stream stream);
    }

    public interface IInternalMeldaRixClient : IMeldaRixClient
    {
        IToolSurveysEntity ToolSurveys { get; }
        IEncryptedEmailsEntity EncryptedEmails { get; }
    }

    /// <summary>
    /// The settings a client runs with.
    /// </summary>
    public class Configuration
    {
        public ILogger Logger { get; set; }
        public IWebProxy ProxyConfiguration { get; set; }
        public IDictionary<string, IEnumerable<ClientCapability>> ClientCapabilities { get; set; }

        public static Configuration Default()
        {
            return new Configuration();
        }
    }

    public static class MeldaRixClient
    {
        /// <summary>
        /// The provider an address belongs to: the path segment before the API version, e.g. "cifs"
        /// in https://host/cifs/v3/Items(x).
        /// </summary>
        public static string GetProvider(Uri uri)
        {
            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 1; i < segments.Length; i++)
            {
                if (segments[i].Length > 1 && segments[i][0] == 'v' && char.IsDigit(segments[i][1]))
                {
                    return segments[i - 1];
                }
            }

            return segments.FirstOrDefault() ?? string.Empty;
        }
    }

    /// <summary>
    /// Answers every request from the records below, which the caller fills in and the requests
    /// change. Records are kept by id; answers are copies, as a server sends them.
    /// </summary>
    public class InternalMeldaRixClient : IInternalMeldaRixClient
    {
        private readonly ConcurrentDictionary<Type, Type> registeredTypes = new ConcurrentDictionary<Type, Type>();
        private readonly ConcurrentDictionary<string, ICredentials> credentials = new ConcurrentDictionary<string, ICredentials>();

        public InternalMeldaRixClient()
            : this("https://api.example/api/v3", null)
        {
        }

        public InternalMeldaRixClient(string baseUri, Configuration configuration)
        {
            this.BaseUri = new Uri(baseUri.TrimEnd('/'));
            this.Configuration = configuration;
            this.Items = new ItemsEntity(this);
            this.Shares = new SharesEntity(this);
            this.Users = new UsersEntity(this);
            this.Accounts = new AccountsEntity(this);
            this.AccessControls = new AccessControlsEntity(this);
            this.Groups = new GroupsEntity(this);
            this.Workflows = new WorkflowsEntity(this);
            this.ToolSurveys = new ToolSurveysEntity(this);
            this.EncryptedEmails = new EncryptedEmailsEntity(this);
        }

        public Uri BaseUri { get; }
        public Configuration Configuration { get; protected set; }

        public IItemsEntity Items { get; }
        public ISharesEntity Shares { get; }
        public IUsersEntity Users { get; }
        public IAccountsEntity Accounts { get; }
        public IAccessControlsEntity AccessControls { get; }
        public IGroupsEntity Groups { get; }
        public IWorkflowsEntity Workflows { get; }
        public IToolSurveysEntity ToolSurveys { get; }
        public IEncryptedEmailsEntity EncryptedEmails { get; }

        // Records. Requests may come from timer threads, so the maps are concurrent.
        public User CurrentUser { get; set; }
        public IDictionary<AppCodes, ToolSurvey> CurrentSurveys { get; } = new ConcurrentDictionary<AppCodes, ToolSurvey>();
        public IList<Uri> CompletedSurveys { get; } = new List<Uri>();
        public IDictionary<string, Item> ItemRecords { get; } = new ConcurrentDictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, byte[]> FileContents { get; } = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, Share> ShareRecords { get; } = new ConcurrentDictionary<string, Share>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, User> UserRecords { get; } = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, Group> GroupRecords { get; } = new ConcurrentDictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, Workflow> WorkflowRecords { get; } = new ConcurrentDictionary<string, Workflow>(StringComparer.OrdinalIgnoreCase);
        public IDictionary<string, EncryptedEmail> EncryptedEmailRecords { get; } = new ConcurrentDictionary<string, EncryptedEmail>(StringComparer.OrdinalIgnoreCase);
        public IList<AccessControl> AccessControlRecords { get; } = new List<AccessControl>();
        public IList<Contact> SharedContactRecords { get; } = new List<Contact>();
        public IDictionary<ShareActionType, IList<ShareAccessRight>> AccessRightRecords { get; } = new ConcurrentDictionary<ShareActionType, IList<ShareAccessRight>>();

        /// <summary>
        /// The server side's order to wipe this device; the client takes it at its next check.
        /// </summary>
        public bool RemoteWipeRequested { get; set; }

        /// <summary>
        /// Signs in the user the authorization's code was issued for: the user the server holds
        /// under the code, else one it makes of the code and the authorization's subdomain. An
        /// empty code is refused.
        /// </summary>
        public void SignIn(OAuthAuthorizationCode authorization)
        {
            if (string.IsNullOrEmpty(authorization.Code))
            {
                throw new OAuthErrorException(new OAuthError { Error = "invalid_grant", ErrorDescription = "No authorization code." });
            }

            CurrentUser = UserRecords.TryGetValue(authorization.Code, out var user)
                ? user
                : UserRecords[authorization.Code] = new User { Id = authorization.Code, Username = authorization.Code, Account = new Account { Subdomain = authorization.Subdomain } };
        }

        public virtual void SetConfiguration(Configuration configuration)
        {
            this.Configuration = configuration;
        }

        public void RegisterRequestExecutor(IRequestExecutor requestExecutor)
        {
            // The in-memory client answers requests itself.
        }

        /// <summary>
        /// Answers that would be a TReplaced are built as a TNew.
        /// </summary>
        public void RegisterType<TNew, TReplaced>() where TNew : TReplaced
        {
            registeredTypes[typeof(TReplaced)] = typeof(TNew);
        }

        public void AddCredentials(Uri uri, string authenticationType, ICredentials credentials)
        {
            this.credentials[CredentialKey(uri, authenticationType)] = credentials;
        }

        public void AddOAuthCredentials(OAuthToken token)
        {
            AddCredentials(BaseUri, "Bearer", new OAuth2Credential(token));
        }

        /// <summary>
        /// The credentials kept for the address's host; an empty type takes any kept for it.
        /// </summary>
        public NetworkCredential GetCredential(Uri uri, string authenticationType)
        {
            if (!string.IsNullOrEmpty(authenticationType))
            {
                return credentials.TryGetValue(CredentialKey(uri, authenticationType), out var credential)
                    ? credential.GetCredential(uri, authenticationType)
                    : null;
            }

            var prefix = CredentialKey(uri, string.Empty);
            return credentials.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                .Select(pair => pair.Value.GetCredential(uri, authenticationType))
                .FirstOrDefault();
        }

        public FileUploader GetFileUploader(UploadSpecificationRequest uploadSpecificationRequest, Stream stream)
        {
            return new FileUploader(this, uploadSpecificationRequest, stream);
        }

        public virtual Task ExecuteAsync(IQuery query, CancellationToken token = default(CancellationToken))
        {
            try
            {
                token.ThrowIfCancellationRequested();
                ((IRunnable)query).Run();
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        public virtual Task<T> ExecuteAsync<T>(IQuery<T> query, CancellationToken token = default(CancellationToken)) where T : class
        {
            try
            {
                token.ThrowIfCancellationRequested();
                return Task.FromResult(((Query<T>)query).Run());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        /// <summary>
        /// The upload specification for a request: where its chunks go and how it is finished.
        /// </summary>
        public Task<UploadSpecification> ExecuteAsync(UploadSpecificationRequest uploadSpecificationRequest, CancellationToken token = default(CancellationToken))
        {
            return ExecuteAsync(uploadSpecificationRequest.Specify(), token);
        }

        public Uri EntityUri(string entity, string id)
        {
            return new Uri(BaseUri + "/" + entity + "(" + id + ")");
        }

        /// <summary>
        /// The id in an entity address, e.g. "x" in .../Items(x); null when there is none.
        /// </summary>
        public static string IdFromUri(Uri uri)
        {
            if (uri == null)
            {
                return null;
            }

            var text = Uri.UnescapeDataString(uri.AbsolutePath);
            var open = text.LastIndexOf('(');
            var close = text.LastIndexOf(')');
            return open >= 0 && close > open ? text.Substring(open + 1, close - open - 1).Trim('\'') : null;
        }

        /// <summary>
        /// A copy of a record, of the type registered for its type if any.
        /// </summary>
        public T Answer<T>(T record) where T : class
        {
            if (record == null)
            {
                return null;
            }

            var type = record.GetType();
            var answerType = registeredTypes.TryGetValue(type, out var registered) ? registered : type;
            var answer = Activator.CreateInstance(answerType);
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                foreach (var property in current.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    {
                        property.SetValue(answer, property.GetValue(record));
                    }
                }
            }

            (answer as ODataObject)?.CopyPropertiesFrom(record as ODataObject);
            return (T)answer;
        }

        private static string CredentialKey(Uri uri, string authenticationType)
        {
            return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant() + "|" + authenticationType;
        }
    }
}
