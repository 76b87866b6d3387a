using System;
using System.Threading.Tasks;
using System.Windows;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.LaunchDarkly.Xamarin;
using GalaSoft.MvvmLight.Ioc;
using LaunchDarkly.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.ENS;
using MeldaRix.Client.Windows.Cbfs.ENS.V2;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Transfer.Uploaders;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.IPC.Addin;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Factory;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Manager;
using MeldaRix.Client.Windows.Ui.FeatureFlags.RequestParams;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.AppCrash;
using MeldaRix.Client.Windows.Ui.Services.Reporting;
using MeldaRix.Client.Windows.Ui.Views;
using MeldaRix.Client.Windows.Ui.WebView2;
using MeldaRix.Client.Windows.Ui.Services.Logging;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    /// <summary>
    /// This class centralises the creation of feature flags in one canonical location
    /// It can be used to easily change the rollout of an implementation
    /// or to give a comprehensive list of current flags and implementations
    /// </summary>
    public class FlagRegistryCreator
    {
        /// <summary>
        /// Create a centralised flag registry which contains a map of flags and implementations
        /// for use throughout MFW
        /// </summary>
        /// <param name="ioc">Dependecy injection container</param>
        /// <returns>A well defined flag registry</returns>
        public FlagRegistry CreateRegistry(ISimpleIoc ioc)
        {
            // Every key added below must be unique across the whole registry, whichever helper
            // adds it.
            FlagRegistry registry = new FlagRegistry();

            FeatureConfigurationProvider provider = ioc.GetInstance<FeatureConfigurationProvider>();

            // Each switch carries two registration actions; the registry runs one of them
            // depending on the flag's value, so both branches must register every interface that
            // consumers resolve.
            AddFeatureFlag(registry, provider, "sentry-reporting", "reporting-registration", () => RegisterSentryLoggingOff(ioc), () => RegisterSentryLoggingOn(ioc));
            AddFeatureFlag(registry, provider, "ens-v2-support", "ens-registration", () => RegisterENSv2Off(ioc), () => RegisterENSv2On(ioc));
            AddFeatureFlag(registry, provider, "direct-graph-upload", "uploader-registration", () => RegisterDirectGraphUploadOff(ioc), () => RegisterDirectGraphUploadOn(ioc));
            AddFeatureFlag(registry, provider, "unhandled-crash-reporting", "crash-reporting-registration", () => RegisterCrasReportingOff(ioc), () => RegisterCrashReportingOn(ioc));
            AddFeatureFlag(registry, provider, "crash-log-collection", "crash-log-collection-registration", () => RegisterCrashLogCollectionOff(ioc), () => RegisterCrashLogCollectionOn(ioc));
            AddFeatureFlag(registry, provider, "office-addin", "office-addin-registration", () => RegisterOfficAddInOff(ioc), () => RegisterOfficeAddInOn(ioc));
            AddFeatureFlag(registry, provider, "no-auth-cookie", "sfclient-config-factory-registration", () => RegisterNoAuthCookieOff(ioc), () => RegisterNoAuthCookieOn(ioc));
            AddFeatureFlag(registry, provider, "enable-ProjFS", "mount-point-factory-registration", () => RegisterProjFSOff(ioc), () => RegisterProjFSOn(ioc));
            AddFeatureFlag(registry, provider, "use-webview2", "webview2-registration", () => RegisterLoginViewWithWebBrowser(ioc), () => RegisterLoginViewWithWebView2(ioc));
            AddFeatureFlag(registry, provider, "login-reminder", "login-reminder-registration", () => RegisterLoginReminderOff(ioc), () => RegisterLoginReminderOn(ioc));

            //add new flag and its implementation for share link with ui during share
            AddFeatureFlag<ShareLinkRequestParams, IContextMenuAction>(registry, provider, "share-link-with-ui", "share-link-with-ui-action", 
                (shareLinkRequestParams) => GetShareLinkWithoutUIAction(shareLinkRequestParams), 
                (shareLinkRequestParams) => GetShareLinkWithUIAction(shareLinkRequestParams));

            // The share-link-with-ui flag is read under a second key here, and the mapping is
            // inverted: when the flag is on, the share options in settings are collapsed, and when
            // it is off they are visible.
            AddFeatureFlag<Visibility>(registry, provider, "share-link-with-ui", "share-options-in-settings-visibility", () => Visibility.Visible, () => Visibility.Collapsed);

            // When the flag is off, every caller gets true without the permission service being
            // touched; only when it is on is CanUseApp awaited.
            AddAsyncFeatureFlag<IAppUsagePermissionService, bool>(registry, provider, "custom-shared-key-support", "can-use-app-check",
                (usagePermissionService) => Task.FromResult(true), async (usagePermissionService) => await usagePermissionService.CanUseApp());

            // The long default goes through Convert.ToInt32, so it must fit in an int; -1 converts
            // cleanly, but any default above Int32.MaxValue would throw OverflowException while
            // the registry is being built.
            AddNumericFeatureFlag(registry, provider, "cloud-native-standard-upload-threshold", "cloud-native-standard-upload-threshold-bytes", (long)-1);

            AddNumericFeatureFlag(registry, provider, "ens-subscription-filesystem", "ens-subscription-file-system", 7);
            AddNumericFeatureFlag(registry, provider, "ens-subscription-user-navigation", "ens-subscription-user-navigation", 0);
            
            AddFeatureFlag<UploadMethod>(registry, provider, "cloud-native-multi-part-upload", "multi-part-upload-method", 
                () => UploadMethod.Threaded,
                () => UploadMethod.CloudNativeMultiPart);

            // With the flag off only the OneDrive for Business connector qualifies; turning it on
            // adds the Google Drive connector, and no other provider ever qualifies.
            AddFeatureFlag<string, bool>(registry, provider, "cns-subscription-for-googledrive", "cns-for-googledrive",
                (providerId) => Providers.IsOneDriveForBusinessConnector(providerId),
                (providerId) => Providers.IsOneDriveForBusinessConnector(providerId) || Providers.IsGoogleDriveConnector(providerId));

            AddFeatureFlag<bool>(registry, provider, "allow-non-atomic-moves", "handle-non-atomic-moves", 
                () => false, 
                () => true);

            return registry;
        }

        /// <summary>
        /// Adds a simple feature flag to dependency injection container
        /// </summary>
        /// <typeparam name="T">The type of value to return as the flag</typeparam>
        /// <param name="registry">The flag registry to store flag data</param>
        /// <param name="provider">The feature configuration provider,describes sources and well-known values</param>
        /// <param name="featureName">The well-known name of the flag</param>
        /// <param name="flagKey">The name of the flag</param>
        /// <param name="defaultValue">The default value of the flag</param>
        private void AddNumericFeatureFlag<T>(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, T defaultValue)
        {
            // Every numeric default is narrowed to int here whatever T is, so a long or other wide
            // default has to lie in the Int32 range or this line throws.
            var flag = FeatureFlag<T>.Numeric(featureName)
                                     .WithProvider(provider)
                                     .DefaultValue(Convert.ToInt32(defaultValue));
            // A repeated flag key is a programming error, so it fails registry creation at once
            // instead of one entry silently overwriting the other.
            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        /// <summary>
        /// Adds a simple feature flag to dependency injection container
        /// </summary>
        /// <param name="registry">The flag registry to store flag data</param>
        /// <param name="provider">The feature configuration provider,describes sources and well-known values</param>
        /// <param name="featureName">The well-known name of the flag</param>
        /// <param name="flagKey">The name of the flag</param>
        /// <param name="off">A function to create the off value of the flag at runtime</param>
        /// <param name="on">A function to create the on value of the flag at runtime</param>
        private void AddFeatureFlag(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, Action off, Action on)
        {
            var flag = FeatureFlag.Switch(featureName)
                                  .WithProvider(provider)
                                  .Off(off)
                                  .On(on);

            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        /// <summary>
        /// Registers a single type flag with their two implementations
        /// 
        /// The single type flag does not take any parameters
        /// </summary>
        /// <typeparam name="T">The type of value to return as the flag</typeparam>
        /// <param name="registry">The flag registry to store flag data</param>
        /// <param name="provider">The feature configuration provider,describes sources and well-known values</param>
        /// <param name="featureName">The well-known name of the flag</param>
        /// <param name="flagKey">The name of the flag</param>
        /// <param name="off">A function to create the value of the off flag at runtime</param>
        /// <param name="on">A function to create the value of the on flag at runtime</param>
        private void AddFeatureFlag<T>(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, Func<T> off, Func<T> on)
        {
            var flag = FeatureFlag<T>.Switch(featureName)
                                     .WithProvider(provider)
                                     .Off(off)
                                     .On(on);
            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        /// <summary>
        /// Adds a flag with specific function input type and return type
        /// </summary>
        /// <typeparam name="TRequest">The type of the funciton's expected input value</typeparam>
        /// <typeparam name="TResult">The type of the function return value</typeparam>
        /// <param name="registry">The flag registry to store flag data</param>
        /// <param name="provider">The feature configuration provider,describes sources and well-known values</param>
        /// <param name="featureName">The well-known name of the flag</param>
        /// <param name="flagKey">The name of the flag</param>
        /// <param name="off">Delegate specifying which function to call for an off value for the given flag</param>
        /// <param name="on">Delegate specifying which function to call for an on value for the given flag</param>
        private void AddFeatureFlag<TRequest, TResult>(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, Func<TRequest, TResult> off, Func<TRequest, TResult> on)
        {
            var flag = FeatureFlag<TRequest, TResult>.Switch(featureName)
                                                     .WithProvider(provider)
                                                     .Off(off)
                                                     .On(on);
            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        /// <summary>
        /// Adds a flag with specific function input type and return type
        /// </summary>
        /// <typeparam name="TRequest">The type of the funciton's expected input value</typeparam>
        /// <typeparam name="TResult">The type of the function return value</typeparam>
        /// <param name="registry">The flag registry to store flag data</param>
        /// <param name="provider">The feature configuration provider,describes sources and well-known values</param>
        /// <param name="featureName">The well-known name of the flag</param>
        /// <param name="flagKey">The name of the flag</param>
        /// <param name="off">Delegate specifying which function to call for an off value for the given flag</param>
        /// <param name="on">Delegate specifying which function to call for an on value for the given flag</param>
        private void AddAsyncFeatureFlag<TRequest, TResult>(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, Func<TRequest, Task<TResult>> off, Func<TRequest, Task<TResult>> on)
        {
            var flag = FeatureFlag<TRequest, TResult>.Switch(featureName)
                                                     .WithProvider(provider)
                                                     .OffAsync(off)
                                                     .OnAsync(on);
            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        private void RegisterProjFSOn(ISimpleIoc ioc)
        {
            ioc.Register<IMountPointFactory, ProjFSMountPointFactory>();
        }

        private void RegisterProjFSOff(ISimpleIoc ioc)
        {
            ioc.Register<IMountPointFactory, MountPointFactory>();
        }

        private void RegisterNoAuthCookieOn(ISimpleIoc ioc)
        {
            ioc.Register<IMeldaRixClientConfigurationFactory, NoAuthCookieConfigurationFactory>();
        }

        private void RegisterNoAuthCookieOff(ISimpleIoc ioc)
        {
            ioc.Register<IMeldaRixClientConfigurationFactory, DefaultConfigurationFactory>();
        }

        private void RegisterOfficeAddInOn(ISimpleIoc ioc)
        {
            ioc.Register<IIpcConnectionManager, IpcConnectionManager>();
            ioc.Register<IAddinBidirectionalConnectionFactory, AddinBidirectionalConnectionFactory>();
            ioc.Register<IAddinIpcConnectionEstablisher, AddinIpcConnectionEstablisher>();
        }

        /// <summary>
        /// Only two interfaces are registered here, against three when the flag is on; nothing in
        /// this branch registers IAddinBidirectionalConnectionFactory.
        /// </summary>
        private void RegisterOfficAddInOff(ISimpleIoc ioc)
        {
            ioc.Register<IAddinIpcConnectionEstablisher, AddinIpcConnectionEstablisherDisabled>();
            ioc.Register<IIpcConnectionManager, AddinIpcConnectionManagerDisabled>();
        }

        private void RegisterCrashLogCollectionOn(ISimpleIoc ioc)
        {
            ioc.Register<ICrashLogCollectionService, CrashLogCollectionService>();
        }

        private void RegisterCrashLogCollectionOff(ISimpleIoc ioc)
        {
            ioc.Register<ICrashLogCollectionService, CrashLogCollectionDisabledService>();
        }

        private void RegisterCrasReportingOff(ISimpleIoc ioc)
        {
            ioc.Register<IAppCrashHandler, AppCrashDisabledHandler>();
        }

        /// <summary>
        /// The helper services are registered before AppCrashHandler, the implementation that
        /// depends on them; the off branch registers only the disabled handler.
        /// </summary>
        private void RegisterCrashReportingOn(ISimpleIoc ioc)
        {
            ioc.Register<IEventViewerCfWinErrorProvider, EventViewerCfWinErrorProvider>();
            ioc.Register<IAppCrashRegistryHelper, AppCrashRegistryHelper>();
            ioc.Register<IAppCrashHandler, AppCrashHandler>();
        }

        private void RegisterDirectGraphUploadOn(ISimpleIoc ioc)
        {
            ioc.Register<ISfWinUploaderFactory, UploaderFactory>();
        }
        private void RegisterDirectGraphUploadOff(ISimpleIoc ioc)
        {
            ioc.Register<ISfWinUploaderFactory, SfWinDefaultUploaderFactory>();
        }
        /// <summary>
        /// V2 needs its backoff decider, configuration provider and subscription clients registered
        /// alongside the service; the off branch registers only the V1 EnsService.
        /// </summary>
        private void RegisterENSv2On(ISimpleIoc ioc)
        {
            ioc.Register<IEnsConnectionBackoffDecider, EnsConnectionBackoffDecider>();
            ioc.Register<IEnsClientConfigProvider, EnsClientConfigProvider>();
            ioc.Register<ISubscriptionClient, SubscriptionClient>();
            ioc.Register<ISubscriptionClientManager, SubscriptionClientManager>();
            ioc.Register<IEnsService, Cbfs.ENS.V2.EnsService>();
        }
        private void RegisterENSv2Off(ISimpleIoc ioc)
        {
            ioc.Register<IEnsService, Cbfs.ENS.EnsService>();
        }

        /// <summary>
        /// The Sentry and Raygun branches keep separate offline stores, told apart by the string
        /// parameter, and each registers its own IRemoteReportingService.
        /// </summary>
        private void RegisterSentryLoggingOn(ISimpleIoc ioc)
        {
            ioc.Register<SentryErrorReportingOptions>();
            ioc.Register<IOfflineErrorLogStore<Sentry.SentryEvent>, OfflineErrorLogStore<Sentry.SentryEvent>>()
                .WithParameter<string>(i => "SentryIO");
            // The hub resolves to the shared HubAdapter.Instance rather than a new instance
            // created by the container.
            ioc.Register<Sentry.IHub>(() => Sentry.Extensibility.HubAdapter.Instance);
            ioc.Register<IRemoteReportingService, SentryReportingService>();
        }

        private void RegisterSentryLoggingOff(ISimpleIoc ioc)
        {
            ioc.Register<IOfflineErrorLogStore<Mindscape.Raygun4Net.Messages.RaygunMessage>, OfflineErrorLogStore<Mindscape.Raygun4Net.Messages.RaygunMessage>>()
                .WithParameter<string>(i => "RaygunIO");
            ioc.Register<IRemoteReportingService, RaygunReportingService>();
        }

        /// <summary>
        /// Even with the flag on, WebView2 is used only if it is installed; otherwise this falls
        /// back to the same web browser view that the off branch registers.
        /// </summary>
        private void RegisterLoginViewWithWebView2(ISimpleIoc ioc)
        {
            // IWebView2Service must already be registered before this switch runs, because it is
            // resolved at the moment the on action executes.
            var webView2Service = ioc.GetInstance<IWebView2Service>();

            if (webView2Service.IsInstalled())
            {
                ioc.Register<ILoginViewFactory, WebView2LoginViewFactory>();
            }
            else
            {
                RegisterLoginViewWithWebBrowser(ioc);
            }
        }

        private void RegisterLoginViewWithWebBrowser(ISimpleIoc ioc)
        {
            ioc.Register<ILoginViewFactory, WebBrowserLoginViewFactory>();
        }

        private void RegisterLoginReminderOn(ISimpleIoc ioc)
        {
             ioc.Register<ILoginReminder, LoginReminder>();
        }

        private void RegisterLoginReminderOff(ISimpleIoc ioc)
        {
            ioc.Register<ILoginReminder, LoginReminderDisabled>();
        }

        private IContextMenuAction GetShareLinkWithUIAction(ShareLinkRequestParams shareLinkRequestParams)
        {            
            return new ShareByLinkWithUIAction(shareLinkRequestParams.PermissionService,
                                    shareLinkRequestParams.ReportingService,
                                    shareLinkRequestParams.AppService,
                                    shareLinkRequestParams.IdentityService,
                                    shareLinkRequestParams.DispatcherService,
                                    shareLinkRequestParams.ParentFolder,
                                    shareLinkRequestParams.ItemsToShare);            
        }

        private IContextMenuAction GetShareLinkWithoutUIAction(ShareLinkRequestParams shareLinkRequestParams)
        {
            return new ShareByLinkAction(shareLinkRequestParams.PermissionService,
                                    shareLinkRequestParams.ReportingService,
                                    shareLinkRequestParams.AppService,
                                    shareLinkRequestParams.IdentityService,
                                    shareLinkRequestParams.DispatcherService,
                                    shareLinkRequestParams.ParentFolder,
                                    shareLinkRequestParams.ItemsToShare);
        }
    }
}
