/*
 * Starts a workflow for a single file from the context menu. Execute checks workflow permission,
 * then, on the UI thread, leaves a breadcrumb and either reuses an open workflow-creation window
 * or opens a new one.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Windows;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class InitiateWorkflowAction : ContextMenuActionBase
    {
        private readonly IUIDispatcherService dispatcherService;
        private readonly File file;

        public InitiateWorkflowAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            File file)
            : base(permissionService, reportingService)
        {
            this.dispatcherService = dispatcherService;
            this.file = file;
        }

        protected override Task<bool> CanExecute()
        {
            // The file's parent is cast to Folder and checked together with the file.
            return permissionService.CanInitiateWorkflow(file, (Folder)file.Parent);
        }

        public override async Task Execute()
        {
            if (!await CanExecute())
            {
                return;
            }

            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                reportingService.LeaveBreadcrumb((SfWindowsItemBreadcrumb.WorkflowStart.Breadcrumb));

                // An existing creation window is brought up and its items are replaced by this
                // file, not added to.
                if (WindowManager.GetExisting<CreateWorkflowWindow>() is CreateWorkflowWindow existingWindow)
                {
                    existingWindow.Show();
                    existingWindow.ReplaceExistingItems(new[] { file });
                }
                else
                {
                    WindowManager.Show(() => new CreateWorkflowWindow(new[] { file }));
                }
            });
        }
    }
}
