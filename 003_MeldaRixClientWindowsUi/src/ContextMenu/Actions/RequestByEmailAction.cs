/*
 * Opens the request-by-email window for a folder, reusing one that is already open and pointing it
 * at this folder.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class RequestByEmailAction : RequestLinkActionBase
    {
        private readonly Folder folder;

        public RequestByEmailAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            Folder folder)
            : base(permissionService, reportingService, dispatcherService, folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Replaces the inherited checks entirely: neither the null-folder guard nor the link
        /// permission applies here, only email-request permission.
        /// </summary>
        protected override async Task<bool> CanExecute()
        {
            return await permissionService.CanRequestFilesEmailAsync(folder);
        }

        /// <summary>
        /// The base StartRequest is not called, so no request view model is loaded. The window work
        /// is queued on the UI thread and a finished task is returned at once.
        /// </summary>
        protected override Task StartRequest()
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (WindowManager.GetExisting<RequestWindow>() is RequestWindow existingWindow)
                {
                    existingWindow.Show();
                    existingWindow.ChangeRequestDestination(folder);
                }
                else
                {
                    WindowManager.Show(() => new RequestWindow(folder));
                }
            });

            return Task.CompletedTask;
        }
    }
}
