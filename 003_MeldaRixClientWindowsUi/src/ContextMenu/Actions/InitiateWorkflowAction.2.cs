/*
 * Opens the workflow-creation window for one file when permission allows it. The permission check
 * uses both the file and its parent. The window work runs on the UI thread through
 * DispatcherHelper, and a breadcrumb is left there first.
 */
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class InitiateWorkflowAction : ContextMenuActionBase
    {
        private readonly File file;

        public InitiateWorkflowAction(IPermissionService permissionService, IReportingService reportingService, File file) : base(permissionService, reportingService)
        {
            this.file = file;
        }

        protected override Task<bool> CanExecute() => permissionService.CanInitiateWorkflow(file, file.Parent);

        public override async Task Execute()
        {
            if(!await CanExecute())
            {
                return;
            }

            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                reportingService.LeaveBreadcrumb(SfWindowsItemBreadcrumb.WorkflowStart.Breadcrumb);
                // Only one such window is kept: an open one is brought forward and its items are
                // replaced with this file, rather than a second window being opened.
                var existingWindow = WindowManager.GetExisting<CreateWorkflowWindow>();

                if (existingWindow != null)
                {
                    existingWindow.Show();
                    ((CreateWorkflowWindow)existingWindow).ReplaceExistingItems(new [] { file });
                    return;
                }

                WindowManager.Show(() => new CreateWorkflowWindow(new[]{ file }));
            });
        }
    }
}
