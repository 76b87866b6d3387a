/*
 * Context-menu actions for requesting files into a folder. RequestByEmailAction opens the request
 * window on the UI thread, or retargets an already open one to this folder. The two link actions
 * share RequestLinkActionBase: after a permission check, it resolves a view model and loads it for
 * the folder with the Link share type. The subclass then runs one of that view model's commands.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Command;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class RequestByEmailAction : ContextMenuActionBase
    {
        private readonly IUIDispatcherService dispatcherService;
        private readonly Folder folder;

            public RequestByEmailAction(IPermissionService permissionService, IReportingService reportingService, IUIDispatcherService dispatcherService, Folder folder) : base(permissionService, reportingService)
        {
            this.dispatcherService = dispatcherService;
            this.folder = folder;
        }

        public override Task Execute()
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Only one RequestWindow is kept; an open one is shown and pointed at this folder
                // instead of another being opened.
                var existingWindow = WindowManager.GetExisting<RequestWindow>();
                if(existingWindow != null)
                {
                    existingWindow.Show();
                    ((RequestWindow)existingWindow).ChangeRequestDestination(folder);
                    return;
                }

                WindowManager.Show(() => new RequestWindow(folder));
            });

            return Task.CompletedTask;
        }

        protected override async Task<bool> CanExecute()
        {
            return await permissionService.CanRequestFilesEmailAsync(folder);
        }
    }

    public class RequestByEmailAppAction : RequestLinkActionBase
    {
        public RequestByEmailAppAction(IPermissionService permissionService, IReportingService reportingService, Folder folder) : base(permissionService, reportingService, folder)
        {}

        /// <summary>
        /// Sends an analytics event and then runs the view model's GetLinkCommand.
        /// </summary>
        protected override void SendRequest()
        {
            reportingService.SendEvent(SFWindowsEventAction.GetRequestWithEmailApp());
            requestViewModel.GetLinkCommand.Execute();
        }
    }

    public class RequestByLinkAction : RequestLinkActionBase
    {
        public RequestByLinkAction(IPermissionService permissionService, IReportingService reportingService, Folder folder) : base(permissionService, reportingService, folder)
        {}

        /// <summary>
        /// Runs GenerateLinkCommand without sending an analytics event, unlike the email-app
        /// variant.
        /// </summary>
        protected override void SendRequest()
        {
            requestViewModel.GenerateLinkCommand.Execute();
        }
    }

    public abstract class RequestLinkActionBase : ContextMenuActionBase
    {
        private readonly Folder folder;

        /// <summary>
        /// Set by Execute just before SendRequest, so subclasses can rely on it only inside
        /// SendRequest.
        /// </summary>
        protected WindowsRequestItemsViewModel requestViewModel;

        protected abstract void SendRequest();

        protected RequestLinkActionBase(IPermissionService permissionService, IReportingService reportingService, Folder folder) : base(permissionService, reportingService)
        {
            this.folder = folder;
        }

        public override async Task Execute()
        {
            if(!await this.CanExecute())
            {
                return;
            }

            // Looked up again on each Execute by the "DummyRequestModel" key and stored in the
            // field for SendRequest.
            requestViewModel = Ioc.ServiceLocator.GetInstance<WindowsRequestItemsViewModel>("DummyRequestModel");

            // Loading is awaited so that the command run in SendRequest acts on this folder's
            // request data.
            await requestViewModel.LoadAsync(folder, ShareActionType.Link);
            SendRequest();
        }

        protected override async Task<bool> CanExecute()
        {
            return await permissionService.CanRequestFilesLinkAsync(folder);
        }
    }
}
