using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.COM;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.FeatureFlags;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.AppCrash;
using MeldaRix.Client.Windows.Ui.Services.EventLog;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.WebView2;
using Microsoft.Win32;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Xunit;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;

namespace BackEnd.Tests
{
    /// <summary>
    /// The desktop client's start: the container Ioc.Setup builds through ServiceRegister, the
    /// registration flags it executes, the crash record of the last run and the log. The App class
    /// itself is WPF and does not load under Mono.
    /// </summary>
    public class StartTests
    {
        private const string AppKey = @"SOFTWARE\Obrotro\VelvaNo";

        [Fact]
        public void SetupBuildsTheContainerWithEveryServiceTheStartResolves()
        {
            var notifier = new Notifier();
            Ioc.Setup(notifier);
            var ioc = Ioc.ServiceLocator;

            // App(), InitApp and OnStartup, in the order they resolve them.
            var startServices = new[]
            {
                typeof(IConnectionService), typeof(ISfWindowsApp), typeof(GlobalMessageListener), typeof(UserNotificationListener),
                typeof(IUserConnectionService), typeof(IAppStateMaintainer), typeof(ILoginReminder), typeof(IVersionHelper),
                typeof(IContentCacheMigrationHelper), typeof(IWebView2Service), typeof(IGpoService), typeof(IVelvaNoRegistryWrapper),
                typeof(IReportingService), typeof(IEnvironmentHelper), typeof(ISfToolsInstallationRegistryWrapper),
                typeof(ISyncMigrationService), typeof(IAppService), typeof(IMessenger), typeof(IUIDispatcherService),
                typeof(ILoginService), typeof(IConflictDetectionService), typeof(IFailedActionService), typeof(IIdentityService),
                typeof(IFeaturePermissionService), typeof(IConnectionChangeHandler), typeof(IRemoteActionQueue), typeof(ILogger),
                typeof(IKnownFolderService), typeof(IAppCrashHandler), typeof(ICrashLogCollectionService),
                typeof(IContextMenuService), typeof(ICOMServer)
            };
            foreach (var service in startServices)
            {
                Assert.True(service.IsInstanceOfType(ioc.GetInstance(service)), service.Name);
            }

            // OnStartup hands the settings view model on as SfWindowsSettingsViewModel.
            Assert.IsType<SfWindowsSettingsViewModel>(ioc.GetInstance<SettingsViewModel>());
            Assert.Same(notifier, ioc.GetInstance<IAppEventNotifier>());
            Assert.IsType<LoggingService>(ioc.GetInstance<ILogger>());

            // Without local settings and with LaunchDarkly not reachable, the flags take their
            // defaults: Sentry reports errors, and the last run's crash handling is off, so the
            // start finds a normal exit and asks for no logs.
            Assert.IsType<SentryReportingService>(ioc.GetInstance<IRemoteReportingService>());
            Assert.Equal(AppExitType.Normal, ioc.GetInstance<IAppCrashHandler>().GetLastAppExitType());
            Assert.False(ioc.GetInstance<ICrashLogCollectionService>().UserAllows());
        }

        [Fact]
        public void RegistrationFlagsTakeTheLocalSettingFirstThenTheirDefault()
        {
            var settings = new FeatureSettingsProbe();
            var ioc = FlagContainer(settings);
            var registry = ioc.GetInstance<IReadOnlyFlagRegistry<string>>();
            var provider = ioc.GetInstance<FeatureConfigurationProvider>();

            Assert.True(provider.IsEnabled("sentry-reporting", null));
            Assert.False(provider.IsEnabled("unhandled-crash-reporting", null));
            Assert.Equal(7, provider.GetInt("ens-subscription-filesystem", 7, null));

            // Local settings are read at each call and win over the defaults.
            settings.IsSentryReportingEnabled = false;
            settings.IsUnhandledCrashReportEnabled = true;
            settings.EnsSubscriptionFileSystemCallbacks = 3;
            Assert.False(provider.IsEnabled("sentry-reporting", null));
            Assert.Equal(3, provider.GetInt("ens-subscription-filesystem", 7, null));

            // The crash-reporting switch now registers the handler that reads the last run.
            registry.Get<FeatureFlag>("crash-reporting-registration").Execute();
            Assert.True(ioc.IsRegistered<IAppCrashRegistryHelper>());
            Assert.True(ioc.IsRegistered<IEventViewerCfWinErrorProvider>());

            var other = FlagContainer(new FeatureSettingsProbe { IsUnhandledCrashReportEnabled = false });
            other.GetInstance<IReadOnlyFlagRegistry<string>>().Get<FeatureFlag>("crash-reporting-registration").Execute();
            Assert.IsType<AppCrashDisabledHandler>(other.GetInstance<IAppCrashHandler>());
        }

        [Fact]
        public void CrashRecordOfTheLastRunIsReadOnceAndReset()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(AppKey))
            {
                key.DeleteValue("LastAppExitValue", false);
                key.DeleteValue("LastEventViewerCheckTime", false);
            }

            var logger = new LogProbe();
            var registry = new AppCrashRegistryHelper(new RegistryHelper(), logger);

            // Nothing recorded: a first run counts as a normal exit and nothing is written.
            Assert.Equal(AppExitType.Normal, new AppCrashHandler(registry, null, null, logger).GetLastAppExitType());
            Assert.False(registry.TryGetLastAppExitValue(out _));
            Assert.False(registry.TryGetLastEventViewerCheckTime(out _));

