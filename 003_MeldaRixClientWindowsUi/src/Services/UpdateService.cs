/*
 * Drives the client's auto-update by wrapping a NetSparkle updater whose configuration comes from
 * three fields: the canary version ceiling, the appcast URL and a DSA-check flag. Saved settings,
 * registry values and the account's tool information can raise or override those fields. The
 * constructor resolves the fields and reports whether the last update attempt succeeded. InitAsync
 * must then create the updater before Stop, RemindMeLater or the download path of InstallUpdate
 * can use it. Connection changes start and stop the check loop until an update is found, which
 * stops the loop and shows a dialog on the UI thread. Installing goes through either an install
 * service or a NetSparkle download, and both paths first store the running version so the next
 * start can judge the outcome.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.NetSparkle;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services.AppCrash;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using VersionHelper = MeldaRix.Client.Windows.Cbfs.Helpers.VersionHelper;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class UpdateService : IUpdateService
    {
        private const string LogPrefix = "[UpdateService]";
        // ReSharper disable once InconsistentNaming
        private const string SettingsKeyCanaryVersion = "AutoUpdateCanaryVersion";
        // ReSharper disable once InconsistentNaming
        private const string PreviousVersionSettingKey = "PreviousVersion";
        /// <summary>
        /// Matched exactly (case-sensitive ==) against the ToolName of the account's
        /// ToolInformation entries to find a per-account canary version.
        /// </summary>
        private const string ToolName = "MeldaRixForWindows";
        private readonly IMeldaRixClient meldaRixClient;
        private readonly ISettingsProvider settingsProvider;
        private readonly IConnectionService connectionService;
        private readonly ILogger logger;
        private readonly IReportingService reportingService;
        private readonly IMessenger messenger;
        private readonly IAppService appService;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IUpdateServiceRegistryWrapper registryHelper;
        private readonly IIdentityService identityService;
        private readonly IVersionHelper versionHelper;
        private readonly IAppUpdateRequestService appUpdateRequestService;
        private readonly OpenFilesViewModel openFilesViewModel;
        /// <summary>
        /// Null until InitNetSparkle first runs; each later InitNetSparkle stops and disposes the
        /// current instance before replacing it.
        /// </summary>
        private NetSparkle.NetSparkle netSparkle;

        private Version canaryVersion;
        /// <summary>
        /// Default feed location, replaced by a non-empty registry override before the updater is
        /// built.
        /// </summary>
        private string appCastUrl = "https://cdn.example/downloads/app/updates.xml";
        /// <summary>
        /// Set only from the registry and passed inverted as RequireDsaSignatureCheck.
        /// </summary>
        private bool disableDsaCheck;
        /// <summary>
        /// Set when the updater reports an update and read later by InstallUpdate for the download.
        /// </summary>
        private NetSparkleAppCastItem appCastItem;

        public UpdateService(IMeldaRixClient meldaRixClient,
        ISettingsProvider settingsProvider,
        IConnectionService connectionService,
        ILogger logger,
        IReportingService reportingService,
        IMessenger messenger,
        IAppService appService,
        IUIDispatcherService dispatcherService,
        IUpdateServiceRegistryWrapper registryHelper,
        IIdentityService identityService,
        IVersionHelper versionHelper,
        IAppUpdateRequestService appUpdateRequestService,
        OpenFilesViewModel openFilesViewModel)
        {
            this.meldaRixClient = meldaRixClient;
            this.settingsProvider = settingsProvider;
            this.connectionService = connectionService;
            this.logger = logger;
            this.reportingService = reportingService;
            this.messenger = messenger;
            this.appService = appService;
            this.dispatcherService = dispatcherService;
            this.registryHelper = registryHelper;
            this.identityService = identityService;
            this.versionHelper = versionHelper;
            this.openFilesViewModel = openFilesViewModel;
            this.appUpdateRequestService = appUpdateRequestService;

            // The key exists only when an install was started in an earlier run. It is removed and
            // saved at once so the finish event is reported only once per attempt.
            if (this.settingsProvider.TryGetValue(PreviousVersionSettingKey, out string previousVersionStr))
            {
                this.settingsProvider.Remove(PreviousVersionSettingKey);
                this.SaveSettings();

                // Log/track if update failed
                Version previousVersion = new Version(previousVersionStr);
                var updateFailed = Assembly.GetExecutingAssembly().GetName().Version <= previousVersion;
                if (updateFailed)
                {
                    logger.Warn($"{LogPrefix} Detected a failed update from {previousVersion}.");
                }
                reportingService.SendEvent(EventAction.GetUpgradeFinish(updateFailed ? EventResult.Failure : EventResult.Success));
            }

            // Saved settings are merged first and registry overrides second, so a registry canary
            // version replaces the saved or assembly value. It is not written back here.
            this.InitSettingsProviderSettings();
            this.InitRegistryOverrideSettings();

            // Subscribed once per service rather than per updater, so log forwarding continues
            // after InitNetSparkle replaces the updater.
            NetSparkleLogging.LogEvent += this.NetSparkleLogging_LogEvent;
            // Starts and stops the check loop as connectivity changes. The handler is removed by
            // Stop and when an update is found.
            this.connectionService.ConnectionChanged += this.ConnectionService_ConnectionChanged;
        }

        /// <summary>
        /// Initialize auto-updater for the drive. First check for canary version that applies to this account. If canary version is newer, then set the canary max version
        /// to match it.
        /// </summary>
        public async Task InitAsync()
        {
            logger.Info($"{LogPrefix} Initializing.");

            // The updater is built with the current ceiling before the account lookup, so a raised
            // account value is pushed into it afterwards rather than rebuilding it.
            this.InitNetSparkle();

            // When offline, the account lookup is skipped and the ceiling from settings and
            // registry stays in effect.
            if (this.connectionService.IsConnected())
            {
                Version accountCanaryVersion = await this.GetAccountCanaryVersion();
                if (accountCanaryVersion != null && accountCanaryVersion > this.canaryVersion)
                {
                    this.canaryVersion = accountCanaryVersion;
                    this.netSparkle.SetCanaryMaxVersion(this.canaryVersion);
                    // Persisted so the next start's InitSettingsProviderSettings begins from the
                    // raised value even while offline.
                    this.settingsProvider[SettingsKeyCanaryVersion] = this.canaryVersion;
                    this.SaveSettings();
                }
            }
        }

        /// <summary>
        /// Rebuilds the updater from the current fields and client configuration, such as the
        /// proxy, but only if InitAsync has already created one.
        /// </summary>
        public void ReInit()
        {
            if (this.netSparkle != null)
            {
                this.InitNetSparkle();
            }
        }

        private void InitNetSparkle()
        {
            // Stopping and disposing the old instance first keeps a replaced updater from running
            // its loop alongside the new one; both calls are skipped on first use.
            this.netSparkle?.StopLoop();
            this.netSparkle?.Dispose();

            // The timestamped name is computed on every build, so each rebuilt updater writes its
            // installer log to a new file.
            string logPath = this.BuildLogFilePath();
            VersionHelper.DotNetVersionNumber dotNetVersion = this.versionHelper.DotNetVersion;
            // The MSI arguments request a verbose log and the exe arguments a no-restart install,
            // both to the same path. RestartAppAfterUpdate is false because the install paths shut
            // the app down themselves after launching the installer. DotNetVersion uses the enum's
            // Name attribute, falling back to its ToString text.
            var netSparkleConfig = new NetSparkleConfiguration(this.appCastUrl)
            {
                CanaryMaxVersion = this.canaryVersion,
                RestartAppAfterUpdate = false,
                RequireDsaSignatureCheck = !this.disableDsaCheck,
                DsaPublicKeyPath = "MeldaRix.Client.Windows.Ui.Resources.NetSparkle_DSA.pub",
                InstallerMsiCommandLineArgs = $"/l*v \"{logPath}\"",
                InstallerDirectory = this.settingsProvider.LocalStorageRootDirectoryPath,
                InstallerExeCommandLineArgs = $"/norestart /log \"{logPath}\"",
                EnableSilentMode = false,
                WebProxy = this.meldaRixClient.Configuration.ProxyConfiguration,
                DotNetVersion = NameAttribute.ReadName(dotNetVersion, dotNetVersion.ToString())
            };
            this.netSparkle = new NetSparkle.NetSparkle(netSparkleConfig);

            this.netSparkle.UpdateAvailableEvent += this.Sparkle_UpdateAvailableEvent;

            // When not connected, the loop is not started here;
            // ConnectionService_ConnectionChanged starts it once a connection arrives.
            if (this.connectionService.IsConnected())
            {
                this.logger.Debug($"{LogPrefix} Starting auto-update loop");
                this.netSparkle.StartLoop(startImmediately: true, frequency: Globals.UpdateLoopFrequency);
            }
        }

        /// <summary>
        /// Does not dispose the updater. It stops the loop and removes both handlers, and returns
        /// early if the updater was already disposed.
        /// </summary>
        public void Stop()
        {
            if (this.netSparkle.AlreadyDisposed)
            {
                return;
            }

            this.logger.Info($"{LogPrefix} Stopping.");
            this.netSparkle.StopLoop();
            this.netSparkle.UpdateAvailableEvent -= this.Sparkle_UpdateAvailableEvent;
            this.connectionService.ConnectionChanged -= this.ConnectionService_ConnectionChanged;
        }

        /// <summary>
        /// Returns null when the account, its ToolInformation, a matching entry or a parseable
        /// version is missing, or when the request throws.
        /// </summary>
        private async Task<Version> GetAccountCanaryVersion()
        {
            Version accountCanaryVersion = null;
            try
            {
                // Expand asks for the related ToolInformation data in the same account request, so
                // it can be searched below.
                var account = await this.meldaRixClient.Accounts.Get().Expand("ToolInformation").ExecuteAsync();
                var canaryInfo = account?.ToolInformation?.FirstOrDefault(t => t.ToolName == UpdateService.ToolName);
                // TryParse turns a value such as "2.5.1" into a Version; null or non-numeric text
                // leaves the result null.
                if (Version.TryParse(canaryInfo?.Version, out Version versionFromAccountInfo))
                {
                    accountCanaryVersion = versionFromAccountInfo;
                }
            }
            // Account request is called during startup, so disregard any network issues because auto-update is non-critical functionality.
            catch (Exception ex)
            {
                string exMsg = "[UpdateService.GetAccountCanaryVersion] Error getting Account.ToolInformation";
                this.logger.Warn(ex, exMsg);
                this.reportingService.HandledException(new AppUpdateException(exMsg, ex));
            }

            return accountCanaryVersion;
        }

        /// <summary>
        /// Maps each NetSparkle level to the logger method of the same severity. Null arguments and
        /// any level not listed are dropped silently.
        /// </summary>
        private void NetSparkleLogging_LogEvent(object sender, NetSparkleLoggingEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Fatal)
            {
                this.logger.Fatal(e.Exception, $"[UpdateService] {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Error)
            {
                this.logger.Error(e.Exception, $"[UpdateService] {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Warn)
            {
                this.logger.Warn(e.Exception, $"[UpdateService] {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Info)
            {
                this.logger.Info(e.Exception, $"[UpdateService] {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Debug)
            {
                this.logger.Debug(e.Exception, $"[UpdateService] {e.Message}");
            }
            else if (e.Level == NetSparkleLogging.LogLevel.Trace)
            {
                this.logger.Trace(e.Exception, $"[UpdateService] {e.Message}");
            }
        }

        private string BuildLogFilePath()
        {
            // [UpdateService] NETSparkle writes DONTCARE files in its temp directory that need to be cleaned up later. Store these DONTCARE files in subdirectory
            //                 %TEMP%\MeldaRix to make this easier.
            string logFileRootDirectory = Path.Combine(Path.GetTempPath(), "MeldaRix");
            // Creates the folder if it is missing; it must exist before GetShortPathName can
            // return an 8.3 name for it.
            Directory.CreateDirectory(logFileRootDirectory);

            // [UpdateService] Get 8.3 short path because MSI doesn't work with long paths.
            StringBuilder shortPathBuilder = new StringBuilder(500);
            // GetShortPathName returns 0 on failure, in which case the long path is kept.
            if (NativeWindowMethods.GetShortPathName(logFileRootDirectory, shortPathBuilder, 500) != 0)
            {
                logFileRootDirectory = shortPathBuilder.ToString();
            }

            // Uses local time, giving a name of the form
            // SFWindowsUpdate_year-month-day_hour-minute-second.log, so runs in different seconds
            // do not share a file.
            string logFileNameFormat = "SFWindowsUpdate_{0:yyyy-MM-dd}_{0:HH-mm-ss}.log";
            return Path.Combine(logFileRootDirectory, string.Format(logFileNameFormat, DateTime.Now));
        }

        private void InitSettingsProviderSettings()
        {
            this.canaryVersion = Assembly.GetExecutingAssembly().GetName().Version;
            if (this.settingsProvider.TryGetValue(UpdateService.SettingsKeyCanaryVersion, out Version previouslySetCanaryVersion)
                && previouslySetCanaryVersion > this.canaryVersion)
            {
                this.canaryVersion = previouslySetCanaryVersion;
            }

            this.settingsProvider[SettingsKeyCanaryVersion] = this.canaryVersion;
            this.SaveSettings();
        }

        /// <summary>
        /// Registry values replace rather than raise the ceiling, so they can lower it below the
        /// running version. If a read throws, any values set before it stay in place and the error
        /// is only reported.
        /// </summary>
        private void InitRegistryOverrideSettings()
        {
            try
            {
                this.disableDsaCheck = this.registryHelper.IsDsaSignatureCheckDisabled();
                if (this.disableDsaCheck)
                {
                    this.logger.Debug($"{LogPrefix} DSA signature check is disabled via registry setting.");
                }

                string overrideUrlString = this.registryHelper.GetAppCastUrl();
                // Null or empty means no override, so the default feed URL is kept.
                if (!string.IsNullOrEmpty(overrideUrlString))
                {
                    this.appCastUrl = overrideUrlString;
                    this.logger.Debug($"{LogPrefix} Using override AppCast URL from registry: {this.appCastUrl}");
                }

                Version overrideCanaryVersion = this.registryHelper.GetMaxCanaryVersion();
                if (overrideCanaryVersion != null)
                {
                    this.canaryVersion = overrideCanaryVersion;
                    this.logger.Debug($"{LogPrefix} Using override canary version from registry: {this.canaryVersion}");
                }
            }
            catch (Exception exc)
            {
                this.reportingService.HandledException(new AppUpdateException("UpdateService.InitRegistryOverrideSettings", exc));
            }
        }

        /// <summary>
        /// Runs as an event handler, so exceptions are logged and reported here rather than
        /// propagated to the connection service.
        /// </summary>
        private void ConnectionService_ConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            try
            {
                if (e.IsConnected)
                {
                    this.logger.Debug($"{LogPrefix} Starting auto-update loop");
                    // startImmediately is false, so after reconnecting the first check happens
                    // only after one loop interval; the null check covers connections before
                    // InitAsync.
                    this.netSparkle?.StartLoop(startImmediately: false, frequency: Globals.UpdateLoopFrequency);
                }
                else
                {
                    this.logger.Debug($"{LogPrefix} Stopping auto-update loop");
                    this.netSparkle?.StopLoop();
                }
            }
            catch (Exception ex)
            {
                string exMsg = $"[UpdateService.ConnectionService_ConnectionChanged]";
                this.logger.Warn(ex, exMsg);
                this.reportingService.HandledException(new AppUpdateException(exMsg, ex));
            }
        }

        /// <summary>
        /// Stores the offered item for InstallUpdate and reports which version is available.
        /// </summary>
        private void Sparkle_UpdateAvailableEvent(object sender, UpdateAvailableEventArgs e)
        {
            this.appCastItem = e.UpdateItem;
            this.logger.Info($"{LogPrefix} Update available: {this.appCastItem.AppVersionInstalled} to {this.appCastItem.Version}");
            this.reportingService.SendEvent(EventAction.GetUpgradeAvailable(this.appCastItem.Version));

            // Stops the checks and detaches the connection handler so a reconnect does not restart
            // the loop while the user decides; RemindMeLater restarts the loop without reattaching
            // the handler.
            this.netSparkle.StopLoop();
            this.connectionService.ConnectionChanged -= this.ConnectionService_ConnectionChanged;

            // Runs the dialog code directly when already on the UI thread, otherwise queues it
            // there, because WPF windows must be created on that thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var vm = new UpdateAvailableViewModel(this.appCastItem.AppVersionInstalled,
                this.appCastItem.Version.ToString(),
                this.appCastItem.ReleaseNotesLink,
                this.appService,
                this.messenger,
                this.dispatcherService,
                this.identityService,
                this.openFilesViewModel);
                WindowManager.Show(() => new UpdateAvailableWindow(vm));
                this.logger.Info($"{LogPrefix} Showing update available dialog.");
            });
        }

        public void RemindMeLater()
        {
            this.logger.Info($"{LogPrefix} User chose to be reminded later.");

            // User has explicitly chosen to be reminded about the update later, so restart update checks regardless of current connectivity status.
            this.netSparkle.StartLoop(startImmediately: false, frequency: Globals.UpdateLoopFrequency);
        }

        /// <summary>
        /// On CBFS versions of MeldaRix client, installation requires that we communicate with the installer service via a HTTP.SYS service request. Hence, bifrucation here.
        /// </summary>
        public void InstallUpdate()
        {
            // The service path is started without awaiting; InstallUpdateViaService catches and
            // reports its own failures.
            if (this.appUpdateRequestService.ShouldRequestServiceForUpdate)
            {
                this.InstallUpdateViaService().Forget();
            }
            else
            {
                this.logger.Info($"{LogPrefix} Downloading update installation package");
                // Download progress is forwarded to listeners, such as the update window, as
                // messenger messages.
                this.netSparkle.DownloadProgressChangedEvent += (sender, args) =>
                {
                    this.messenger.Send(new UpdateDownloadProgressMessage { PercentComplete = args.ProgressPercentage });
                };
                // Completion, whether success or failure, is handled in
                // Sparkle_DownloadCompletedEvent, which installs or closes the update window.
                this.netSparkle.DownloadCompletedEvent += this.Sparkle_DownloadCompletedEvent;

                try
                {
                    // This catch covers exceptions thrown while starting the download; a failure
                    // delivered through the completion event lands in that handler's else branch
                    // instead.
                    this.netSparkle.DownloadInstaller(this.appCastItem);
                }
                catch (Exception ex)
                {
                    string exMsg = "[UpdateService.Sparkle_UpdateAvailableEvent] Error downloading update installation package";
                    this.logger.Warn(ex, exMsg);
                    this.reportingService.HandledException(new AppUpdateException(exMsg, ex));
                }
            }
        }

        /// <summary>
        /// On CBFS versions of MeldaRix client, installation requires that we communicate with the installer service via a HTTP.SYS service request. Hence, bifrucation here.
        /// </summary>
        private async Task InstallUpdateViaService()
        {
            this.logger.Info($"{LogPrefix} Requesting service to install update");
            try
            {
                // The start event and the stored previous version are recorded before the request,
                // so the next launch can report success or failure even though this app shuts
                // down.
                this.reportingService.SendEvent(EventAction.GetUpgradeStart(UpgradeStartMethod.User));

                this.settingsProvider[PreviousVersionSettingKey] = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                this.SaveSettings();

                // The canary ceiling is passed to the service, and percentages are forwarded the
                // same way as the direct download path.
                await this.appUpdateRequestService.RequestUpdate(this.canaryVersion, percent =>
                {
                    this.messenger.Send(new UpdateDownloadProgressMessage { PercentComplete = percent });
                });
                
                // Reached only after the awaited request completes without an exception. The app
                // is then shut down on the UI thread after marking the exit with the crash
                // handler.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.logger.Info($"{LogPrefix} Service installed update. Shutting down app.");
                    Ioc.ServiceLocator.GetInstance<IAppCrashHandler>().MarkAppExitHandled(false);
                    Application.Current.Shutdown();
                });
            }
            catch (AppUpdateInstallException installException)
            {
                // AppUpdateInstallException is reported as it is; every other exception goes to
                // the next catch and is wrapped in AppUpdateException.
                this.logger.Error(installException, $"{LogPrefix} Service update failed; inner exception = {installException.InnerException}");
                this.reportingService.HandledException(installException);

                // [UpdateService] No need to force the user to restart, as it's likely that the user will find out about the failed install the next time they launch client.
                this.messenger.Send(new  CloseUpdateAvailableWindowMessage());
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, $"{LogPrefix} Service update threw exception");
                this.reportingService.HandledException(new AppUpdateException("UpdateService.Sparkle_DownloadCompletedEvent", ex));

                // [UpdateService] No need to force the user to restart, as it's likely that the user will find out about the failed install the next time they launch client.
                this.messenger.Send(new CloseUpdateAvailableWindowMessage());
            }
        }

        /// <summary>
        /// Success launches the installer and then shuts the app down. Failure is reported and the
        /// update window is closed so the app keeps running.
        /// </summary>
        private void Sparkle_DownloadCompletedEvent(object sender, DownloadCompletedEventArgs e)
        {
            if (e.Success)
            {
                this.logger.Info($"{LogPrefix} Successfully downloaded installer: {e.InstallerTempPath}");
                this.reportingService.SendEvent(EventAction.GetUpgradeStart(UpgradeStartMethod.User));

                try
                {
                    // Store the currently installed version in case the update fails, so we can tell whether the update really succeeded or not.
                    this.settingsProvider[PreviousVersionSettingKey] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    // SaveSettings never throws, so if saving fails the run continues and the next
                    // start finds no previous version to compare.
                    this.SaveSettings();

                    // Installing and shutting down are queued on the UI thread;
                    // MarkAppExitHandled(false) is called before Shutdown, in the same order as
                    // the service path.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        this.logger.Info($"{LogPrefix} Installing update, path to installer: {e.InstallerTempPath}");
                        this.netSparkle.InstallNewVersion(e.InstallerTempPath);
                        Ioc.ServiceLocator.GetInstance<IAppCrashHandler>().MarkAppExitHandled(false);
                        Application.Current.Shutdown();
                    });
                }
                catch (Exception ex)
                {
                    this.reportingService.HandledException(new AppUpdateException("UpdateService.Sparkle_DownloadCompletedEvent", ex));
                    this.messenger.Send(new CloseUpdateAvailableWindowMessage());
                }
            }
            else
            {
                string exMsg = "[UpdateService.Sparkle_DownloadCompletedEvent] Error downloading auto-update installer";
                this.logger.Warn(e.Exception, exMsg);
                this.reportingService.HandledException(new AppUpdateException(exMsg, e.Exception));
                // Sends the same close message as the failure paths of the service install, so
                // either install route leaves the dialog closed on error.
                this.messenger.Send(new CloseUpdateAvailableWindowMessage());
            }
        }

        /// <summary>
        /// Swallows every save failure: lock conflicts are logged as warnings and anything else as
        /// errors. Callers continue with the in-memory values.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                this.settingsProvider.Save();
            }
            catch (RoamingFileLockException ex)
            {
                this.logger.Warn($"{LogPrefix} {ex.Message}: {ex.InnerException?.GetType()}");
            }
            catch (Exception exc)
            {
                this.logger.Error($"{LogPrefix} Unable to save Settings file: {exc.Message}");
            }
        }
    }
}
