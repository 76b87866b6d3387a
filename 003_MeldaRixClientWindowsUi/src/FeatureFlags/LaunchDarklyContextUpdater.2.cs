/*
 * Builds a LaunchDarkly user from either a locally stored user or an API user model and
 * re-identifies the LaunchDarkly client with it, so flag evaluations follow the current identity.
 * Both async overloads funnel into UpdateContextInternalAsync, while UpdateContext does the same
 * work synchronously through Identify. Every update clears the feature-flag cache first and then
 * identifies, and exceptions caught inside those steps are logged rather than thrown. With no user
 * given, the context falls back to the auth registry's user id, or to an anonymous "anon" key.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Xamarin;
using LaunchDarkly.Xamarin;
using System;
using System.Reflection;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using LaunchDarkly.Client;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags.LaunchDarkly;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    public class LaunchDarklyContextUpdater : ILaunchDarklyContextUpdater
    {
        /// <summary>
        /// Custom attribute names sent with the context; IsXenApp and OS are set in every branch,
        /// while ControlPlane is only set for local users.
        /// </summary>
        internal const string CustomIsXenApp = "IsXenApp";
        internal const string CustomSubdomain = "Subdomain";
        internal const string CustomAccountId = "AccountId";
        internal const string CustomControlPlane = "ControlPlane";
        internal const string CustomDeviceId = "DeviceId";
        internal const string CustomOS = "OS";

        private readonly ILdClient ldClient;
        private readonly ILaunchDarklySettingsProvider ldSettingsProvider;
        private readonly IAuthRegistryWrapper authRegistryWrapper;
        private readonly IFeatureFlagCachingProvider flagCacheProvider;
        private readonly ILogger logger;

        private string UserAgent { get; } = $"VelvaNo for Windows v{Assembly.GetExecutingAssembly().GetName().Version}";

        public LaunchDarklyContextUpdater(ILdClient ldClient,
                                          ILaunchDarklySettingsProvider ldSettingsProvider,
                                          IAuthRegistryWrapper authRegistryWrapper,
                                          IFeatureFlagCachingProvider flagCacheProvider,
                                          ILogger logger)
        {
            this.ldClient = ldClient;
            this.ldSettingsProvider = ldSettingsProvider;
            this.authRegistryWrapper = authRegistryWrapper;
            this.flagCacheProvider = flagCacheProvider;
            this.logger = logger;
        }

        public async Task UpdateContextAsync(ILocalUser user, TimeSpan? timeout = default)
        {
            // BuildUser runs before the try in UpdateContextInternalAsync, so an exception while
            // building the user reaches the caller instead of being logged.
            var ldUser = BuildUser(user);
            await UpdateContextInternalAsync(ldUser, timeout);
        }

        public async Task UpdateContextAsync(MeldaRix.Api.Client.Models.User user, TimeSpan? timeout = default)
        {
            await UpdateContextInternalAsync(BuildUser(user), timeout);
        }

        private async Task UpdateContextInternalAsync(User ldUser, TimeSpan? timeout)
        {
            try
            {
                // Cleared before identifying, so values cached for the previous context are
                // dropped even if the identify call later times out or throws.
                flagCacheProvider.ClearCache();

                var ldTask = ldClient.IdentifyAsync(ldUser);

                // Races identify against a delay of the given timeout, or the settings timeout
                // when none is passed. If the delay finishes first, the identify task is handed to
                // Forget instead of being awaited, so the method returns after the timeout while
                // identify may still complete later.
                if (await Task.WhenAny(new[] { ldTask, Task.Delay(timeout ?? ldSettingsProvider.Timeout) }) != ldTask)
                {
                    ldTask.Forget();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Caught exception updating LaunchDarkly context: {ldUser?.Key}");
            }
        }
        public void UpdateContext(ILocalUser user, TimeSpan? timeout = default)
        {
            try
            {
                flagCacheProvider.ClearCache();

                var ldUser = BuildUser(user);
                // Unlike the async path, the user is built inside the try, so build failures are
                // logged too; the timeout is passed straight to Identify.
                ldClient.Identify(ldUser, timeout ?? ldSettingsProvider.Timeout);                
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Caught exception updating LaunchDarkly context: {user?.Id}");
            }
        }

        /// <summary>
        /// API user: Domain becomes the subdomain, and missing domain, account or OS values become
        /// empty strings; no ControlPlane attribute is added here.
        /// </summary>
        private User BuildUser(MeldaRix.Api.Client.Models.User remoteUser)
        {
            UserContext userContext = null;

            if (remoteUser != null)
            {
                userContext = UserContext.Builder(remoteUser.Id)
                    .WithEmailAddress(remoteUser.Email)
                    .WithUserAgent(UserAgent)
                    .WithCustom(CustomIsXenApp, RuntimeEnvironment.IsXenApp)
                    .WithCustom(CustomSubdomain, remoteUser.Domain ?? string.Empty)
                    .WithCustom(CustomAccountId, remoteUser.Account?.Id ?? string.Empty)
                    .WithCustom(CustomOS, Environment.OSVersion.VersionString ?? string.Empty)
                    .Build();
            }
            else
            {
                userContext = GetContextWithoutUser();
            }

            return new UserBuilderFactory().GetUserBuilder(userContext).Build();
        }

        /// <summary>
        /// Local user: Username is sent as the email address, and ApiControlPlane is added as the
        /// ControlPlane attribute.
        /// </summary>
        private User BuildUser(ILocalUser localUser)
        {
            UserContext userContext = null;

            if (localUser != null)
            {
                userContext = UserContext.Builder(localUser.Id)
                    .WithEmailAddress(localUser.Username)
                    .WithUserAgent(UserAgent)
                    .WithCustom(CustomIsXenApp, RuntimeEnvironment.IsXenApp)
                    .WithCustom(CustomSubdomain, localUser.Subdomain ?? string.Empty)
                    .WithCustom(CustomAccountId, localUser.Account?.Id ?? string.Empty)
                    .WithCustom(CustomControlPlane, localUser.ApiControlPlane ?? string.Empty)
                    .WithCustom(CustomOS, Environment.OSVersion.VersionString ?? string.Empty)
                    .Build();
            }
            else
            {
                userContext = GetContextWithoutUser();
            }

            return new UserBuilderFactory().GetUserBuilder(userContext).Build();
        }

        /// <summary>
        /// Without a user, the context carries no email, subdomain or account, only identity, user
        /// agent, IsXenApp and OS.
        /// </summary>
        private UserContext GetContextWithoutUser()
        {
            var (contextId, isAnonymous) = GetContextId(userId: authRegistryWrapper.UserId);

            return UserContext.Builder(contextId)
                .WithAnonymous(isAnonymous)
                .WithUserAgent(UserAgent)
                .WithCustom(CustomIsXenApp, RuntimeEnvironment.IsXenApp)
                .WithCustom(CustomOS, Environment.OSVersion.VersionString ?? string.Empty)
                .Build();
        }

        /// <summary>
        /// Null, empty or whitespace ids fall back to the shared key "anon" marked anonymous; for
        /// example "  " gives ("anon", true), while "u42" gives ("u42", false).
        /// </summary>
        private (string contextId, bool isAnonymous) GetContextId(string userId)
        {
            string contextId;
            var isAnonymous = false;

            if (!string.IsNullOrWhiteSpace(userId))
            {
                contextId = userId;
            }
            else
            {
                contextId = "anon";
                isAnonymous = true;
            }

            return (contextId, isAnonymous);
        }
    }
}
