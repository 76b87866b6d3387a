/*
 * Rebuilds the LaunchDarkly evaluation context for a user and pushes it to the client, clearing
 * the flag cache first. A local or a remote user model becomes a UserContext with email, user
 * agent and custom attributes. When no user is given, the context is keyed by the stored user id
 * or by an anonymous "anon" key instead. UserBuilderFactory then turns the UserContext into the
 * SDK User. The async path waits at most the given timeout, or else the settings timeout, and lets
 * a slower identify finish in the background; both paths log exceptions instead of throwing them.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;

using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Client;

using LaunchDarkly.Sdk;
using LaunchDarkly.Sdk.Client;
using LaunchDarkly.Sdk.Client.Interfaces;

using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags.LaunchDarkly;
using MeldaRix.Client.Windows.Ui.Settings;

using PublicModels = MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    public class LaunchDarklyContextUpdater : ILaunchDarklyContextUpdater
    {
        /// <summary>
        /// Keys of the custom attributes attached to the built contexts; ControlPlane is written
        /// only for local users.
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
        
        /// <summary>
        /// Computed once per instance from the executing assembly's version and sent as the
        /// context's user agent.
        /// </summary>
        private string UserAgent { get; } = $"Northwind Sync for Windows v{Assembly.GetExecutingAssembly().GetName().Version}";

        public LaunchDarklyContextUpdater(
            ILdClient ldClient,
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

        /// <summary>
        /// The two async overloads differ only in how the User is built; identify and timeout
        /// handling are shared in UpdateContextInternalAsync.
        /// </summary>
        public async Task UpdateContextAsync(ILocalUser user, TimeSpan? timeout = null)
        {
            var updatedUser = BuildUser(user);
            await UpdateContextInternalAsync(updatedUser, timeout);
        }

        public async Task UpdateContextAsync(PublicModels.User user, TimeSpan? timeout = null)
        {
            var updatedUser = BuildUser(user);
            await UpdateContextInternalAsync(updatedUser, timeout);
        }
        
        private async Task UpdateContextInternalAsync(User ldUser, TimeSpan? timeout)
        {
            try
            {
                // The cache is cleared before identifying, and stays cleared even if the identify
                // later times out or fails.
                flagCacheProvider.ClearCache();
                var updateTask = ldClient.IdentifyAsync(ldUser);
                // Races the identify against a delay. For example, with timeout null and a
                // 5-second settings timeout, an identify that takes 8 seconds loses the race: the
                // method returns after about 5 seconds while the identify keeps running.
                var completedTask = await Task.WhenAny(updateTask, Task.Delay(timeout ?? ldSettingsProvider.Timeout));
                if (updateTask != completedTask)
                {
                    // The unfinished identify is handed to Forget with no reporting service
                    // instead of being awaited, so the caller is not held past the timeout.
                    updateTask.Forget((IReportingService)null);
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the context key and swallowed, so callers receive no
                // exception from identify failures.
                logger.Error(ex,$"Caught exception updating LaunchDarkly context: {ldUser?.Key}");
            }
        }

        /// <summary>
        /// Blocking counterpart for local users. Here the timeout goes to the client's synchronous
        /// Identify rather than to a task race, and BuildUser runs inside the try, so its errors
        /// are logged too.
        /// </summary>
        public void UpdateContext(ILocalUser user, TimeSpan? timeout = null)
        {
            try
            {
                flagCacheProvider.ClearCache();
                var updatedUser = BuildUser(user);
                ldClient.Identify(updatedUser, timeout ?? ldSettingsProvider.Timeout);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Caught exception updating LaunchDarkly context: {user?.Id}");
            }
        }

        private User BuildUser(PublicModels.User remoteUser)
        {
            UserContext userContext = null;
            if (remoteUser != null)
            {
                // Remote users supply Email and Domain, and unlike the local-user builder no
                // ControlPlane attribute is set. Null strings become empty strings.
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

        private User BuildUser(ILocalUser localUser)
        {
            UserContext context = null;
            if (localUser != null)
            {
                // The local user's Username is used as the context's email address.
                context = UserContext.Builder(localUser.Id)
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
                context = GetContextWithoutUser();
            }

            return new UserBuilderFactory().GetUserBuilder(context).Build();
        }

        private UserContext GetContextWithoutUser()
        {
            // Even without a user object, the user id stored in the auth registry still identifies
            // the context when it is present.
            var (contextId, anonymous) = GetContextId(authRegistryWrapper.UserId);
            var userContext = UserContext.Builder(contextId)
                .WithAnonymous(anonymous)
                .WithUserAgent(UserAgent)
                .WithCustom(CustomIsXenApp, RuntimeEnvironment.IsXenApp)
                .WithCustom(CustomOS, Environment.OSVersion.VersionString ?? string.Empty)
                .Build();

            return userContext;
        }

        /// <summary>
        /// Null, empty or whitespace ids map to the shared key "anon" with the anonymous flag set:
        /// "  " gives ("anon", true), while "u1" gives ("u1", false).
        /// </summary>
        private (string contextId, bool isAnonymous) GetContextId(string userId)
        {
            var isAnonymous = false;
            string contextId;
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
