/*
 * Adds a GetLinkCommand to the request-items view model for Windows. The command composes a share,
 * creates it through the API and sends the resulting link, together with the parent folder, in a
 * GetRequestLinkCompleteMessage.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class WindowsRequestItemsViewModel : RequestItemsViewModel
    {
        public WindowsRequestItemsViewModel(
            IAppService appService,
            IMessenger messenger,
            IContactService contactService,
            IViewModelService vmService, 
            IClipboardService clipboardService,
            ICapabilityService capabilityService,
            IUIDispatcherService dispatcherService,            
            IIdentityService identityService) : base(
            appService,
            messenger,
            contactService,
            vmService,
            clipboardService,
            capabilityService,
            dispatcherService,
            identityService)
        {
            // The command stays disabled whenever the base class's CanExecuteGenerateLinkCommand
            // returns false.
            GetLinkCommand = new AsyncRelayCommand(
                ExecuteGetLinkCommand,
                CanExecuteGenerateLinkCommand);
        }

        /// <summary>
        ///     Gets the <see cref="GetLinkCommand" />.
        /// </summary>
        public AsyncRelayCommand GetLinkCommand { get; }

        protected async Task ExecuteGetLinkCommand()
        {
            IsBusy = true;

            var share = ComposeShare();

            // The creation runs inside SafeActionExecute under the GenerateLink breadcrumb, and
            // IsBusy is cleared after it returns.
            await SafeActionExecute(async () =>
            {
                // share is replaced by the API's response, so the message carries the Uri of the
                // share as the server created it. NotifyMe is set on the request.
                share = await AppService.MeldaRixClient.Shares.Create(share, MessageOptions.NotifyMe).ExecuteAsync();

                MessengerInstance.Send(
                    new GetRequestLinkCompleteMessage(share.Uri, new Folder[] { Parent }));
            }, RequestItemsBreadcrumb.GenerateLink);

            IsBusy = false;
        }
    }
}
