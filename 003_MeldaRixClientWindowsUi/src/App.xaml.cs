/*
 * Runs the WPF application's startup and shutdown. The constructor filters command-line modes and
 * allows only one running instance through a named semaphore. It then initializes services from
 * the Ioc container, and can stop the launch by setting preventStartup when group policy disables
 * the app, the .NET Framework is incompatible or the content-cache migration fails. OnStartup then
 * builds the tray icon and main window and starts login, either directly or after proxy
 * authentication. Startup analytics and last-crash reporting run in the background without being
 * awaited, and exit, session-ending and dispatcher exceptions are passed to IAppEventNotifier
 * subscribers before services are stopped and the log is closed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using VelvaNo.Ui.Helpers;
using GalaSoft.MvvmLight.Ioc;
using Hardcodet.Wpf.TaskbarNotification;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection;
using MeldaRix.Client.Windows.COM;
using Task = System.Threading.Tasks.Task;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.AppCrash;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.WebView2;
using MeldaRix.Client.Windows.Ui.Resources;
using EventAction = MeldaRix.Client.Core.Services.Analytics.EventAction;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;

namespace MeldaRix.Client.Windows.Ui
{
    public partial class App : IAppEventNotifier
    {
        /// <summary>
        /// These events implement IAppEventNotifier; the WPF overrides and handlers below raise
        /// them, so subscribers learn of lifecycle changes without handling Application events
        /// themselves.
        /// </summary>
        public event EventHandler ApplicationActivated;
        public event EventHandler ApplicationClosing;
        public event EventHandler ApplicationDeactivated;
        public event EventHandler ApplicationLaunching;

        public event EventHandler<ExceptionEventArgs> ApplicationUnhandledException;
        public event EventHandler<SessionCancelEventArgs> SessionIsEnding;

        /// <summary>
        /// Prefix added to most log lines written here, so this class's entries can be picked out
        /// of the shared log.
        /// </summary>
        private static readonly string LogTag = "[App]";
        /// <summary>
        /// Upper bound for the /restart wait loop; polling every 30 ms gives roughly 166 attempts
        /// (5000 / 30) before the loop gives up.
        /// </summary>
        private const int CheckInstanceRunningTimeoutInMs = 5000;

        /// <summary>
        /// Named semaphore created with initial count 0 and maximum 1; it is never waited on or
        /// released here, it only has to exist under the assembly name while this process lives, so
        /// a later launch gets createdNew as false.
        /// </summary>
        private readonly Semaphore singleInstanceWatcher;
        private ISfWindowsApp currentApp;
        /// <summary>
        /// Receives the createdNew output of the Semaphore constructor: true only when this process
        /// created the named semaphore.
        /// </summary>
        private bool isFirstInstance;
        /// <summary>
        /// Set when the constructor or the content-cache migration decides the app must close;
        /// OnStartup checks it first and returns before creating any UI.
        /// </summary>
        private bool preventStartup;

        private TaskbarIcon notifyIcon;
        private IReportingService reportingService;
        /// <summary>
        /// Resolved lazily from Ioc.ServiceLocator and cached; while the locator is null the
        /// property returns null and tries again on the next access, which is why several callers
        /// use ?. on it.
        /// </summary>
        private IReportingService ReportingService => reportingService ?? (reportingService = Ioc.ServiceLocator?.GetInstance<IReportingService>());

        private IEnvironmentHelper envHelper;
        private IEnvironmentHelper EnvHelper => envHelper ?? (envHelper = Ioc.ServiceLocator?.GetInstance<IEnvironmentHelper>());

        private ILogger logger;
        private ILogger Logger => logger ?? (logger = Ioc.ServiceLocator?.GetInstance<ILogger>());

        private IVersionHelper versionHelper;
        /// <summary>
        /// Unlike the other lazy properties, this one dereferences Ioc.ServiceLocator without ?.,
        /// so reading it while the locator is null throws instead of returning null.
        /// </summary>
        private IVersionHelper VersionHelper => versionHelper ?? (versionHelper = Ioc.ServiceLocator.GetInstance<IVersionHelper>());

        private ICOMServer comServer;
        private ICOMServer COMServer => comServer ?? (comServer = Ioc.ServiceLocator?.GetInstance<ICOMServer>());

        /// <summary>
        /// Runs every check that can abort the launch before OnStartup; each abort path calls
        /// Application.Current.Shutdown and returns early, and the later ones also set
        /// preventStartup so OnStartup does nothing.
        /// </summary>
        public App()
        {
            // Switches are matched against whole arguments ignoring case, so "/FORK" matches
            // "/fork" but "/forked" does not.
            var commandLineArgs = Environment.GetCommandLineArgs();

            // Fork mode requests shutdown of this process and launches a copy with "/forked";
            // since that argument is not an exact match for "/fork", the child does not fork
            // again.
            if (commandLineArgs.Any(a => a.Equals("/fork", StringComparison.OrdinalIgnoreCase)))
            {
                Application.Current.Shutdown();
                StartNewProcess();
                return;
            }

            // An autostart launch exits at once when the registry wrapper reports that launch on
            // system start is off, before any network or instance setup runs.
            if (commandLineArgs.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase)))
            {
                var shouldAutoStart = VelvaNoRegistryWrapper.ShouldLaunchOnStartup();
                if (!shouldAutoStart) // In this scenario it means that launch on system start was turned off for velvano
                {
                    Application.Current.Shutdown();
                    return;
                }
            }

            // Process-wide HTTP settings applied before any service opens connections: TLS 1.2 is
            // OR-ed into the enabled protocols rather than replacing them, up to 64 connections
            // per endpoint are allowed, Nagle's algorithm is off for small writes, and request
            // bodies are sent without waiting for a 100-Continue reply.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 64;
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;

            // Handlers are attached before the instance check, so even an instance that shuts down
            // early gets App_Exit; App_Exit stops the context menu service only when
            // isFirstInstance is true.
            this.Exit += App_Exit;
            SessionEnding += App_SessionEnding;
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            if (Debugger.IsAttached)
            {
                // though we debug locally, we want to check the Release app mechanism
                singleInstanceWatcher = new Semaphore(0, 1, Assembly.GetExecutingAssembly().GetName().Name.Replace("vshost.exe", "exe"), out isFirstInstance);
            }
            else
            {
                // The name is the executing assembly's simple name, so every launch of this build
                // competes for the same semaphore.
                singleInstanceWatcher = new Semaphore(0, 1, Assembly.GetExecutingAssembly().GetName().Name, out isFirstInstance);
            }

            // A /restart launch replaces a running copy: rather than exiting when the semaphore
            // already exists, it disposes its handle and re-creates the semaphore every 30 ms
            // until it becomes the creator or 5000 ms pass. For example, if the old process closes
            // its handle after 200 ms, about the seventh attempt reports isFirstInstance true and
            // the loop ends.
            if (commandLineArgs.Any(a => a.Equals("/restart", StringComparison.OrdinalIgnoreCase)))
            {
                // if currently running another instance, wait for it to close before starting the new instance
                var stopWatch = Stopwatch.StartNew();
                while (!isFirstInstance)
                {
                    // This process's own handle is closed before each retry; a named semaphore
                    // disappears only when every handle is closed, and only then can the next
                    // create report createdNew.
                    singleInstanceWatcher?.Dispose();

                    // On timeout the loop leaves with isFirstInstance still false and the handle
                    // already disposed, so the check below shuts this launch down.
                    if (stopWatch.ElapsedMilliseconds >= CheckInstanceRunningTimeoutInMs)
                    {
                        break;
                    }

                    if (Debugger.IsAttached)
                    {
                        // though we debug locally, we want to check the Release app mechanism
                        singleInstanceWatcher = new Semaphore(0, 1, Assembly.GetExecutingAssembly().GetName().Name.Replace("vshost.exe", "exe"), out isFirstInstance);
                    }
                    else
                    {
                        singleInstanceWatcher = new Semaphore(0, 1, Assembly.GetExecutingAssembly().GetName().Name, out isFirstInstance);
                    }
                    Thread.Sleep(30);
                }
                stopWatch.Stop();
            }

            // if it's not the first instance, exit
            if (!isFirstInstance)
            {
                // preventStartup is not set on this path; OnStartup's own isFirstInstance check
                // covers this case.
                Application.Current.Shutdown();
                return;
            }

            // With explicit shutdown the process stays alive with no window open, as when only the
            // tray icon is shown; ending the app takes a Shutdown call.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // InitApp runs Ioc.Setup and resolves the core services; the GPO lookup and the lazy
            // service properties used below come after it.
            InitApp();

            // Precedence makes this (!EnableApplication) ?? false: a policy value of false gives
            // true and stops the app, true gives false, and null lifts to null and falls back to
            // false, so the app runs when no policy value is set.
            if (!ServiceLocator.Current.GetInstance<IGpoService>().EnableApplication ?? false)
            {
                Logger?.Info("Application disabled by GPO, shutting down");
                preventStartup = true;
                Application.Current.Shutdown();
                return;
            }

            var isCompatible = FrameworkCompatibilityHelper.IsCompatible(Logger);  // Verify that .NET Framework is compatible
            if (!isCompatible)
            {
                Logger.Info("Incompatible .NET Framework. Prompting user and shutting down.");
                preventStartup = true;       // Force no startup since we will be closing
                var dotNetCompatibilityIssueUrl = "https://github.com/Microsoft/dotnet/blob/master/releases/net471/KnownIssues/510901-BCL%20Apps%20targeting%20.NET-4.6.1%20that%20use%20.NET%20Standard%20libraries%20might%20be%20broken%20when%20running%20on%20.NET%204.7.1.md";
                Clipboard.SetText(dotNetCompatibilityIssueUrl); // Copy the issue link to make it easier for the user to access it if they want
                // The message box is modal, so construction waits for the user to close it and
                // Shutdown is requested only afterwards.
                MessageBox.Show(string.Format(AppResources.Message_IncompatibleDotNetVersion, dotNetCompatibilityIssueUrl), Globals.AppTitle ?? "", MessageBoxButton.OK);
                Application.Current.Shutdown();
                return;
            }
           
            // Need to set emulation after initial SF5WinApp init. This is also needed on startup as opposed to the DAL login so that analytics/login redirects show
            var registryWrapper = Ioc.ServiceLocator.GetInstance<IVelvaNoRegistryWrapper>();
            registryWrapper.SetIEBrowserEmulation("VelvaNo.exe", 11001);

            // Required for localization of text in the view models
            ViewModelResources.Current = new ClientAppResources();

            // Call after initialization has completed
            ReportStartupEvents();
        }



        /// <summary>
        /// Relaunches the current executable with "/forked" as its only argument, copying
        /// WorkingDirectory and UseShellExecute from this process's StartInfo; the new process is
        /// started and not waited on.
        /// </summary>
        private void StartNewProcess()
        {
            var currentProcess = Process.GetCurrentProcess();
            var startInfo = currentProcess.StartInfo;
              var newProcess = new ProcessStartInfo
              {
                  FileName = currentProcess.MainModule.FileName,
                  WorkingDirectory = startInfo.WorkingDirectory,
                  UseShellExecute = startInfo.UseShellExecute,
                  Arguments = "/forked"
              };

            Process.Start(newProcess);
        }

        /// <summary>
        /// Container setup comes first because each later step resolves services from it; the
        /// remaining steps resolve and start services in a fixed order, then block on the
        /// content-cache migration and clear WebView2 data, all before the constructor moves on to
        /// the policy checks.
        /// </summary>
        private void InitApp()
        {
            Ioc.Setup(this);

            // Before anything else, evaluate the connection state.
            Ioc.ServiceLocator.GetInstance<IConnectionService>().EvaluateConnectionState();

            // Kept for OnStartup, which passes it to the tray icon view model, and for StartAuth,
            // which starts login through it.
            currentApp = ServiceLocator.Current.GetInstance<ISfWindowsApp>();
            Ioc.ServiceLocator.GetInstance<GlobalMessageListener>().RegisterMessageListeners();
            Ioc.ServiceLocator.GetInstance<UserNotificationListener>().RegisterListeners();
            // The dashboard's view model follows LoginFinished, so it is built before the first login.
            Ioc.ServiceLocator.GetInstance<DashboardViewModel>();
            Ioc.ServiceLocator.GetInstance<IUserConnectionService>().Initialize();
            Ioc.ServiceLocator.GetInstance<IAppStateMaintainer>().Start();

            // Start LoginReminderModule
            var loginReminderModule = Ioc.ServiceLocator.GetInstance<ILoginReminder>();
            loginReminderModule.Start();

            Logger.Info(LogTag + " RELEASE Version - " + Globals.InformationalVersionNumber);
            Logger.Info($"{LogTag} OS Name: {Helpers.VersionHelper.GetOSName()}, Version: {VersionHelper.GetOSVersion()}");
            Logger.Info($"{LogTag} Language: {CultureInfo.CurrentUICulture}");

            // Once this completes, it will mark the migration as complete and we can start using the new content-cache in the virtual drive .
            MigrateContentCacheIfNeeded().GetAwaiter().GetResult();

            Logger.Info($"{LogTag} Starting to clear cached data for WebView2");
            var webView2Service = Ioc.ServiceLocator.GetInstance<IWebView2Service>();
            // WebView2 cached data is cleared on each launch that reaches InitApp, after the
            // migration and before any window or login flow exists.
            webView2Service.ClearData();
            Logger.Info($"{LogTag} Cleared the cached data for WebView2");
        }

        /// <summary>
        /// The work runs on a thread-pool task that is not awaited, so analytics setup never delays
        /// the constructor.
        /// </summary>
        private void ReportStartupEvents()
        {
            Task.Run(() =>
            {
                // Metadata should be set prior to reporting the app launch
                SetEnvironmentMetadata();
                SetCacheLocationSettingMetadata();

                // Do not report the app launch on XenApp/RemoteApp. Reporting the app launch in these environments could result in incorrect DAU/MAU metrics.
                if (RuntimeEnvironment.IsXenApp)
                {
                    // Returning here skips the .NET, tools and feature metadata as well as the
                    // launch event and timing; the environment and cache-location values set above
                    // are still recorded.
                    return;
                }

                SetDotNetVersionMetadata();
                SetMeldaRixToolsInstallationMetadata();
                SetEnabledFeaturesMetadata();
                // The launch event is sent only after all session metadata above is set, so it
                // carries those dimensions; a launch timing is started right after.
                ReportingService.SendEvent(EventAction.GetLaunchEvent(true));
                ReportingService.StartTiming(EventTiming.GetLaunchTiming());
            }).Forget();
        }

        /// <summary>
        /// Under RuntimeEnvironment.IsXenApp the type is Vda with the version from
        /// EnvHelper.GetVdaVersion(); otherwise it is Desktop with the OS version string. The
        /// dimension value comes from NameAttribute.ReadName, with the enum's ToString() passed as
        /// its second argument.
        /// </summary>
        private void SetEnvironmentMetadata()
        {
            EnvironmentType environmentType;
            string environmentVersion;

            if (RuntimeEnvironment.IsXenApp)
            {
                environmentType = EnvironmentType.Vda;
                environmentVersion = EnvHelper.GetVdaVersion();
            }
            else
            {
                environmentType = EnvironmentType.Desktop;
                environmentVersion = VersionHelper.GetOSVersion().ToString();
            }

            ReportingService.SetMetadataForSession(CustomDimension.Environment, NameAttribute.ReadName(environmentType, environmentType.ToString()));
            ReportingService.SetMetadataForSession(CustomDimension.EnvironmentVersion, environmentVersion);
        }

        /// <summary>
        /// Records only whether a cache location policy exists, as bool.ToString(): null or ""
        /// gives "False", any other text gives "True"; the path itself is not reported.
        /// </summary>
        private void SetCacheLocationSettingMetadata()
        {
            bool isCacheLocationSet = !string.IsNullOrEmpty(Ioc.ServiceLocator.GetInstance<IGpoService>().CacheLocation);
            ReportingService.SetMetadataForSession(CustomDimension.CacheLocationSet, isCacheLocationSet.ToString());
        }

        /// <summary>
        /// Each dimension is set only when its tool is detected, and then to "True"; an absent tool
        /// leaves its dimension unset rather than "False".
        /// </summary>
        private void SetMeldaRixToolsInstallationMetadata()
        {
            var toolsRegHelper = Ioc.ServiceLocator.GetInstance<ISfToolsInstallationRegistryWrapper>();

            if (toolsRegHelper.IsDriveMapperInstalled())
            {
                ReportingService.SetMetadataForSession(CustomDimension.DriveMapperInstalled, true.ToString());
            }

            if (toolsRegHelper.IsSyncInstalled())
            {
                ReportingService.SetMetadataForSession(CustomDimension.SyncInstalled, true.ToString());
            }
        }

        private void SetDotNetVersionMetadata()
        {
            ReportingService.SetMetadataForSession(CustomDimension.DotNetVersion, VersionHelper.DotNetVersion.ToString());
        }

        /// <summary>
        /// The auto check-out mode is reported only when the policy defines one; null leaves the
        /// dimension unset.
        /// </summary>
        private void SetEnabledFeaturesMetadata()
        {
            var gpoAutoCheckOutMode = Ioc.ServiceLocator.GetInstance<IGpoService>().AutoCheckOutMode;
            if (gpoAutoCheckOutMode != null)
            {
                ReportingService.SetMetadataForSession(CustomDimension.AutoCheckoutMode, gpoAutoCheckOutMode.ToString());
            }
        }

        /// <summary>
        /// Keeps any migration exception from reaching InitApp's GetResult call. On failure it sets
        /// preventStartup and queues Shutdown with BeginInvoke, because after ConfigureAwait(false)
        /// this catch may run off the UI thread.
        /// </summary>
        private async Task MigrateContentCacheIfNeeded()
        {
            try
            {
                await Ioc.ServiceLocator.GetInstance<IContentCacheMigrationHelper>().RunMigrationIfNeeded().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, LogTag + " Error during content-cache migration.");
                preventStartup = true;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
            }
        }



        /// <summary>
        /// WPF calls this after the constructor. It returns early when preventStartup is set;
        /// otherwise it raises ApplicationLaunching, builds the tray icon and main window, starts
        /// login directly or after proxy authentication, and starts crash handling without awaiting
        /// it.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            if (preventStartup)
            {
                return;
            }

            // A using statement accepts a null resource, so when ReportingService cannot be
            // resolved the block still runs, only without a request id scope.
            using (ReportingService?.PushRequestId("AppStartup"))
            {
                if (!isFirstInstance)
                {
                    // The new instance is closing.
                    return;
                }

                // Trigger Launching event
                ApplicationLaunching?.Invoke(this, e);

                // notifyIcon is assigned only inside InitializeTrayIcon, so it has to run before
                // the DataContext line; FindResource throws if the resource key is missing.
                InitializeTrayIcon();
                Constraint.NotNull(notifyIcon, "notifyIcon");
                var ioc = Ioc.ServiceLocator;
                // The view model gets a TaskbarIconHelper wrapping this same icon; the settings
                // view model is cast with as, so it is passed as null when the registered
                // SettingsViewModel is not an SfWindowsSettingsViewModel.
                notifyIcon.DataContext = new NotifyIconViewModel(ioc.GetInstance<IAppService>(),
                                                                         Ioc.Messenger,
                                                                        currentApp,
                                                                         Ioc.DispatcherService,
                                                                         new TaskbarIconHelper(notifyIcon),
                                                                         ioc.GetInstance<Cbfs.Auth.VelvaNoAuth.ILoginService>(),
                                                                         ioc.GetInstance<IConflictDetectionService>(),
                                                                         ioc.GetInstance<IFailedActionService>(),
                                                                         ioc.GetInstance<IIdentityService>(),
                                                                         ioc.GetInstance<IFeaturePermissionService>(),
                                                                         ioc.GetInstance<IConnectionChangeHandler>(),
                                                                         ioc.GetInstance<ISyncMigrationService>(),
                                                                         ioc.GetInstance<SettingsViewModel>() as SfWindowsSettingsViewModel);



                // Set up MainWindow dependencies for full native mode
                Application.Current.MainWindow = new MainWindow();
                // Init gives the window its remote action queue, logger and known-folder service
                // before login starts.
                var mainWindow = Application.Current.MainWindow as MainWindow;
                mainWindow?.Init(ioc.GetInstance<IRemoteActionQueue>(),
                                    ioc.GetInstance<ILogger>(),
                                    ioc.GetInstance<IKnownFolderService>());

                // When the proxy needs credentials, login is deferred: StartAuth runs only from
                // ProxyAuthCompleted, and if that event never fires, login does not start.
                if (ConnectionService.RequireProxyAuth)
                {
                    Logger.Info(LogTag + " Proxy authentication required");
                    var pAuthWnd = new ProxyAuthWindow(ConnectionService.ProxyServerHost);
                    pAuthWnd.ProxyAuthCompleted += ProxyAuthCompleted;
                    pAuthWnd.Show();
                }
                else
                {
                    // Launch the virtual drive and start to handle login flow
                    StartAuth();
                }

                // Crash handling for the previous run starts here and is not awaited, so it runs
                // alongside login.
                HandleLastInstanceCrashesIfAny().Forget();
            }
        }

        private void ProxyAuthCompleted(object sender, EventArgs eventArgs)
        {
            // Launch the virtual drive and start to handle login flow
            StartAuth();
        }

        /// <summary>
        /// The task from LoginAtAppStartup is started but not awaited, so StartAuth returns at
        /// once; the XenApp flag is passed through to the login flow.
        /// </summary>
        private void StartAuth()
        {
            // Launch the virtual drive and start to handle login flow
            currentApp.LoginAtAppStartup( RuntimeEnvironment.IsXenApp).ConfigureAwait(false);
        }

        /// <summary>
        /// Both overrides call the base handler first and then pass the same EventArgs on to
        /// IAppEventNotifier subscribers.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            ApplicationActivated?.Invoke(this, e);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            ApplicationDeactivated?.Invoke(this, e);
        }

        #region Shutdown

        /// <summary>
        /// Turns WPF's session-ending args into SessionCancelEventArgs; all subscribers share one
        /// object, and its final Cancel value is copied back, so the session end is vetoed if the
        /// last writer left Cancel true.
        /// </summary>
        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            var eventArgs = new SessionCancelEventArgs();
            SessionIsEnding?.Invoke(sender, eventArgs);
            e.Cancel = eventArgs.Cancel;
        }

        /// <summary>
        /// ApplicationClosing is raised before cleanup, while the context menu service, COM server
        /// and log are still open. Any exception during cleanup is swallowed, breaking into an
        /// attached debugger, so the exit still completes.
        /// </summary>
        private void App_Exit(object sender, ExitEventArgs e)
        {
            ApplicationClosing?.Invoke(this, e);
            try
            {
                if (isFirstInstance)
                {
                    ServiceLocator.Current?.GetInstance<IContextMenuService>().Stop();
                }
                COMServer?.Stop();

                // Explicitly close the log file to minimize the chance that other processes will be unable to access it while the app is shutting down
                var loggingService = Logger as LoggingService;
                loggingService?.CloseLog();
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        /// <summary>
        /// Handles exceptions thrown on the UI dispatcher: subscribers are told first, then
        /// reporting is disposed, the context menu service stopped, the log closed and the exit
        /// marked with the crash handler. e.Handled is left unchanged and there is no catch, so a
        /// cleanup failure propagates after the finally block.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ApplicationUnhandledException?.Invoke(ApplicationUnhandledException, new ExceptionEventArgs(e.Exception));

            ReportingService?.Dispose();

            try
            {
                if (isFirstInstance)
                {
                    ServiceLocator.Current?.GetInstance<IContextMenuService>().Stop();
                }

                // Explicitly close the log file to minimize the chance that other processes will be unable to access it while the app is shutting down
                var loggingService = Logger as LoggingService;
                loggingService?.CloseLog();

                var appCrashHandler = Ioc.ServiceLocator?.GetInstance<IAppCrashHandler>();
                // Recorded through IAppCrashHandler, the same service from which
                // HandleLastInstanceCrashesIfAny reads the last exit type on the next launch.
                appCrashHandler?.MarkAppExitHandled(true); // Mark that app crashed
            }
            finally
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        #endregion // Shutdown

        #region CrashReporting
        /// <summary>
        /// Acts on how the previous run ended: Normal does nothing, NotSet first sends an
        /// unhandled-crash report, and any other value goes straight to logs; logs are uploaded
        /// only when the user allows it.
        /// </summary>
        private async Task HandleLastInstanceCrashesIfAny()
        {
            var appCrashHandler = Ioc.ServiceLocator.GetInstance<IAppCrashHandler>();
            var lastAppExitType = appCrashHandler.GetLastAppExitType();

            if (lastAppExitType == AppExitType.Normal)
            {
                // If the last app exit was normal, don't do anything
                return;
            }

            // Guid.ToString() gives the hyphenated form, so six characters come from its first hex
            // group; a GUID starting "3f2a9c1b-" yields "3f2a9c", giving "unobservedCrash-3f2a9c"
            // or "observedCrash-3f2a9c".
            var logId = Guid.NewGuid().ToString().Substring(0, 6); // Prefix of the guid is enough for what we need
            if (lastAppExitType == AppExitType.NotSet)
            {
                // If the last app exit was unobserved crash, report on the crash (meaning: send an event and send crash logs)
                logId = $"unobservedCrash-{logId}";
                await appCrashHandler.ReportUnhandledAppCrashAsync(logId);
            }
            else
            {
                // If the last app exit was unhandled crash, we don't need to report on anything, just send crash logs right away
                logId = $"observedCrash-{logId}";
            }

            var crashLogCollectionService = Ioc.ServiceLocator.GetInstance<ICrashLogCollectionService>();
            if (crashLogCollectionService.UserAllows())
            {
                await crashLogCollectionService.UploadLogs(logId);
            }
        }
        #endregion //CrashReporting

        /// <summary>
        /// Chooses "NotifyIconSyncMigrationMode" when the sync migration service reports migration
        /// mode, otherwise "NotifyIcon"; both come from application resources and are cast to
        /// TaskbarIcon.
        /// </summary>
        private void InitializeTrayIcon()
        {
            if (Ioc.ServiceLocator.GetInstance<ISyncMigrationService>().IsAppRunningInMigrationMode())
            {
                this.notifyIcon = (TaskbarIcon)FindResource("NotifyIconSyncMigrationMode");
            }
            else
            {
                this.notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            }
        }
  
        /// <summary>
        /// Supplies the localized strings that shared view models read through
        /// ViewModelResources.Current; each override returns the matching AppResources entry.
        /// </summary>
        private class ClientAppResources : ViewModelResources
        {
            public override string Page_Queue_DownloadInProgress => AppResources.Page_Queue_DownloadInProgress;
            public override string Page_Queue_UploadInProgress => AppResources.Page_Queue_UploadInProgress;
            public override string Page_Queue_WaitingInProgress => AppResources.Page_Queue_WaitingInProgress;
            public override string Page_Queue_Waiting => AppResources.Page_Queue_Waiting;
            public override string ErrorTransferringItem => AppResources.ErrorTransferringItem;
            public override string Folder_FileBox => AppResources.Folder_FileBox;
            /// <summary>
            /// Some overrides map to resources with other names, such as toast texts read from
            /// Notification_ keys and size units from Size_ keys; renaming either side must keep
            /// these pairs.
            /// </summary>
            public override string Toast_ItemDeletedSuccessfully => AppResources.Notification_ItemDeletedSuccessfully;
            public override string Toast_ItemsDeletedSuccessfully => AppResources.Notification_ItemsDeletedSuccessfully;
            public override string Page_Settings_StorageUsed => AppResources.Page_Settings_StorageUsed;
            public override string Page_Settings_OfflineFileSize => AppResources.Page_Settings_OfflineFileSize;
            public override string Bytes => AppResources.Size_Bytes;
            public override string Kilobytes => AppResources.Size_Kilobytes;
            public override string Megabytes => AppResources.Size_Megabytes;
            public override string Gigabytes => AppResources.Size_Gigabytes;
            public override string Terabytes => AppResources.Size_Terabytes;
            public override string Petabytes => AppResources.Size_Petabytes;
            public override string Exabytes => AppResources.Size_Exabytes;
            public override string Zettabytes => AppResources.Size_Zettabytes;
            public override string Yottabytes => AppResources.Size_Yottabytes;
            public override string FileLockStatus_CheckedOutByCurrentUser => AppResources.FileLockStatus_CheckedOutByCurrentUser;
            public override string FileLockStatus_CheckedOutByOther => AppResources.FileLockStatus_CheckedOutByOther;
            public override string FailedToExecuteAction => AppResources.FailedToExecuteAction;
            public override string AppBlocked => AppResources.AppBlocked;
            public override string AuthenticationError => AppResources.AuthenticationError;
            public override string InvalidAuthenticationToken => AppResources.InvalidAuthenticationToken;
            public override string ClientUser => AppResources.ClientUser;
            public override string FileLockStatus_Coauth => AppResources.FileLockStatus_Coauth;
            public override string QueueError_Retrying => AppResources.QueueError_Retrying;
            public override string QueueError_RetryingWhenOnline => AppResources.QueueError_RetryingWhenOnline;
            public override string UploadError_FileCheckedOut => AppResources.UploadError_FileCheckedOut;
            public override string UploadError_FileExists => AppResources.UploadError_FileExists;
            public override string UploadError_NotAllowed => AppResources.UploadError_NotAllowed;
            public override string UploadError_NotFound => AppResources.UploadError_NotFound;

            public override string PersonalCloud => AppResources.PersonalCloud;

            public override string Workflows_AwaitingYourApproval => AppResources.Workflows_AwaitingYourApproval;

            public override string Workflows_AwaitingYourFeedback => AppResources.Workflows_AwaitingYourFeedback;

            public override string Workflows_WaitingForApproval => AppResources.Workflows_WaitingForApproval;

            public override string Workflows_WaitingForFeedback => AppResources.Workflows_WaitingForFeedback;

            /// <summary>
            /// This property reads Workflows_SubmittedFeedback, whose key lacks the "One" in the
            /// property name.
            /// </summary>
            public override string Workflows_OneSubmittedFeedback => AppResources.Workflows_SubmittedFeedback;

            public override string Workflows_InProgressFormat => AppResources.Workflows_InProgressFormat;

            public override string Workflows_ApprovedCountSingular => AppResources.Workflows_ApprovedCountSingular;

            public override string Workflows_ApprovedCountPlural => AppResources.Workflows_ApprovedCountPlural;

            public override string Workflows_OneApproved => AppResources.Workflows_OneApproved;

            public override string Workflows_RejectedBy => AppResources.Workflows_RejectedBy;

            public override string Workflows_Rejected => AppResources.Workflows_Rejected;

            public override string Workflows_Cancelled => AppResources.Workflows_Cancelled;

            public override string Workflows_ParticipantSummary => AppResources.Workflows_ParticipantSummary;

            public override string Workflows_InProgress => AppResources.Workflows_InProgress;

            public override string Workflows_FeedbackSubmitted => AppResources.Workflows_FeedbackSubmitted;

            public override string Workflows_FeedbackEnded => AppResources.Workflows_FeedbackEnded;

            public override string Workflows_FeedbackCountSingular => AppResources.Workflows_FeedbackCountSingular;
            public override string Workflows_FeedbackCountPlural => AppResources.Workflows_FeedbackCountPlural;
            public override string Workflows_RequestedChanges => AppResources.Workflows_RequestedChanges;
        }
    }
}
