/*
 * Registers the feature-flag services in the MvvmLight SimpleIoc container, while the thread and
 * default cultures are temporarily forced to en-US. Registration runs in this order: the
 * LaunchDarkly settings provider, a lazily created LaunchDarkly client for an anonymous user, then
 * a local-config provider, a LaunchDarkly provider and a hybrid caching provider. The hybrid
 * provider becomes the default FeatureConfigurationProvider, the other two are registered under
 * keys, and a single flag registry is built from the container. The previous cultures are saved
 * first and restored in a finally block, even if registration throws.
 */
namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    using System.Globalization;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using MeldaRix.Client.Sync.AppModel;
    using MeldaRix.Client.Windows.Cbfs;
    using MeldaRix.Client.Windows.Cbfs.FeatureFlags;
    using MeldaRix.Client.Windows.Cbfs.FeatureFlags.LaunchDarkly;
    using MeldaRix.Client.Windows.Ui.Settings;

    public static class DependencyInjectionExtensions
    {
        public static void RegisterFeatureFlags(this GalaSoft.MvvmLight.Ioc.SimpleIoc ioc)
        {
            // Starts as an empty snapshot so the finally block still works if
            // SetThreadCultureToEnUS throws: every property is null, so ResetThreadCulture changes
            // nothing.
            var cultures = new ThreadCultures();
            try
            {
                cultures = SetThreadCultureToEnUS();

                ioc.Register<ILaunchDarklySettingsProvider, LaunchDarklySettingsProvider>();
                // Resolved now so the client factory below can capture the settings and read
                // MobileSdkKey and Timeout when the client is first requested.
                var ldSettings = ioc.GetInstance<ILaunchDarklySettingsProvider>();

                // The client is started for a fixed anonymous user with key "anon"; ldUser is
                // built here and captured by the factory closure.
                Obrotro.ContentCollaboration.Libraries.FluentFlags.UserContext anonUserContext = Obrotro.ContentCollaboration.Libraries.FluentFlags.UserContext.Builder("anon").WithAnonymous(true).Build();
                LaunchDarkly.Client.User ldUser = new Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Xamarin.UserBuilderFactory().GetUserBuilder(anonUserContext).Build();
                // A factory registration, so the client is created and Init is called only when
                // ILdClient is first resolved, not during this method.
                ioc.Register<LaunchDarkly.Xamarin.ILdClient>(() =>
                {
                    // Outbound flag requests go through the system proxy, authenticated with the
                    // current user's default credentials.
                    var defaultProxy = WebRequest.GetSystemWebProxy();
                    defaultProxy.Credentials = CredentialCache.DefaultCredentials;

                    var httpHandler = new HttpClientHandler { UseProxy = true, Proxy = defaultProxy };

                    return LaunchDarkly.Xamarin.LdClient.Init(LaunchDarkly.Xamarin.Configuration
                        .Builder(ldSettings.MobileSdkKey)
                        .HttpMessageHandler(httpHandler)
                        .Build(), ldUser, ldSettings.Timeout);
                });

                ioc.Register<ILocalConfig, LocalConfigProvider>();

                // Resolved eagerly so the keyed factory below returns this same instance; if it is
                // not a FeatureConfigurationProvider, the 'as' cast makes that factory return
                // null.
                ILocalConfig localConfigProvider = ioc.GetInstance<ILocalConfig>();

                ioc.Register<Obrotro.ContentCollaboration.Libraries.FluentFlags.FeatureConfigurationProvider>(() => localConfigProvider as Obrotro.ContentCollaboration.Libraries.FluentFlags.FeatureConfigurationProvider, "localConfig");
                ioc.Register<Obrotro.ContentCollaboration.Libraries.FluentFlags.FeatureConfigurationProvider, Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Xamarin.LaunchDarklyProvider>("launchDarkly");
                ioc.Register<IFeatureFlagCachingProvider, LaunchDarklyHybridProvider>();

                // The hybrid provider is resolved once and becomes the unkeyed
                // FeatureConfigurationProvider, so plain resolutions get it while "localConfig"
                // and "launchDarkly" stay available by key.
                IFeatureFlagCachingProvider hybridProvider = ioc.GetInstance<IFeatureFlagCachingProvider>();
                ioc.Register<Obrotro.ContentCollaboration.Libraries.FluentFlags.FeatureConfigurationProvider>(() => hybridProvider as Obrotro.ContentCollaboration.Libraries.FluentFlags.FeatureConfigurationProvider);

                ioc.Register<ILaunchDarklyContextUpdater, LaunchDarklyContextUpdater>();
                ILaunchDarklyContextUpdater context = ioc.GetInstance<ILaunchDarklyContextUpdater>();
                // Sets the flag context once during registration, with no signed-in user.
                context.UpdateContext(user: null);

                // The options that register the IReadOnlyFlagRegistry
                var flagRegistry = new FlagRegistryCreator().CreateRegistry(ioc);

                //Register the create flagRegistry method so it's a singleton. Not calling HybridProvider.RefreshKeys multiple times.
                ioc.Register<Obrotro.ContentCollaboration.Libraries.FluentFlags.IReadOnlyFlagRegistry<string>>(() =>
                {
                    return flagRegistry;
                });
            }
            finally
            {
                // Runs on success and on failure, so the caller's thread never stays in en-US
                // after registration.
                ResetThreadCulture(cultures);
            }
        }

        /// <summary>
        /// Captures all six culture values into a snapshot, then sets the current, UI,
        /// default-thread and Thread.CurrentThread cultures to en-US. The default-thread values
        /// also apply to threads created afterwards that have no culture of their own. Returns the
        /// snapshot for ResetThreadCulture.
        /// </summary>
        private static ThreadCultures SetThreadCultureToEnUS()
        {
            var threadCulture = new ThreadCultures();
            // Save the current culture information.
            threadCulture.ThreadCulture = Thread.CurrentThread.CurrentCulture;
            threadCulture.DefaultThreadCulture = CultureInfo.DefaultThreadCurrentCulture;
            threadCulture.ThreadUICulture = Thread.CurrentThread.CurrentUICulture;
            threadCulture.DefaultThreadUICulture = CultureInfo.DefaultThreadCurrentUICulture;
            threadCulture.CurrentCulture = CultureInfo.CurrentCulture;
            threadCulture.CurrentUICulture = CultureInfo.CurrentUICulture;

            // Ensure we're in the en-US culture context.  This will ensure our
            // statuses are returned properly.
            CultureInfo.CurrentCulture = new CultureInfo("en-US", false);
            // The UI culture is set to the same en-US instance as the current culture.
            CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture;

            // Change the current culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CurrentCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentUICulture;

            return threadCulture;
        }

        /// <summary>
        /// Writes back only the snapshot values that are non-null, so an empty snapshot from a
        /// failed save leaves every culture untouched.
        /// </summary>
        private static void ResetThreadCulture(ThreadCultures culture)
        {
            // Restore this thread's culture.
            if (culture.CurrentCulture != null)
            {
                CultureInfo.CurrentCulture = culture.CurrentCulture;
            }

            if (culture.CurrentUICulture != null)
            {
                CultureInfo.CurrentUICulture = culture.CurrentUICulture;
            }

            if (culture.ThreadCulture != null)
            {
                Thread.CurrentThread.CurrentCulture = culture.ThreadCulture;
            }

            if (culture.ThreadUICulture != null)
            {
                Thread.CurrentThread.CurrentUICulture = culture.ThreadUICulture;
            }

            // The defaults may legitimately have been null; restore them whenever a snapshot was taken.
            if (culture.ThreadCulture != null)
            {
                CultureInfo.DefaultThreadCurrentCulture = culture.DefaultThreadCulture;
            }

            if (culture.ThreadUICulture != null)
            {
                CultureInfo.DefaultThreadCurrentUICulture = culture.DefaultThreadUICulture;
            }
        }

        /// <summary>
        /// Snapshot of the culture state that SetThreadCultureToEnUS replaces and
        /// ResetThreadCulture restores.
        /// </summary>
        private class ThreadCultures
        {
            public CultureInfo DefaultThreadCulture { get; set; }

            public CultureInfo DefaultThreadUICulture { get; set; }

            public CultureInfo ThreadCulture { get; set; }

            public CultureInfo ThreadUICulture { get; set; }

            public CultureInfo CurrentCulture { get; set; }

            public CultureInfo CurrentUICulture { get; set; }
        }
    }
}
