using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using LaunchDarkly.Client;
using LaunchDarkly.Xamarin;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags.LaunchDarkly;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.FeatureFlags;
using MeldaRix.Client.Windows.Ui.IPC.Addin;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.AppCrash;
using MeldaRix.Client.Windows.Ui.Settings;
using Microsoft.Win32;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Xamarin;
using Serilog.Context;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The desktop client's start, as far as it runs without WPF: the flags that pick what
    /// ServiceRegister registers, the flag context the start sets, the crash record of the last run
    /// and the log. App needs WPF and does not load under Mono; the Visibility one flag of the
    /// registry yields comes from the PresentationCore stand-in.
    /// </summary>
    public class StartTests
    {
        private const string AppKey = @"SOFTWARE\Obrotro\VelvaNo";

        [Fact]
        public void FlagsTakeTheLocalSettingThenLaunchDarklyThenItsLastValueThenTheDefault()
        {
            var settings = new FeatureSettingsProbe();
            var ldClient = new LdClientProbe();
            var local = new LocalConfigProvider(settings);
            // As RegisterFeatureFlags builds it, with LaunchDarkly and the local config under their keys.
            var flags = new LaunchDarklyHybridProvider(new LaunchDarklyProvider(ldClient), local, local, ldClient, new Log());

            // LaunchDarkly not reached and nothing read before: the defaults pick the registration
            // branches of the start (Sentry reporting on, the last run's crash handling off).
            Assert.True(flags.IsEnabled("sentry-reporting", null));
            Assert.False(flags.IsEnabled("unhandled-crash-reporting", null));
            Assert.Equal(7, flags.GetInt("ens-subscription-filesystem", 7, null));

            // LaunchDarkly's value is used while it answers and kept for when it does not, until
            // the cache is cleared (a new user).
            ldClient.Initialized = true;
            ldClient.Flags["sentry-reporting"] = false;
            Assert.False(flags.IsEnabled("sentry-reporting", null));
            ldClient.Initialized = false;
            Assert.False(flags.IsEnabled("sentry-reporting", null));
            flags.ClearCache();
            Assert.True(flags.IsEnabled("sentry-reporting", null));

            // A local setting wins over both and is read at each call.
            ldClient.Initialized = true;
            settings.IsUnhandledCrashReportEnabled = true;
            settings.EnsSubscriptionFileSystemCallbacks = 3;
            Assert.True(flags.IsEnabled("unhandled-crash-reporting", null));
            Assert.Equal(3, flags.GetInt("ens-subscription-filesystem", 7, null));
        }

        [Fact]
        public void TheAppsFlagRegistryTakesTheLocalOverridesOfTheConfigFile()
        {
            // As ServiceRegister builds it; this test project's App.config turns OfficeAddin on,
            // and the offline LaunchDarkly client answers every flag with its default.
            var ioc = new SimpleIoc();
            ioc.Register<ILogger>(() => new Log());
            ioc.Register<IAuthRegistryWrapper, AuthRegistryWrapper>();
            ioc.Register<IFeatureSettings, FeatureSettings>();
            ioc.Register<IConflictDetectionService>(() => null);
            // Registration runs on en-US, then puts back the process's default cultures, unset here.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
            ioc.RegisterFeatureFlags();
            Assert.Null(CultureInfo.DefaultThreadCurrentCulture);
            Assert.Null(CultureInfo.DefaultThreadCurrentUICulture);
            var registry = ioc.GetInstance<IReadOnlyFlagRegistry<string>>();

            registry.Get<FeatureFlag>("office-addin-registration").Execute();
            registry.Get<FeatureFlag>("sfclient-config-factory-registration").Execute();

            Assert.IsType<AddinIpcConnectionEstablisher>(ioc.GetInstance<IAddinIpcConnectionEstablisher>());
            Assert.IsType<DefaultConfigurationFactory>(ioc.GetInstance<IMeldaRixClientConfigurationFactory>());
            Assert.False(registry.Get<FeatureFlag<bool>>("handle-non-atomic-moves").Execute());
            Assert.Equal(7, registry.Get<FeatureFlag<int>>("ens-subscription-file-system").Execute());
        }

        [Fact]
        public void StartContextIsTheStoredUserOrAnonymousAndDropsCachedFlags()
        {
            var ldClient = new LdClientProbe { Initialized = true };
            var cache = new FlagCacheProbe();
            var updater = new LaunchDarklyContextUpdater(ldClient, new LaunchDarklySettingsProvider(), new AuthRegistryWrapper(), cache, new Log());
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(AppKey))
                {
                    key.SetValue("UserId", "u42");
                }

                // What the start runs before any sign-in.
                updater.UpdateContext(user: null);
                Assert.Equal("u42", ldClient.Identified.Key);
                Assert.False(ldClient.Identified.Anonymous);
                Assert.Equal(1, cache.Cleared);

                using (var key = Registry.CurrentUser.CreateSubKey(AppKey))
                {
                    key.DeleteValue("UserId");
                }

                updater.UpdateContext(user: null);
                Assert.Equal("anon", ldClient.Identified.Key);
                Assert.True(ldClient.Identified.Anonymous);
                Assert.Equal(2, cache.Cleared);
            }
            finally
            {
                using (var key = Registry.CurrentUser.CreateSubKey(AppKey))
                {
                    key.DeleteValue("UserId", false);
                }
            }
        }

        [Fact]
        public void CrashRecordOfTheLastRunIsReadOnceAndReset()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(AppKey))
            {
                key.DeleteValue("LastAppExitValue", false);
                key.DeleteValue("LastEventViewerCheckTime", false);
            }

            var logger = new Log();
            var registry = new AppCrashRegistryHelper(new RegistryHelper(), logger);

            // Nothing recorded: a first run counts as a normal exit, and the run starts as an
            // unobserved crash; the check time is left to the crash report.
            Assert.Equal(AppExitType.Normal, new AppCrashHandler(registry, null, null, logger).GetLastAppExitType());
            Assert.True(registry.TryGetLastAppExitValue(out var first));
            Assert.Equal(AppExitType.UnobservedCrash, first);

            // A crash the dispatcher handler saw is read as such once, then the current run starts
            // as an unobserved crash until its own exit is marked.
            new AppCrashHandler(registry, null, null, logger).MarkAppExitHandled(true);
            var next = new AppCrashHandler(registry, null, null, logger);
            Assert.Equal(AppExitType.ObservedCrash, next.GetLastAppExitType());
            Assert.Equal(AppExitType.ObservedCrash, next.GetLastAppExitType());
            Assert.True(registry.TryGetLastAppExitValue(out var current));
            Assert.Equal(AppExitType.UnobservedCrash, current);
            Assert.False(registry.TryGetLastEventViewerCheckTime(out _));

            // A handled shutdown (SfWindowsApp) is a normal exit for the next start.
            next.MarkAppExitHandled(false);
            Assert.Equal(AppExitType.Normal, new AppCrashHandler(registry, null, null, logger).GetLastAppExitType());
            Assert.Empty(logger.Errors);
        }

        [Fact]
        public void LogWritesTheConfiguredLevelsAndCloseLogWritesThemOut()
        {
            var folder = Path.Combine(Path.GetTempPath(), "StartTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var log = new LoggingService(new LogSettingsProbe(folder), new System.IO.Abstractions.FileSystem());
                using (LogContext.PushProperty("RequestId", "7-AppStartup| "))
                {
                    log.Info("[App] RELEASE Version - 1.0");
                }

                log.Debug("not written");
                log.Error(new InvalidOperationException("boom"), "failed");

                log.CloseLog();
                log.Info("after close");

                var text = File.ReadAllText(Directory.GetFiles(folder, "VelvaNo*.log").Single());
                Assert.Contains("|INF|7-AppStartup| [App] RELEASE Version - 1.0", text);
                Assert.Contains("|ERR|failed", text);
                Assert.Contains("boom", text);
                Assert.DoesNotContain("not written", text);
                Assert.DoesNotContain("after close", text);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private class FeatureSettingsProbe : IFeatureSettings
        {
            public bool? IsProjFSEnabled { get; set; }
            public bool? IsNoAuthCookieEnabled { get; set; }
            public bool? IsOfficeAddinEnabled { get; set; }
            public bool? IsUnhandledCrashReportEnabled { get; set; }
            public bool? IsLogCollectionOnCrashEnabled { get; set; }
            public bool? IsDirectUploadToGraphEnabled { get; set; }
            public bool? IsSentryReportingEnabled { get; set; }
            public bool? IsNewEnsEnabled { get; set; }
            public bool? UseWebView2 { get; set; }
            public bool? LoginReminder { get; set; }
            public bool? ShareLinkWithUI { get; set; }
            public bool? CustomSharedKeySupport { get; set; }
            public int? CloudNativeStandardUploadThreshold { get; set; }
            public bool? CloudNativeMultiPartUpload { get; set; }
            public int? EnsSubscriptionFileSystemCallbacks { get; set; }
            public int? EnsSubscriptionUserFolderNavigation { get; set; }
            public bool? CnsSubscriptionForGDrive { get; set; }
            public bool? AllowNonAtomicMoves { get; set; }
        }

        private class LdClientProbe : ILdClient
        {
            public bool Initialized { get; set; }
            public Dictionary<string, bool> Flags { get; } = new Dictionary<string, bool>();
            public User Identified { get; private set; }

            public bool Identify(User user, TimeSpan maxWaitTime)
            {
                Identified = user;
                return Initialized;
            }

            public Task<bool> IdentifyAsync(User user) => Task.FromResult(Identify(user, TimeSpan.Zero));
            public bool BoolVariation(string key, bool defaultValue = false) => Flags.TryGetValue(key, out var value) ? value : defaultValue;
            public string StringVariation(string key, string defaultValue) => defaultValue;
            public int IntVariation(string key, int defaultValue = 0) => defaultValue;
        }

        private class FlagCacheProbe : IFeatureFlagCachingProvider
        {
            public int Cleared { get; private set; }

            public void ClearCache() => Cleared++;
        }
    }
}
