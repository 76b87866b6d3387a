/*
 * Subscribes to messages sent through the app-wide messenger and turns them into effects the user
 * sees: tray notifications, tray icon state, dialogs, windows, mail drafts and browser launches.
 * It also runs a few background actions: OAuth token refresh, a connection state check, update
 * service re-initialisation and an ENS subscriber reset. The constructor stores dependencies and
 * hooks the hard-quota event. RegisterMessageListeners must then be called before any message
 * handler runs. Tray output is never drawn here; SendSystemTrayMessage and the icon-state helpers
 * send further messages through the same messenger, and UI work is moved to the UI thread with
 * DispatcherHelper.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Credentials;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.ENS;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.ConnectorAuth;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Views;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class GlobalMessageListener
    {
        /// <summary>
        /// These services are held as Lazy, so each is created only when a handler first reads it
        /// through the matching property below. After that, Lazy&lt;T&gt;.Value returns the same
        /// instance every time.
        /// </summary>
        private readonly Lazy<IConnectorAuthService> connectorAuthServiceLazy;
        private readonly Lazy<IUpdateService> updateServiceLazy;
        private readonly Lazy<ILoginService> loginServiceLazy;
        private readonly Lazy<IOAuthService> oAuthServiceLazy;
        private readonly Lazy<IEnsSubscriber> ensSubscriber;
        private readonly ILoginViewFactory loginViewFactory;
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService uiDispatcherService;
        private readonly ILogger logger;
        
        private IConnectorAuthService ConnectorAuthService
        {
            get { return connectorAuthServiceLazy.Value; }
        }

        private IUpdateService UpdateService
        {
            get { return updateServiceLazy.Value; }
        }

        /// <summary>
        /// Not cached: each access reads appService again, so handlers always use whatever client
        /// and connection service appService holds at that moment.
        /// </summary>
        private IMeldaRixClient MeldaRixClient
        {
            get { return appService.MeldaRixClient; }
        }

        private IConnectionService ConnectionService
        {
            get { return appService.ConnectionService; }
        }

        private ILoginService LoginService
        {
            get { return loginServiceLazy.Value; }
        }

        private IOAuthService OAuthService
        {
            get { return oAuthServiceLazy.Value; }
        }

        private IEnsSubscriber EnsSubscriber
        {
            get { return ensSubscriber.Value;  }
        }
        
        /// <summary>
        /// Stores dependencies without reading any Lazy value, so no lazily held service is created
        /// during construction. The hard quota service is used only for its event and is not kept
        /// in a field.
        /// </summary>
        public GlobalMessageListener(IAppService appService, IMessenger messenger, IUIDispatcherService uiDispatcherService, ILogger logger, IHardQuotaService hardQuotaService,
                                     ILoginViewFactory loginViewFactory, Lazy<IConnectorAuthService> connectorAuthService, Lazy<IUpdateService> updateService,
                                     Lazy<ILoginService> loginService, Lazy<IOAuthService> oAuthService, Lazy<IEnsSubscriber> ensSubscriber)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.uiDispatcherService = uiDispatcherService;
            this.logger = logger;
            this.connectorAuthServiceLazy = connectorAuthService;
            this.updateServiceLazy = updateService;
            this.loginServiceLazy = loginService;
            this.oAuthServiceLazy = oAuthService;
            this.ensSubscriber = ensSubscriber;

            this.loginViewFactory = loginViewFactory;
            
            // The quota event is subscribed here rather than in RegisterMessageListeners, so
            // over-quota notices can be raised from construction on. Removing the handler first
            // keeps this instance's handler attached at most once.
            hardQuotaService.QuotaStatusChanged -= HardQuotaStatusChanged;
            hardQuotaService.QuotaStatusChanged += HardQuotaStatusChanged;
        }

        /// <summary>
        /// Each Register call uses this instance as the recipient. The messenger then calls the
        /// handler for every message of that type sent after this point; messages sent before this
        /// method runs are not delivered to these handlers.
        /// </summary>
        public void RegisterMessageListeners()
        {
            this.messenger.Register<ErrorMessage>(this, ErrorMessageHandler);
            this.messenger.Register<MeldaRixClientChangedMessage>(this, MeldaRixClientChangedMessageHandler);

            this.messenger.Register<OpenInWebMessage>(this, this.HandleOpenInWebMessage);
            this.messenger.Register<OpenLinkMessage>(this, this.HandleOpenLinkMessage);
            this.messenger.Register<SendItemsCompleteMessage>(this, this.HandleSendItemsCompleteMessage);
            this.messenger.Register<LinkGenerationCompleteMessage>(this, this.HandleLinkGenerationCompleteMessage);
            this.messenger.Register<ToggleFavoriteMessage>(this, this.HandleToggleFavoriteMessage);
            this.messenger.Register<ToggleFavoriteFailedMessage>(this, this.HandleToggleFavoriteFailedMessage);
            this.messenger.Register<RequestFileCompleteMessage>(this, this.HandleRequestFileCompleteMessage);
            this.messenger.Register<AddToFolderCompleteMessage>(this, this.HandleAddToFolderCompleteMessage);
            this.messenger.Register<UpdateAccessControlCompleteMessage>(this, this.HandleUpdateAccessControlCompleteMessage);
            this.messenger.Register<ShowErrorMessageWindowMessage>(this, HandleShowErrorMessageWindowMessage);
            // The context menu, add-people and web-pop handlers, which open or focus windows, are
            // registered through TryRegisterOnUIThread instead of Register.
            this.messenger.TryRegisterOnUIThread<ContextMenuActionStartMessage>(this, HandleContextMenuActionStartMessage);
            this.messenger.Register<DriveMountFailureMessage>(this, HandleDriveMountFailureMessage);
            this.messenger.Register<WorkflowStartedMessage>(this, HandleWorkflowStartedMessage);
            this.messenger.Register<GetShareLinkCompleteMessage>(this, HandleGetShareLinkCompleteMessage);
            this.messenger.Register<SendLogsCompleteMessage>(this, HandleSendLogsCompleteMessage);
            this.messenger.Register<GetRequestLinkCompleteMessage>(this, HandleGetRequestLinkCompleteMessage);
            this.messenger.Register<AggregateMessage>(this, HandleAggregateMessage);
            this.messenger.Register<SpaceFreedNotificationMessage>(this, HandleSpaceFreedNotificationMessage);
            this.messenger.Register<ConnectorAuthMessage>(this, HandleConnectorAuthMessage);
            this.messenger.Register<SendLogsStartMessage>(this, SendLogsStartMessageHandler);
            this.messenger.TryRegisterOnUIThread<AddPeopleToFolderStartMessage>(this, HandleAddPeopleToFolderStartMessage);
            this.messenger.Register<ItemsAddedToQueueMessage>(this, HandleItemsAddedToQueueMessage);
            // The true argument is MVVM Light's receiveDerivedMessagesToo flag. Every message
            // whose type implements IOperationMessage therefore reaches HandleOperationMessage,
            // which casts it to a concrete type according to its Operation value.
            this.messenger.Register<IOperationMessage>(this, true, HandleOperationMessage);
            this.messenger.Register<DriveMountedMessage>(this, HandleDriveMountedMessage);
            this.messenger.TryRegisterOnUIThread<StartWebPopAuthMessage>(this, HandleStartWebPopAuthMessage);
            this.messenger.Register<MeldaRixCopyStateMessage>(this, HandleMeldaRixCopyStateMessage);
        }

        private void HandleDriveMountedMessage(DriveMountedMessage msg)
        {
            // Clears the DriveNotMounted icon state that HandleDriveMountFailureMessage sets,
            // before the onboarding check runs.
            UnsetSystemTrayIconState(SFIconState.DriveNotMounted);
            ShowOnboardingIfNotSeen();
        }

        /// <summary>
        /// The onboarding tour ends by opening the drive, so it is offered once the drive is
        /// mounted, until the user has seen it once.
        /// </summary>
        private void ShowOnboardingIfNotSeen()
        {
            // The seen flag is read from a settings provider resolved through the service locator
            // on every call. Once it reports seen, the onboarding window is not opened again.
            if (OnboardingViewModel.IsOnboardingSeen(Ioc.ServiceLocator.GetInstance<ISettingsProvider>()))
            {
                return;
            }

            // CheckBeginInvokeOnUI runs the lambda at once when already on the UI thread and
            // queues it on the dispatcher otherwise. This matters because this handler runs on
            // whichever thread sent the message.
            DispatcherHelper.CheckBeginInvokeOnUI(() => WindowManager.Show<OnboardingWindow>(null));
        }

        private void HandleConnectorAuthMessage(ConnectorAuthMessage message)
        {
            // The authentication task is started and not awaited, so the messenger call returns at
            // once. ForceAuth from the message is passed through unchanged.
            ConnectorAuthService.StartAuthentication(message.ConnectorAuthParams, message.ForceAuth).Forget();
        }

        [Interceptor]
        private void ErrorMessageHandler(ErrorMessage errorMessage)
        {
            // Only the inner exception is checked for a web authentication failure; a
            // WebAuthenticationException set as the outer Exception does not match here.
            WebAuthenticationException webAuthException = errorMessage.Exception.InnerException as WebAuthenticationException;

            // A token refresh is tried only for a MeldaRix provider URI while connected; that
            // path returns early, so no error dialog is shown for it.
            if (webAuthException != null && webAuthException.RequestUri.IsMeldaRixProvider() && ConnectionService.IsConnected())
            {
                HandleMeldaRixAuthError(webAuthException).Forget();
                return;
            }
            else if (errorMessage.Action == FolderBreadcrumb.Load.Breadcrumb)
            {
                // A failed breadcrumb load triggers a connection state re-evaluation, and control
                // then still falls through to the displayable-error check below. For example, a
                // breadcrumb failure carrying an ActionExecuteException whose inner ODataException
                // has a message gets both the re-evaluation and a dialog with that message.
                ConnectionService.EvaluateConnectionStateAsync().Forget(appService.ReportingService);
            }

            // An exception that is not a UserDisplayableException produces no dialog at all.
            UserDisplayableException userDisplayableException = errorMessage.Exception as UserDisplayableException;
            if (userDisplayableException != null)
            {
                HandleErrorWithUserDisplayableException(userDisplayableException);
            }
        }

        /// <summary>
        /// Refreshes the OAuth token for the URI that failed and hands the new token to the client.
        /// A credential that is not an OAuth2Credential is left alone, and nothing else happens.
        /// </summary>
        private async Task HandleMeldaRixAuthError(WebAuthenticationException webAuthException)
        {
            try
            {
                // An empty string is passed as the authentication type argument. The as cast turns
                // a credential of any other kind into null, which skips the refresh.
                var credential = MeldaRixClient.GetCredential(webAuthException.RequestUri, "") as OAuth2Credential;

                if (credential != null)
                {
                    if (credential.OAuthToken == null)
                    {
                        // A credential with no token cannot be refreshed. Throwing here sends that
                        // case into the same catch and log as a failed refresh.
                        throw new OAuthErrorException();
                    }

                    // CancellationToken.None means no cancellation is requested from this side
                    // while the refresh query runs.
                    var oAuthToken = await OAuthService.GetRefreshOAuthTokenQuery(credential.OAuthToken).ExecuteAsync(CancellationToken.None);
                    MeldaRixClient.AddOAuthCredentials(oAuthToken);
                }
            }
            catch (OAuthErrorException e)
            {
                // Failures on this path are only logged; no dialog is shown. Any other exception
                // type is not caught here and faults the returned task, which ErrorMessageHandler
                // does not await.
                logger.Error(e, "Authentication failed.");
            }
        }

        private void HandleErrorWithUserDisplayableException(UserDisplayableException userDisplayableException)
        {
            // Null or empty means the exception is meant to stay silent, for example an
            // ActionExecuteException without a usable OData message.
            string exceptionMessage = this.GetDisplayableExceptionMessage(userDisplayableException);
            if (string.IsNullOrEmpty(exceptionMessage))
            {
                return;
            }

            // Both the check and the window run on the UI thread, because MessageWindow is a WPF
            // window and this handler runs on the sender's thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                /*
                 * We are making a specific exception for this message
                 * so that it does not show to the end user.
                 */
                if (!exceptionMessage.Equals(ViewModelResources.Current.InvalidAuthenticationToken))
                {
                    new MessageWindow(exceptionMessage) { HasCancelButton = false }.Show();
                }
            });
        }

        private void HardQuotaStatusChanged(object sender, HardQuotaStatus e)
        {
            // Only the OverQuota value raises a notice; any other status is silent. The same
            // resource text is used as both the title and the body.
            if (e == HardQuotaStatus.OverQuota)
            {
                SendSystemTrayMessage(AppResources.Message_UserOverQuota, AppResources.Message_UserOverQuota);
            }
        }

        internal void CredentialsAdded(object sender, SFNetworkCredentialsAddedEventArgs args)
        {
            // Has the signature of an event handler for added credentials. It registers the new
            // credential on the current client under the credential's own resource URI and
            // authentication type. The client is read from appService at call time.
            MeldaRixClient.AddCredentials(args.Credential.ResourceUri, args.Credential.AuthenticationType, args.Credential);
        }

        private string GetDisplayableExceptionMessage(UserDisplayableException exception)
        {
            // There are two cases. An ActionExecuteException is shown only through the server
            // message of an inner ODataException. Every other UserDisplayableException is shown
            // with its own Message.
            ActionExecuteException actionEx = exception as ActionExecuteException;

            if (actionEx != null)
            {
                ODataException odataEx = actionEx.InnerException as ODataException;

                if (odataEx != null)
                {
                    // A server message for which IsViewOnlySharingException is true is suppressed
                    // the same way as a missing one. Both fall through to the null return, which
                    // the caller treats as nothing to show.
                    if (odataEx.ODataExceptionMessage?.Message != null && !odataEx.IsViewOnlySharingException())
                    {
                        return odataEx.ODataExceptionMessage.Message;
                    }
                }

                // An ActionExecuteException never falls back to its own Message, even when it has
                // one.
                return null;
            }
            return exception.Message;
        }

        private void HandleOpenLinkMessage(OpenLinkMessage msg)
        {
            Process.Start(msg.Link.Link);
        }

        private void HandleOpenInWebMessage(OpenInWebMessage message)
        {
            if (message != null)
            {
                try
                {
                    // Any exception from starting the URI is caught, so the message sender is not
                    // interrupted. The exception is logged and reported to the user in a dialog.
                    Process.Start(message.Uri.ToString());
                }
                catch (Exception e)
                {
                    // The text is the failure label, a colon and two spaces, then the action name.
                    // It serves as both the log text and the dialog text.
                    string msg = AppResources.FailedToExecuteAction + ":  " + AppResources.Action_OpenInWebsite;
                    appService.LoggingService.Error(e, msg);
                    DispatcherHelper.CheckBeginInvokeOnUI(() => new MessageWindow(msg).Show());
                }
            }
        }

        private void HandleSendItemsCompleteMessage(SendItemsCompleteMessage msg)
        {
            // An empty item list sends no notice. One item uses the singular body and two or more
            // use the plural body; both share a title formatted with the app title.
            if (msg != null && msg.Items.Count > 0)
            {
                if (msg.Items.Count == 1)
                {
                    SendSystemTrayMessage(string.Format(AppResources.Notification_ShareEmail_Title, Globals.AppTitle), AppResources.Notification_ShareItem_Message);
                }
                else
                {
                    SendSystemTrayMessage(string.Format(AppResources.Notification_ShareEmail_Title, Globals.AppTitle), AppResources.Notification_ShareItems_Message);
                }
            }
        }

        private void HandleLinkGenerationCompleteMessage(LinkGenerationCompleteMessage msg)
        {
            if (msg != null)
            {
                // The message contents are not read: any non-null completion message raises the
                // same fixed notice.
                SendSystemTrayMessage(AppResources.Notification_GetShareLink_Title, AppResources.Notification_GetShareLink_Message);
            }
        }

        private void HandleGetShareLinkCompleteMessage(GetShareLinkCompleteMessage msg)
        {
            // Without a URI, no mail draft is opened.
            if (msg?.Uri != null)
            {
                string message = AppResources.Message_ShareWithOutlook;
                string signature = string.Format(AppResources.AppSignature_ShareWithOutlook, Globals.AppName);
                // Opens a mailto draft with no recipient. Each %0A is a percent-encoded line feed,
                // so each pair leaves a blank line between the share text, the link and the
                // signature.
                Process.Start(string.Format("mailto:?body={0}%0A%0A{1}%0A%0A{2}", message, msg.Uri, signature));
            }
        }

        private void HandleToggleFavoriteMessage(ToggleFavoriteMessage msg)
        {
            if (msg?.Item == null)
            {
                return;
            }

            // A non-null Favorite is read as the item now being a favorite and null as it no
            // longer being one. Each case formats the item name into its body.
            if (msg.Item.Favorite != null)
            {
                SendSystemTrayMessage(AppResources.Notification_Favorite_Title, String.Format(AppResources.Notification_Favorite_Message, msg.Item.Name));
            }
            else
            {
                SendSystemTrayMessage(AppResources.Notification_Unfavorite_Title, string.Format(AppResources.Notification_Unfavorite_Message, msg.Item.Name));
            }
        }

        private void HandleToggleFavoriteFailedMessage(ToggleFavoriteFailedMessage msg)
        {
            if (msg?.Item == null)
            {
                return;
            }

            // This is the reverse of the success handler. When the toggle failed, a non-null
            // Favorite is read as a removal that did not happen, so the unfavorite error is shown;
            // null is read as a failed add.
            if (msg.Item.Favorite != null)
            {
                SendSystemTrayMessage(AppResources.Notification_Unfavorite_Error_Title, String.Format(AppResources.Notification_Unfavorite_Error_Message, msg.Item.Name));
            }
            else
            {
                SendSystemTrayMessage(AppResources.Notification_Favorite_Error_Title, string.Format(AppResources.Notification_Favorite_Error_Message, msg.Item.Name));
            }
        }

        private void HandleRequestFileCompleteMessage(RequestFileCompleteMessage msg)
        {
            if (msg != null)
            {
                SendSystemTrayMessage(string.Format(AppResources.Notification_ShareEmail_Title, Globals.AppTitle), AppResources.Notification_RequestItems_Message);
            }
        }

        private void HandleAddToFolderCompleteMessage(AddToFolderCompleteMessage msg)
        {
            // With no folders, no notice is sent. The plural body is chosen only for more than one
            // access control; a count of one or zero uses the singular body.
            if (msg != null && msg.Folders.Count > 0)
            {
                if (msg.AccessControls.Count > 1)
                {
                    SendSystemTrayMessage(AppResources.Notification_UsersAddedToFolder_Title, AppResources.Notification_UsersAddedToFolder_Message);
                }
                else
                {
                    SendSystemTrayMessage(AppResources.Notification_UsersAddedToFolder_Title, AppResources.Notification_UserAddedToFolder_Message);
                }
            }
        }

        private void HandleUpdateAccessControlCompleteMessage(UpdateAccessControlCompleteMessage msg)
        {
            // The message is not read, so every call, including one with a null message, sends the
            // same notice.
            SendSystemTrayMessage(AppResources.Notification_PermissionsUpdated_Title, AppResources.Notification_PermissionsUpdated_Message);
        }

        private void HandleDriveMountFailureMessage(DriveMountFailureMessage msg)
        {
            // Always set the SyncFiles icon back to unmounted state on drive mount faliure
            SetSystemTrayIconState(SFIconState.DriveNotMounted);

            // DriveMountIssue gets the running-as-admin text formatted with the app name. Every
            // other failure reason gets the default text formatted with the app title.
            if (msg.FailureReason == DriveFailureReason.DriveMountIssue)
            {
                SendSystemTrayMessage(
                    AppResources.Notification_DriveMountFailureTitle,
                    string.Format(AppResources.Notification_RunningAsAdminDriveMountFailureMessage, Globals.AppName));
            }
            else
            {
                SendSystemTrayMessage(
                    AppResources.Notification_DriveMountFailureTitle,
                    string.Format(AppResources.Notification_DefaultDriveMountFailureMessage, Globals.AppTitle));
            }
        }

        private void HandleShowErrorMessageWindowMessage(ShowErrorMessageWindowMessage message)
        {
            if (message != null)
            {
                // Null messages are ignored. The window is built on the UI thread, so other
                // handlers in this class can call this from any thread.
                DispatcherHelper.CheckBeginInvokeOnUI(() => new MessageWindow(message.Message).Show());
            }
        }

        private void HandleAddPeopleToFolderStartMessage(AddPeopleToFolderStartMessage message)
        {
            if (message?.ViewModel == null)
            {
                return;
            }

            // Add-people and folder-permissions windows are mutually exclusive unless both are for
            // the same folder. Both lookups run before any decision, because a window of either
            // kind for another folder blocks the request.
            BaseWindow existingAddPeopleWindow = GetExistingAddPeopleWindow(message.ViewModel, out bool existingAddPeopleForVm);
            BaseWindow existingPermissionsWindow =
                GetExistingFolderPermissionsWindow(message.ViewModel, out bool existingPermissionsForVm);

            // Example: with an add-people window open for folder A, a request for A focuses that
            // window and a request for B shows the error. With only a permissions window open for
            // A, a request for A opens an add-people window beside it, and a request for B is
            // refused.
            if (existingAddPeopleWindow != null && existingAddPeopleForVm)
            {
                // There's an existing add people window with our folder, focus it
                existingAddPeopleWindow.Focus();
                return;
            }
            else if (existingAddPeopleWindow != null || (existingPermissionsWindow != null && !existingPermissionsForVm))
            {
                // There's an existing window for a different folder, show an error message
                HandleShowErrorMessageWindowMessage(new ShowErrorMessageWindowMessage(AppResources.FolderPermissions_EditingForAnotherFolder));
                return;
            }

            // The new window is created on the UI thread. Its LoadAsync is not awaited, with the
            // reporting service passed to Forget, so the window can appear before its view model
            // has loaded.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                WindowManager.Show(() => new AddPeopleToFolderWindow()).LoadAsync(message.ViewModel)
                    .Forget(appService.ReportingService);
            });
        }

        /// <summary>
        /// Mirrors HandleAddPeopleToFolderStartMessage with the roles swapped. An open permissions
        /// window for the same folder is focused. A permissions window for another folder, or an
        /// add-people window for another folder, produces the error. An add-people window for the
        /// same folder does not block a new permissions window.
        /// </summary>
        private void HandleManageFolderPermissions(SfWindowsItemViewModel viewModel)
        {
            if (viewModel == null)
            {
                return;
            }

            bool existingAddPeopleForVm = false;
            bool existingPermissionsForVm = false;
            BaseWindow existingAddPeopleWindow = GetExistingAddPeopleWindow(viewModel, out existingAddPeopleForVm);
            BaseWindow existingPermissionsWindow = GetExistingFolderPermissionsWindow(viewModel, out existingPermissionsForVm);

            if (existingPermissionsWindow != null && existingPermissionsForVm)
            {
                // There's an existing permissions window with our folder, focus it
                existingPermissionsWindow.Focus();
                return;
            }
            else if (existingPermissionsWindow != null || (existingAddPeopleWindow != null && !existingAddPeopleForVm))
            {
                // There's an existing window for a different folder, show an error message
                HandleShowErrorMessageWindowMessage(
                    new ShowErrorMessageWindowMessage(AppResources.FolderPermissions_EditingForAnotherFolder));
                return;
            }

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Unlike the add-people window, the view model is passed to the constructor and
                // LoadAsync takes no argument; the load is not awaited.
                WindowManager.Show(() => new FolderPermissionsWindow(viewModel)).LoadAsync().Forget(appService.ReportingService);
            });
        }

        private BaseWindow GetExistingFolderPermissionsWindow(SfWindowsItemViewModel vm, out bool existingWindowForVm)
        {
            // The as cast and the null-conditional chain turn a missing window, or a DataContext
            // of another type, into a null URI. A null URI never counts as a match.
            BaseWindow existingWindow =
                WindowManager.GetExisting<FolderPermissionsWindow>() as FolderPermissionsWindow;
            Uri existingFolderUri = (existingWindow?.DataContext as SfWindowsItemViewModel)?.ItemUrl;

            // If the URIs are non-null and equal, then we already have a window open for the same folder
            existingWindowForVm = existingFolderUri != null && existingFolderUri == vm.ItemUrl;

            // Uri's == operator compares by value, so two separate Uri objects for the same
            // address count as the same folder.
            return existingWindow;
        }

        private BaseWindow GetExistingAddPeopleWindow(SfWindowsItemViewModel vm, out bool existingWindowForVm)
        {
            BaseWindow existingAddPeopleWindow = WindowManager.GetExisting<AddPeopleToFolderWindow>() as AddPeopleToFolderWindow;
            // Here the folder comes from the add-people view model's Parent rather than from the
            // window's item, so a missing Parent also gives a null URI and counts as no match.
            Uri existingAddPeopleFolderUri = (existingAddPeopleWindow?.DataContext as AddToFolderViewModel)?.Parent?.GetObjectUri(true);

            // If the URIs are non-null and equal, then we already have a window open for the same folder
            existingWindowForVm = existingAddPeopleFolderUri != null && existingAddPeopleFolderUri == vm.ItemUrl;

            // The window is returned even when its folder differs. This lets callers tell "none
            // open" apart from "open for a different folder".
            return existingAddPeopleWindow;
        }

        private void HandleViewDetails(SfWindowsItemViewModel viewModel)
        {
            // A null view model fails here, before any window is touched.
            Constraint.NotNull(viewModel, nameof(viewModel));

            // Single instance details window; existing details windows are updated with the current viewmodel to save space
            ViewDetailsWindow currentSingleton = WindowManager.Get<ViewDetailsWindow>() as ViewDetailsWindow;
            // Load is not awaited and Show follows right away, so the reused window is shown
            // without waiting for the new view model to load.
            currentSingleton.Load(viewModel).Forget();
            currentSingleton.Show();
        }

        private void HandleContextMenuActionStartMessage(ContextMenuActionStartMessage message)
        {
            if (message == null)
            {
                return;
            }

            // Only the two actions below are handled; any other context menu action has no effect
            // here.
            switch (message.Action)
            {
                case ContextMenuAction.ManageFolderPermissions:
                    HandleManageFolderPermissions(message.ViewModel);
                    break;
                case ContextMenuAction.ViewDetails:
                    HandleViewDetails(message.ViewModel);
                    break;
            }
        }

        private void HandleWorkflowStartedMessage(WorkflowStartedMessage message)
        {
            SendSystemTrayMessage(AppResources.Notification_WorkflowStarted_Title, AppResources.Notification_WorkflowStarted_Message);
        }

        private void HandleGetRequestLinkCompleteMessage(GetRequestLinkCompleteMessage message)
        {
            // default(Uri) is null, so this returns both for a null message and for a message with
            // a null URI.
            if (message?.Uri == default(Uri))
            {
                return;
            }

            // The mail draft is started from the UI thread. The body has the same layout as the
            // share-link draft: text, link and signature separated by blank lines.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                string shareMessage = AppResources.Message_RequestWithOutlook;
                string shareSignature = string.Format(AppResources.AppSignature_ShareWithOutlook, Globals.AppName);
                Process.Start(string.Format("mailto:?body={0}%0A%0A{1}%0A%0A{2}", shareMessage, message.Uri, shareSignature));
            });
        }

        private void HandleSpaceFreedNotificationMessage(SpaceFreedNotificationMessage message)
        {
            // The freed byte count is turned into a rounded, readable size string before it is
            // placed in the body.
            var formattedBytes = FileSizeHelper.GetFileSizeStringFromBytesRounded(message.BytesFreed);
            var notificationString = string.Format(AppResources.Notification_SpaceFreedSuccessMessage, formattedBytes);

            SendSystemTrayMessage(AppResources.Notification_SpaceFreedTitle, notificationString);
        }

        private void HandleSendLogsCompleteMessage(SendLogsCompleteMessage message)
        {
            if (message != null)
            {
                // Shows the receipt identifier from the message together with the app title, in a
                // dialog with only an OK button.
                DispatcherHelper.CheckBeginInvokeOnUI(() => new MessageWindow(string.Format(AppResources.SendLogs_SuccessMessage, Globals.AppTitle, message.ReceiptId))
                {
                    HasOkButton = true,
                    OkCommandText = AppResources.Ok,
                    HasCancelButton = false
                }.Show());
            }
        }

        private void HandleAggregateMessage(AggregateMessage message)
        {
            // Uploads and external uploads complete into the same notice, while their failures get
            // different bodies. Type values not listed here produce nothing.
            switch (message.Type)
            {
                case AggregateMessageType.UploadComplete:
                case AggregateMessageType.ExternalUploadComplete:
                    SendSystemTrayMessage(AppResources.Notification_UploadComplete_Title, GetUploadCompleteMessageBody(message));
                    break;

                case AggregateMessageType.DownloadComplete:
                    SendSystemTrayMessage(AppResources.Notification_DownloadComplete_Title, GetDownloadCompleteMessageBody(message));
                    break;

                case AggregateMessageType.UploadFailed:
                    SendSystemTrayMessage(GetUploadFailedMessageTitle(message), AppResources.Notification_UploadFailedMessage);
                    break;

                case AggregateMessageType.ExternalUploadFailed:
                    SendSystemTrayMessage(GetUploadFailedMessageTitle(message), AppResources.Notification_ExternalUploadFailedMessage);
                    break;

                case AggregateMessageType.DownloadFailed:
                    SendSystemTrayMessage(GetDownloadFailedMessageTitle(message), AppResources.Notification_DownloadFailedMessage);
                    break;

                case AggregateMessageType.MoveFailed:
                    SendSystemTrayMessage(GetMoveFailureMessageTitle(message), GetMoveFailureMessageBody(message));
                    break;

                case AggregateMessageType.RenameFailed:
                    // Rename failures reuse the move-failure body, so their MessageArgs must also
                    // hold a MovedToRecovery entry.
                    SendSystemTrayMessage(GetRenameFailureMessageTitle(message), GetMoveFailureMessageBody(message));
                    break;

                case AggregateMessageType.DeleteFailed:
                    SendSystemTrayMessage(GetDeleteFailureMessageTitle(message), AppResources.Notification_DeleteFailedMessage);
                    break;
            }
        }

        private string GetUploadFailedMessageTitle(AggregateMessage message)
        {
            // Example: Count 3 gives the multiple-failures text formatted with 3. Count 1, or
            // anything not above one, gives the fixed single title.
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleUploadsFailed, message.Count);
            }

            return AppResources.Notification_UploadFailedTitle;
        }

        private string GetDownloadFailedMessageTitle(AggregateMessage message)
        {
            // Uses the same count rule as the upload title: above one, the count is formatted into
            // the text; otherwise the single title is used.
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleDownloadsFailed, message.Count);
            }

            return AppResources.Notification_DownloadFailedTitle;
        }

        private string GetUploadCompleteMessageBody(AggregateMessage message)
        {
            // More than one item shows only the count. A single item needs a FileName entry in
            // MessageArgs, which supplies the name shown.
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleUploadsComplete, message.Count);
            }
            else
            {
                object localFileName = message.MessageArgs["FileName"];
                return string.Format(AppResources.Notification_UploadComplete_Message, localFileName);
            }
        }

        private string GetDownloadCompleteMessageBody(AggregateMessage message)
        {
            // Uses the same rule as the upload body, with the download resources, and also reads
            // FileName for a single item.
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_DownloadUploadsComplete, message.Count);
            }
            else
            {
                object localFileName = message.MessageArgs["FileName"];
                return string.Format(AppResources.Notification_DownloadComplete_Message, localFileName);
            }
        }

        private string GetRenameFailureMessageTitle(AggregateMessage message)
        {
            // Above one, the count is formatted into the text; otherwise the fixed rename title is
            // used.
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleRenamesFailed, message.Count);
            }

            return AppResources.Notification_RenameFailedTitle;
        }

        private string GetMoveFailureMessageTitle(AggregateMessage message)
        {
            // Above one, the count is formatted into the text; otherwise the fixed move title is
            // used.
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleMovesFailed, message.Count);
            }

            return AppResources.Notification_MoveFailedTitle;
        }

        private string GetMoveFailureMessageBody(AggregateMessage message)
        {
            // The MovedToRecovery entry is unboxed to bool, so it must hold a bool. A null value
            // throws NullReferenceException and a value of another type throws
            // InvalidCastException, rather than falling back to the default body.
            if ((bool)message.MessageArgs["MovedToRecovery"])
            {
                return AppResources.Notification_MoveFailedRecoveryMessage;
            }

            return AppResources.Notification_MoveFailedDefaultMessage;
        }

        private string GetDeleteFailureMessageTitle(AggregateMessage message)
        {
            // Above one, the count is formatted into the text; otherwise the fixed delete title is
            // used.
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleDeletesFailed, message.Count);
            }

            return AppResources.Notification_DeleteFailedTitle;
        }

        private void MeldaRixClientChangedMessageHandler(MeldaRixClientChangedMessage message)
        {
            // When this runs off the UI thread, the update service re-initialisation is queued.
            // The ENS reset, which is not awaited, can therefore start before it.
            DispatcherHelper.CheckBeginInvokeOnUI(() => this.UpdateService.ReInit());
            EnsSubscriber.Reset().Forget();
        }

        private void SendLogsStartMessageHandler(SendLogsStartMessage message)
        {
            SendSystemTrayMessage(AppResources.Notification_UploadingLogs_Title, AppResources.Notification_UploadingLogs_Message);
        }

        private void HandleItemsAddedToQueueMessage(ItemsAddedToQueueMessage msg)
        {
            // Only external transfers raise a notice; other transfer types are ignored. More than
            // one item formats the count into the body, and a count of one or less uses the
            // single-item text.
            if (msg.Type == TransferType.ExternalDownload)
            {
                string title = AppResources.Notification_Download_Title;
                string body = msg.ItemCount > 1 ? string.Format(AppResources.Notification_DownloadMultiple_Message, msg.ItemCount) : AppResources.Notification_DownloadSingle_Message;

                SendSystemTrayMessage(title, body);
            }
            else if (msg.Type == TransferType.ExternalUpload)
            {
                string title = AppResources.Notification_Upload_Title;
                string body = msg.ItemCount > 1 ? string.Format(AppResources.Notification_UploadMultiple_Message, msg.ItemCount) : AppResources.Notification_UploadSingle_Message;

                SendSystemTrayMessage(title, body);
            }
        }

        private void HandleOperationMessage(IOperationMessage msg)
        {
            // Each case casts to the concrete message type for its operation. A message reporting
            // CheckOut must really be a CheckOutCompleteMessage, or the cast throws
            // InvalidCastException. Other operation values are ignored.
            switch (msg.Operation)
            {
                case MeldaRixOperation.CheckOut:
                    HandleCheckOutCompleteMessage((CheckOutCompleteMessage)msg);
                    break;
                case MeldaRixOperation.CheckIn:
                    HandleCheckInCompleteMessage((CheckInCompleteMessage)msg);
                    break;
                case MeldaRixOperation.DiscardCheckOut:
                    HandleDiscardCheckOutCompleteMessage((DiscardCheckOutCompleteMessage)msg);
                    break;
            }
        }

        private void HandleCheckOutCompleteMessage(CheckOutCompleteMessage msg)
        {
            // A message without a file sends nothing; otherwise the file name goes into the body.
            if (msg?.File != null)
            {
                SendSystemTrayMessage(AppResources.Notification_CheckOut_Title, string.Format(AppResources.Notification_CheckOut_Message, msg.File.Name));
            }
        }

        private void HandleCheckInCompleteMessage(CheckInCompleteMessage msg)
        {
            if (msg?.File != null)
            {
                SendSystemTrayMessage(AppResources.Notification_CheckIn_Title, string.Format(AppResources.Notification_CheckIn_Message, msg.File.Name));
            }
        }

        private void HandleDiscardCheckOutCompleteMessage(DiscardCheckOutCompleteMessage msg)
        {
            if (msg?.File != null)
            {
                // A file must be present, even though its name is not used in this notice.
                SendSystemTrayMessage(AppResources.Notification_DiscardCheckOut_Title, AppResources.Notification_DiscardCheckOut_Message);
            }
        }

        private void HandleStartWebPopAuthMessage(StartWebPopAuthMessage msg)
        {
            // LoginService is resolved from its Lazy here, on first use. The window gets the
            // config from the message plus this listener's messenger, dispatcher service, logger
            // and login view factory.
            WindowManager.Show(() => new LoginWindow(msg.Config, LoginService, ConnectionService, this.messenger, uiDispatcherService, logger, loginViewFactory));
        }

        private void HandleMeldaRixCopyStateMessage(MeldaRixCopyStateMessage message)
        {
            // Starting both strings empty means a state that is not handled can never show a
            // notice. The default branch logs a warning and returns before any send.
            string title = string.Empty;
            string body = string.Empty;
            switch (message.State)
            {
                case MeldaRixCopyState.Started:
                    GetCopyOnMeldaRixStartMessage(message, out title, out body);
                    break;
                case MeldaRixCopyState.Completed:
                    GetCopyOnMeldaRixCompleteMessage(message, out title, out body);
                    break;
                case MeldaRixCopyState.Failed:
                    GetCopyOnMeldaRixFailedMessage(message, out title, out body);
                    break;
                default:
                    logger.Warn($"Invalid state passed for MeldaRixCopyStateMessage: {message.State}");
                    return;
            }

            // The three builders always assign both values from resources, so this skips the
            // notice only when a resource string is empty.
            if (!string.IsNullOrEmpty(body) && !string.IsNullOrEmpty(title))
            {
                SendSystemTrayMessage(title, body);
            }
        }

        /// <summary>
        /// Nothing is drawn here; the notice is sent back through the messenger to whatever handles
        /// tray messages. The body is passed first and the title second to ShowSystemTrayMessage.
        /// </summary>
        private void SendSystemTrayMessage(string title, string message)
        {
            messenger.Send(new ShowSystemTrayMessage(message, title));
        }

        /// <summary>
        /// Set and unset are separate messages. The DriveNotMounted state set on a mount failure
        /// stays until HandleDriveMountedMessage sends the unset.
        /// </summary>
        private void SetSystemTrayIconState(SFIconState iconState)
        {
            messenger.Send(new SetSystemTrayIconStateMessage(iconState));
        }

        private void UnsetSystemTrayIconState(SFIconState iconState)
        {
            messenger.Send(new UnsetSystemTrayIconStateMessage(iconState));
        }

        private void GetCopyOnMeldaRixCompleteMessage(MeldaRixCopyStateMessage stateMessage, out string title, out string body)
        {
            title = AppResources.Notification_CopyOnSFComplete_Title;
            // Count() enumerates ItemsToCopy, and does so twice on the multiple path. Example:
            // three items copied into a folder named Reports give the multiple text formatted with
            // 3 and Reports. With one item, First() supplies its name; an empty sequence makes
            // First() throw InvalidOperationException, so at least one item is required.
            if (stateMessage.ItemsToCopy.Count() > 1)
            {
                body = string.Format(AppResources.Notification_CopyOnSFMultipleComplete_Message,
                    stateMessage.ItemsToCopy.Count(),
                    stateMessage.DestinationFolder.Name);
            }
            else
            {
                body = string.Format(AppResources.Notification_CopyOnSFComplete_Message,
                    stateMessage.ItemsToCopy.First().Name,
                    stateMessage.DestinationFolder.Name);
            }
        }

        private void GetCopyOnMeldaRixFailedMessage(MeldaRixCopyStateMessage stateMessage, out string title, out string body)
        {
            title = AppResources.Notification_CopyOnSFFailed_Title;
            // Same shape as the completed message: the count and destination name for several
            // items, otherwise the single item's name and the destination.
            if (stateMessage.ItemsToCopy.Count() > 1)
            {
                body = string.Format(AppResources.Notification_CopyOnSFMultipleFailed_Message,
                    stateMessage.ItemsToCopy.Count(),
                    stateMessage.DestinationFolder.Name);
            }
            else
            {
                body = string.Format(AppResources.Notification_CopyOnSFFailed_Message,
                    stateMessage.ItemsToCopy.First().Name,
                    stateMessage.DestinationFolder.Name);
            }
        }

        private void GetCopyOnMeldaRixStartMessage(MeldaRixCopyStateMessage stateMessage, out string title, out string body)
        {
            title = AppResources.Notification_CopyOnSF_Title;
            // Same count rule and the same need for at least one item. The started notice uses its
            // own title and its own single and multiple texts.
            if (stateMessage.ItemsToCopy.Count() > 1)
            {
                body = string.Format(AppResources.Notification_CopyOnSFMultiple_Message,
                    stateMessage.ItemsToCopy.Count(),
                    stateMessage.DestinationFolder.Name);
            }
            else
            {
                body = string.Format(AppResources.Notification_CopyOnSFSingle_Message,
                    stateMessage.ItemsToCopy.First().Name,
                    stateMessage.DestinationFolder.Name);
            }
        }
    }
}
