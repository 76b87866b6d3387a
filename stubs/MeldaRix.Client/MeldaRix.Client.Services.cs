// Stand-in for the product's client services library: app, identity, settings and environments (MeldaRix.Client.Services).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.Services
{
    /// <summary>
    /// The services most of the client needs, in one place.
    /// </summary>
    public interface IAppService
    {
        IMeldaRixClient MeldaRixClient { get; }

        IConnectionService ConnectionService { get; }

        IUserConnectionService UserConnectionService { get; }

        IReportingService ReportingService { get; }

        ILogger LoggingService { get; }
    }

    /// <summary>
    /// Each service is taken from the container when first asked for, as several of them need
    /// this one to be built.
    /// </summary>
    public class AppService : IAppService
    {
        private readonly Lazy<IMeldaRixClient> meldaRixClient;
        private readonly Lazy<IConnectionService> connectionService;
        private readonly Lazy<IUserConnectionService> userConnectionService;
        private readonly Lazy<IReportingService> reportingService;
        private readonly Lazy<ILogger> loggingService;

        public AppService(
            Lazy<IMeldaRixClient> meldaRixClient,
            Lazy<IConnectionService> connectionService,
            Lazy<IUserConnectionService> userConnectionService,
            Lazy<IReportingService> reportingService,
            Lazy<ILogger> loggingService)
        {
            this.meldaRixClient = meldaRixClient;
            this.connectionService = connectionService;
            this.userConnectionService = userConnectionService;
            this.reportingService = reportingService;
            this.loggingService = loggingService;
        }

        public IMeldaRixClient MeldaRixClient => meldaRixClient.Value;

        public IConnectionService ConnectionService => connectionService.Value;

        public IUserConnectionService UserConnectionService => userConnectionService.Value;

        public IReportingService ReportingService => reportingService.Value;

        public ILogger LoggingService => loggingService.Value;
    }

    /// <summary>
    /// Who is signed in: the user as the server knows them and as this machine keeps them.
    /// </summary>
    public interface IIdentityService
    {
        User AppUser { get; set; }

        ILocalUser LocalUser { get; set; }
    }

    public class IdentityService : IIdentityService
    {
        public User AppUser { get; set; }

        public ILocalUser LocalUser { get; set; }
    }

    /// <summary>
    /// The access rights the server offers a user for a kind of share, kept for the session.
    /// </summary>
    public static class AccessRightCache
    {
        private static readonly ConcurrentDictionary<Tuple<string, string>, List<ShareAccessRight>> Cache =
            new ConcurrentDictionary<Tuple<string, string>, List<ShareAccessRight>>();

        public static void Add(User user, ShareActionType shareActionType, List<ShareAccessRight> accessRights)
        {
            Cache[Key(user, shareActionType)] = accessRights;
        }

        public static bool TryGetAccessRights(User user, ShareActionType shareActionType, out List<ShareAccessRight> accessRights)
        {
            return Cache.TryGetValue(Key(user, shareActionType), out accessRights);
        }

        private static Tuple<string, string> Key(User user, ShareActionType shareActionType)
        {
            return Tuple.Create(user?.Id, Convert.ToString(shareActionType));
        }
    }

    public interface IBetaFeaturesService
    {
        event EventHandler BetaFeaturesAdminSettingDisabled;

        Task ApplyUpdatedAdminSettingIfNeeded();

        void SaveUserSetting(bool enableBetaFeatures);

        bool IsBetaFeaturesEnabledByUser();

        bool IsBetaFeaturesEnabledByAdmin();
    }

    public interface IBetaFeaturesSettings
    {
        int PollingIntervalInMs { get; }
    }

    public interface ICredentialStorageProvider
    {
        void StoreOAuthToken(OAuthToken token, string tokenId);
    }

    /// <summary>
    /// Signs the sign-in request with a key shared with the server, when one is configured.
    /// </summary>
    public interface ICustomSharedKeyService
    {
        bool HasKey { get; }

        string HashParameter { get; }

        string GenerateHash(string clientId, string redirectUri, string responseType);
    }

    /// <summary>
    /// Folders of the signed-in users on this machine.
    /// </summary>
    public interface ILocalStorageService
    {
        DirectoryInfo GetTemporaryFolderForUser(User user);
    }

    /// <summary>
    /// A top-level window of the app.
    /// </summary>
    public interface IPrimaryWindow
    {
    }

    /// <summary>
    /// The user's settings, kept in a file.
    /// </summary>
    public interface ISettingsProvider
    {
        object this[string key] { get; set; }

        string LocalStorageRootDirectoryPath { get; }

        string RoamingStorageRootDirectoryPath { get; }

        string WorkspaceCustomerId { get; set; }

        string WorkspaceUsername { get; set; }

        bool BetaFeaturesEnabledByUser { get; set; }

        bool BetaFeaturesEnabledByAdmin { get; set; }

        bool OfflineBetaBannerDismissed { get; set; }

        string AnalyticsId { get; }

        bool TryGetValue<T>(string key, out T value);

        bool Remove(string key);

        void Save();
    }

    public enum SFEnvironmentType
    {
        Production,
        Local
    }

    /// <summary>
    /// A MeldaRix environment: where its web app (app control plane) and API live.
    /// </summary>
    public class SFEnvironment
    {
        public static readonly IList<SFEnvironment> Environments = new List<SFEnvironment>
        {
            new SFEnvironment("Production", SFEnvironmentType.Production, "cloud-app.example", "cloud-api.example"),
            new SFEnvironment("Local", SFEnvironmentType.Local, "localhost", "localhost")
        }.AsReadOnly();

        public SFEnvironment(string name, SFEnvironmentType type, string appControlPlane, string apiControlPlane)
        {
            Name = name;
            Type = type;
            AppControlPlane = appControlPlane;
            ApiControlPlane = apiControlPlane;
        }

        public string Name { get; }

        public SFEnvironmentType Type { get; }

        public string AppControlPlane { get; }

        public string ApiControlPlane { get; }

        /// <summary>
        /// The environment of that name; Production when the name is unknown or missing.
        /// </summary>
        public static SFEnvironment GetEnvironmentByName(string name)
        {
            return Environments.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? Environments.First(e => e.Type == SFEnvironmentType.Production);
        }

        /// <summary>
        /// Accounts hosted in the EU have an app control plane under the .eu domain, e.g.
        /// "acme.cloud-app.example.eu".
        /// </summary>
        public static bool IsEuAppControlPlane(string appControlPlane)
        {
            return !string.IsNullOrEmpty(appControlPlane) &&
                appControlPlane.TrimEnd('/', '.').EndsWith(".eu", StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
