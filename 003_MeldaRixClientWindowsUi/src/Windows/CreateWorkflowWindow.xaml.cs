/*
 * Window for starting a workflow on a set of selected items. The constructor hooks cleanup on
 * closing, initializes WorkflowControl, then starts an asynchronous load without awaiting it. The
 * load resolves a send-files view model under a fresh key, loads the items for email sharing,
 * attaches workflow options with a default due date, and listens for uploads. A successful upload
 * closes the window. Closing detaches that listener, unregisters the keyed view model, and resets
 * it together with the shared address book view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommonServiceLocator;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Models;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Util;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for CreateWorkflowWindow.xaml
    /// </summary>
    public partial class CreateWorkflowWindow
    {
        protected SendExternalFilesViewModel ViewModel
        {
            get { return DataContext as SendExternalFilesViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Added to the current time, so options created at noon on one day get a due date at noon
        /// 30 days later.
        /// </summary>
        private const int DefaultDueDateDays = 30;

        public CreateWorkflowWindow(IEnumerable<Item> selectedItems)
        {
            // Subscribed before the design-mode return, so cleanup is attached on every
            // construction path.
            Closing += WorkflowWindow_Closing;

            InitializeComponent();

            if (IsInDesignMode)
            {
                return;
            }

            WorkflowControl.Initialize();

            // ViewModel is assigned before the first await, but LoadAsync and the options setup
            // may still be running after the constructor returns.
            LoadViewModel(selectedItems).Forget();
        }

        private async Task LoadViewModel(IEnumerable<Item> selectedItems, Folder parentFolder = null)
        {
            // A new key per window gives it its own keyed view model instance, which
            // WorkflowWindow_Closing later unregisters using the same key.
            var key = Guid.NewGuid().ToString();
            ViewModel = ServiceLocator.Current.GetInstance<SendExternalFilesViewModel>(key);

            await ViewModel.LoadAsync(key, selectedItems.ToList(), parentFolder, ShareActionType.Email);

            ViewModel.WorkflowOptions = new WorkflowOptionsViewModel(ViewModel.AppService, Ioc.Messenger, Ioc.DispatcherService, Ioc.ServiceLocator.GetInstance<MeldaRix.Client.Services.IIdentityService>())
            {
                Due = DateTime.Now.AddDays(DefaultDueDateDays)
            };

            // Subscribed only once loading has finished; WorkflowWindow_Closing removes this
            // subscription.
            ViewModel.ItemsUploaded += ViewModel_ItemsUploaded;
        }

        private void ViewModel_ItemsUploaded(object sender, bool success)
        {
            if (success)
            {
                Close();
            }
        }

        private void WorkflowWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // ViewModel is null when the constructor returned early in design mode.
            if (ViewModel != null)
            {
                ViewModel.ItemsUploaded -= ViewModel_ItemsUploaded;

                if (ViewModel.Key != null)
                {
                    Ioc.ViewModelService.Unregister<SendExternalFilesViewModel>(ViewModel.Key);
                }

                ViewModel.Reset();
            }

            // Resolved without a key, so every close resets the one shared address book instance.
            ServiceLocator.Current.GetInstance<AddressBookViewModel>().Reset();
        }

        public void ReplaceExistingItems(IEnumerable<Item> newItems)
        {
            // Relies on ViewModel already being assigned and passes the items on as a list.
            ViewModel.ReplaceExistingItems(newItems.ToList());
        }

        protected override Grid BaseLayoutRoot
        {
            get { return RootControl; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.CreateWorkflow; }
        }
    }
}