            // A crash the dispatcher handler saw is read as such once, then the current run starts
            // as an unobserved crash until its own exit is marked.
            new AppCrashHandler(registry, null, null, logger).MarkAppExitHandled(true);
            var next = new AppCrashHandler(registry, null, null, logger);
            Assert.Equal(AppExitType.ObservedCrash, next.GetLastAppExitType());
            Assert.Equal(AppExitType.ObservedCrash, next.GetLastAppExitType());
            Assert.True(registry.TryGetLastAppExitValue(out var current));
            Assert.Equal(AppExitType.UnobservedCrash, current);
            Assert.True(registry.TryGetLastEventViewerCheckTime(out _));

            // A handled shutdown (SfWindowsApp) is a normal exit for the next start.
            next.MarkAppExitHandled(false);
            Assert.Equal(AppExitType.Normal, new AppCrashHandler(registry, null, null, logger).GetLastAppExitType());
            Assert.Empty(logger.Errors);
        }

        [Fact]
        public void EventLogErrorsOfTheAppAreTakenFromBothSources()
        {
            var eventLog = new EventLogProbe(
                new EventLog { Description = "Faulting application name: VelvaNo.exe" },
                new EventLog { Description = "Application: Other.exe" },
                new EventLog { Description = "Application: VelvaNo.exe Framework Version: v4.0" });
            var provider = new EventViewerCfWinErrorProvider(eventLog, new LogProbe());

            var errors = provider.GetErrors(DateTime.UtcNow.AddHours(-6));

            Assert.Equal(2, errors.Count);
            Assert.Equal(new[] { "Application Error", ".NET Runtime" }, eventLog.Sources);
            Assert.Equal(new[] { StandardEventLevel.Error }, eventLog.Levels);
            Assert.InRange(eventLog.HowOld.TotalHours, 5.9, 6.1);

            // A failing read is logged and gives what was read before it.
            eventLog.Fail = true;
            Assert.Single(provider.GetErrors(DateTime.UtcNow));
        }

        [Fact]
        public void LogWritesTheConfiguredLevelsAndCloseLogWritesThemOut()
        {
            var folder = Path.Combine(Path.GetTempPath(), "StartTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var log = new LoggingService(new LogSettingsProbe(folder), new System.IO.Abstractions.FileSystem());
                log.Info("[App] RELEASE Version - 1.0");
                log.Debug("not written");
                log.Error(new InvalidOperationException("boom"), "failed");

                log.CloseLog();
                log.Info("after close");

                var text = File.ReadAllText(Directory.GetFiles(folder, "VelvaNo*.log").Single());
                Assert.Contains("INFO|[App] RELEASE Version - 1.0", text);
                Assert.Contains("ERROR|failed", text);
                Assert.Contains("boom", text);
                Assert.DoesNotContain("not written", text);
                Assert.DoesNotContain("after close", text);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The part of ServiceRegister that comes before the flags: what RegisterFeatureFlags
        /// resolves, with the local feature settings given.
        /// </summary>
        private static SimpleIoc FlagContainer(IFeatureSettings settings)
        {
            var ioc = new SimpleIoc();
            ioc.Register<ILogger>(() => new LogProbe());
            ioc.Register<IAuthRegistryWrapper, AuthRegistryWrapper>();
            ioc.Register(() => settings);
            ioc.RegisterFeatureFlags();
            return ioc;
        }

        private class Notifier : IAppEventNotifier
        {
            public event EventHandler ApplicationActivated;
            public event EventHandler ApplicationDeactivated;
            public event EventHandler ApplicationClosing;
            public event EventHandler ApplicationLaunching;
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

        private class EventLogProbe : IEventLogService
        {
            private readonly EventLog[] logs;

            public EventLogProbe(params EventLog[] logs)
            {
                this.logs = logs;
            }

            public bool Fail { get; set; }
            public TimeSpan HowOld { get; private set; }
            public string[] Sources { get; private set; }
            public StandardEventLevel[] Levels { get; private set; }

            public IEnumerable<EventLog> ReadLogs(string logName, TimeSpan howOld, EventSource eventSources, params StandardEventLevel[] eventLevels)
            {
                HowOld = howOld;
                Sources = MeldaRix.Client.Windows.Util.Extensions.EnumExtensions.GetDescriptions(eventSources).ToArray();
                Levels = eventLevels;
                foreach (var log in logs)
                {
                    if (Fail && log != logs[0])
                    {
                        throw new EventLogException("The event log is unavailable.");
                    }

                    yield return log;
                }
            }
        }

        private class LogSettingsProbe : ILogSettingsProvider
        {
            public LogSettingsProbe(string path)
            {
                Path = path;
            }

            public LogLevel LogLevel => LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
            public int MaxFileLogSizeMB => 10;
            public int MaxNumZipFiles => 15;
            public int MaxLogFiles => 8;
            public string Path { get; }
            public string LogFileNamePrefix => "VelvaNo";
        }

        private class LogProbe : ILogger
        {
            public List<string> Errors { get; } = new List<string>();

            public void Trace(string message) { }
            public void Trace(Exception exception, string message) { }
            public void Debug(string message) { }
            public void Debug(Exception exception, string message) { }
            public void Info(string message) { }
            public void Info(Exception exception, string message) { }
            public void Warn(string message) { }
            public void Warn(Exception exception, string message) { }
            public void Error(string message) => Errors.Add(message);
            public void Error(Exception exception) => Errors.Add(exception.Message);
            public void Error(Exception exception, string message) => Errors.Add(message);
            public void Fatal(Exception exception, string message) => Errors.Add(message);
        }
    }
}
