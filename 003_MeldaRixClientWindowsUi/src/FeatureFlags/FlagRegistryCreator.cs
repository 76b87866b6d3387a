/*
 * Builds the application's flag registry from one configuration provider taken from the container.
 * Each flag is added under a unique key through a family of helpers that differ only in flag
 * shape: switches that run actions, switches that return values, switches that take a request,
 * async switches and numeric flags. Several switches carry actions that register one of two
 * service implementations in the same container, so which implementation is served depends on how
 * the flag evaluates. Every helper throws InvalidOperationException on a repeated key. A key may
 * therefore appear only once, while a feature name may be shared by several flags, as
 * "unified-share-ui" is here.
 */
using System;
using System.Threading.Tasks;

using Obrotro.ContentCollaboration.Libraries.FluentFlags;

using GalaSoft.MvvmLight.Ioc;

using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.FeatureFlags.Inputs;
using MeldaRix.Client.Windows.Ui.Services.AppCrash;
using MeldaRix.Client.Windows.Ui.Views;
using MeldaRix.Client.Windows.Ui.WebView2;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    /// <summary>
    /// Holds no state; everything it needs comes from the container passed to CreateRegistry.
    /// </summary>
    public class FlagRegistryCreator
    {
        /// <summary>
        /// A FeatureConfigurationProvider must be registered in the container before this call,
        /// because it is resolved at the start. The same container is captured by the registration
        /// actions, so they register into it.
        /// </summary>
        public FlagRegistry CreateRegistry(ISimpleIoc ioc)
        {
            var registry = new FlagRegistry();
            // This single provider instance backs every flag built below.
            var provider = ioc.GetInstance<FeatureConfigurationProvider>();

            // Off registers only a disabled crash handler; on registers AppCrashHandler together
            // with its two helper services.
            AddFeatureFlag(registry, provider, "unhandled-crash-reporting", "crash-reporting-registration", false,
                () => RegisterCrasReportingOff(ioc),
                () => RegisterCrashReportingOn(ioc));

            AddFeatureFlag(registry, provider, "crash-log-collection", "crash-log-collection-registration", false,
                () => RegisterCrashLogCollectionOff(ioc),
                () => RegisterCrashLogCollectionOn(ioc));

            // Chooses which IMeldaRixClientConfigurationFactory the container serves:
            // NoAuthCookieConfigurationFactory when on, DefaultConfigurationFactory when off.
            AddFeatureFlag(registry, provider, "no-auth-cookie", "sfclient-config-factory-registration", true,
                () => RegisterNoAuthCookieOff(ioc),
                () => RegisterNoAuthCookieOn(ioc));

            // Even when on, the login view falls back to the WebBrowser factory if WebView2 is not
            // installed; see RegisterLoginViewWithWebView2.
            AddFeatureFlag(registry, provider, "use-webview2", "webview2-registration", true,
                () => RegisterLoginViewWithWebBrowser(ioc),
                () => RegisterLoginViewWithWebView2(ioc));

            // The off branch grants use without consulting the service; only the on branch awaits
            // IAppUsagePermissionService.CanUseApp.
            AddAsyncFeatureFlag<IAppUsagePermissionService, bool>(registry, provider, "custom-shared-key-support", "can-use-app-check", false,
                usagePermissionService => Task.FromResult(true),
                async usagePermissionService => await usagePermissionService.CanUseApp());

            // Numeric defaults pass through Convert.ToInt32 in AddNumericFeatureFlag, so the long
            // 8388608L becomes the int 8388608 and the float 20f further down becomes 20.
            AddNumericFeatureFlag<long>(registry, provider, "cloud-native-standard-upload-threshold", "cloud-native-standard-upload-threshold-bytes", 8388608L);
            AddNumericFeatureFlag<int>(registry, provider, "ens-subscription-filesystem", "ens-subscription-crawler-callback", 3);
            AddNumericFeatureFlag<int>(registry, provider, "ens-subscription-user-navigation", "ens-subscription-winfsp-callback", 4);

            // Returns an upload method rather than registering a service: Threaded when off,
            // CloudNativeMultiPart when on.
            AddFeatureFlag<UploadMethod>(registry, provider, "cloud-native-multi-part-upload", "multi-part-upload-method", true,
                () => UploadMethod.Threaded,
                () => UploadMethod.CloudNativeMultiPart);

            AddFeatureFlag<bool>(registry, provider, "allow-non-atomic-moves", "handle-non-atomic-moves", false,
                () => false,
                () => true);

            AddNumericFeatureFlag<float>(registry, provider, "analytics-sampling-rate", "analytics-sampling-rate", 20f);

            AddFeatureFlag<bool>(registry, provider, "enable-COMServer", "COM-server-registration", true,
                () => false,
                () => true);

            AddFeatureFlag<bool>(registry, provider, "allow-offline-login-after-server-error", "offline-login-after-server-error", true,
                () => false,
                () => true);

            // Takes a GpoFolderRedirection as the request; when on, the result is that object's
            // IsDesktopFolder, and when off it is always false.
            AddFeatureFlag<GpoFolderRedirection, bool>(registry, provider, "save-desktop-icon-positions", "save-desktop-icon-positions", true,
                redirection => false,
                redirection => redirection.IsDesktopFolder);

            AddFeatureFlag<bool>(registry, provider, "unified-share-ui", "enable-unified-share-ui-for-dashboard", true,
                () => false,
                () => true);

            // Shares its feature name with the previous flag but uses a different key. Off starts
            // at Unspecified and ORs in ShareEmail and ShareGetLink for each check that passes, so
            // if email is allowed and link is refused the result carries ShareEmail alone. On
            // makes a single CanShareAsync check and returns Share or Unspecified.
            AddAsyncFeatureFlag<ShareUIContextActionParams, ContextMenuAction>(registry, provider, "unified-share-ui", "unified-share-context-menu-actions", true,
                async parameters =>
                {
                    var actions = ContextMenuAction.Unspecified;
                    if (await parameters.PermissionService.CanShareEmailAsync(parameters.Items, parameters.Parent))
                    {
                        actions |= ContextMenuAction.ShareEmail;
                    }

                    if (await parameters.PermissionService.CanShareLinkAsync(parameters.Items, parameters.Parent))
                    {
                        actions |= ContextMenuAction.ShareGetLink;
                    }

                    return actions;
                },
                async parameters => await parameters.PermissionService.CanShareAsync(parameters.Items, parameters.Parent)
                    ? ContextMenuAction.Share
                    : ContextMenuAction.Unspecified);

            // Off yields ShareEmailApp and on yields Unspecified, so this action is offered only
            // while the flag is off.
            AddFeatureFlag<ContextMenuAction>(registry, provider, "unified-share-ui", "share-with-email-app-context-menu-action", true,
                () => ContextMenuAction.ShareEmailApp,
                () => ContextMenuAction.Unspecified);

            // Both branches give an action; the flag only decides between InitiateWorkflow and
            // InitiateWorkflow_TopLevel.
            AddFeatureFlag<ContextMenuAction>(registry, provider, "unified-share-ui", "initiate-workflow-context-menu-action", true,
                () => ContextMenuAction.InitiateWorkflow,
                () => ContextMenuAction.InitiateWorkflow_TopLevel);

            return registry;
        }

        /// <summary>
        /// The default goes through Convert.ToInt32, so a long outside the Int32 range throws
        /// OverflowException, and a float is rounded to the nearest integer.
        /// </summary>
        private void AddNumericFeatureFlag<T>(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, T defaultState)
        {
            var flag = FeatureFlag<T>.Numeric(featureName)
                .WithProvider(provider)
                .WithDefaultState(Convert.ToInt32(defaultState));

            // A false result from TryAdd is treated as a repeated key and stops registry creation
            // with an exception; the other helpers apply the same rule.
            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        /// <summary>
        /// Switch whose branches are Actions run for their side effects; here they register
        /// services.
        /// </summary>
        private void AddFeatureFlag(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, bool defaultState, Action off, Action on)
        {
            var flag = FeatureFlag.Switch(featureName)
                .WithProvider(provider)
                .WithDefaultState(defaultState)
                .Off(off)
                .On(on);

            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        /// <summary>
        /// Switch whose branches produce a value of type T without any input.
        /// </summary>
        private void AddFeatureFlag<T>(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, bool defaultState, Func<T> off, Func<T> on)
        {
            var flag = FeatureFlag<T>.Switch(featureName)
                .WithProvider(provider)
                .WithDefaultState(defaultState)
                .Off(off)
                .On(on);

            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        /// <summary>
        /// Switch whose branches receive a TRequest from the caller and map it to a TResult.
        /// </summary>
        private void AddFeatureFlag<TRequest, TResult>(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, bool defaultState, Func<TRequest, TResult> off, Func<TRequest, TResult> on)
        {
            var flag = FeatureFlag<TRequest, TResult>.Switch(featureName)
                .WithProvider(provider)
                .WithDefaultState(defaultState)
                .Off(off)
                .On(on);

            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        /// <summary>
        /// Branches return tasks attached through OffAsync and OnAsync, so callers await the flag's
        /// result.
        /// </summary>
        private void AddAsyncFeatureFlag<TRequest, TResult>(FlagRegistry registry, FeatureConfigurationProvider provider, string featureName, string flagKey, bool defaultState, Func<TRequest, Task<TResult>> off, Func<TRequest, Task<TResult>> on)
        {
            AsyncFeatureFlag<TRequest, TResult> flag = FeatureFlag<TRequest, TResult>.Switch(featureName)
                .WithProvider(provider)
                .WithDefaultState(defaultState)
                .OffAsync(off)
                .OnAsync(on);

            if (!registry.TryAdd(flagKey, flag))
            {
                throw new InvalidOperationException($"Flag {flagKey} already exists");
            }
        }

        private void RegisterNoAuthCookieOn(ISimpleIoc ioc)
        {
            ioc.Register<IMeldaRixClientConfigurationFactory, NoAuthCookieConfigurationFactory>();
        }

        private void RegisterNoAuthCookieOff(ISimpleIoc ioc)
        {
            ioc.Register<IMeldaRixClientConfigurationFactory, DefaultConfigurationFactory>();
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
        /// The two helper services are registered only on this path, not when crash reporting is
        /// off.
        /// </summary>
        private void RegisterCrashReportingOn(ISimpleIoc ioc)
        {
            ioc.Register<IEventViewerCfWinErrorProvider, EventViewerCfWinErrorProvider>();
            ioc.Register<IAppCrashRegistryHelper, AppCrashRegistryHelper>();
            ioc.Register<IAppCrashHandler, AppCrashHandler>();
        }

        /// <summary>
        /// Resolves IWebView2Service from the container, so that service must already be
        /// registered. When IsInstalled is false it falls back to the WebBrowser factory, so an
        /// ILoginViewFactory is registered either way.
        /// </summary>
        private void RegisterLoginViewWithWebView2(ISimpleIoc ioc)
        {
            if (ioc.GetInstance<IWebView2Service>().IsInstalled())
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
    }
}
