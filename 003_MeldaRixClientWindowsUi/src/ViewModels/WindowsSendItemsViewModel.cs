/*
 * Adds a GetLinkCommand to the send-items view model for Windows. The command generates a share
 * link for the items and announces it in a GetShareLinkCompleteMessage that carries the URI and
 * Items.Snapshot(). The copy-link timing starts before generation and is stopped and sent on both
 * the success path and the no-share path.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class WindowsSendItemsViewModel : SendItemsViewModel
    {
        public WindowsSendItemsViewModel(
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
            // Assigning through the private setter raises a change notification for
            // GetLinkCommand.
            GetLinkCommand = new AsyncRelayCommand(
                ExecuteGetLinkCommand,
                CanExecuteGenerateLinkCommand);
        }

        private AsyncRelayCommand getLinkCommand;

        /// <summary>
        ///     Gets the <see cref="GetLinkCommand" />.
        /// </summary>
        public AsyncRelayCommand GetLinkCommand 
        {
            get => getLinkCommand;
            // Only a different command triggers the notification; assigning the same instance
            // again does nothing.
            private set
            {
                if (getLinkCommand != value)
                {
                    getLinkCommand = value;
                    OnPropertyChanged(nameof(GetLinkCommand));
                }
            }
        }

        [Interceptor]
        protected virtual async Task ExecuteGetLinkCommand()
        {
            AppService.ReportingService.StartTiming(EventTiming.GetShareByCopyLinkTiming());

            var share = await GenerateLinkAsync();
            // A null share from GenerateLinkAsync ends the command without sending a message, but
            // the timing is still stopped and sent.
            if (share == null) {
                AppService.ReportingService.StopAndSendTiming(EventTiming.GetShareByCopyLinkTiming());
                return;
            }

            // The link message is sent before the timing is stopped, so the measured time includes
            // sending it.
            MessengerInstance.Send(new GetShareLinkCompleteMessage(share.Uri, Items.Snapshot()));
            AppService.ReportingService.StopAndSendTiming(EventTiming.GetShareByCopyLinkTiming());
        }
    }
}
