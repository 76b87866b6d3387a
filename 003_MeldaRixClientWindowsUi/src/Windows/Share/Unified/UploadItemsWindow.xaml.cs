/*
 * Runs the add-more-items upload. The view model first receives the add-more-items actions through
 * LoadInit. Once the window has rendered, it asks the user to pick files and hands them to the
 * view model. Cancelling the file picker closes the window at once, and the view model can also
 * close it through its UploadWindowClose event. Closing unhooks that event and resets the view
 * model, and a progress overlay shows while the view model is busy.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using GalaSoft.MvvmLight.Ioc;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    /// <summary>
    /// Interaction logic for UploadItemsWindow.xaml
    /// </summary>
    public partial class UploadItemsWindow
    {
        #region Constructors
        public UploadItemsWindow()
        {
            // Set before InitializeComponent so the XAML bindings, and the IsBusy binding below,
            // resolve against this view model.
            DataContext = GetViewModel();
            InitializeComponent();
            base.Closing += UploadItemsWindow_Closing;
            NetworkUnavailableOverlay.MessageText = string.Format(AppResources.Message_ConnectionUnavailableNoAction, string.Format(AppResources.Action_ShareEmail, Globals.AppTitle));
            // The progress overlay is visible while IsBusy is true and collapsed otherwise.
            SendProgressOverlay.SetBinding(VisibilityProperty, new Binding(nameof(UploadItemsWindowViewModel.IsBusy)) { Converter = new BooleanToVisibilityConverter() });
            ContentRendered += UploadItemsWindow_ContentRendered;
        }

        /// <summary>
        /// Asks for the files once the window shows; choosing none closes it.
        /// </summary>
        private async void UploadItemsWindow_ContentRendered(object sender, System.EventArgs e)
        {
            // Unhooked first so the file picker opens only once, even if ContentRendered is raised
            // again.
            ContentRendered -= UploadItemsWindow_ContentRendered;
            if (!Ioc.ServiceLocator.GetInstance<IFilesSelectHelper>().TryGetFilesSelection(AppResources.ExecuteUploadCommand_All_files, out var files))
            {
                Close();
                return;
            }

            // The selection is materialised into a list before the upload starts.
            await ((UploadItemsWindowViewModel)DataContext).UploadAsync(files.ToList());
        }

        private void UploadItemsWindow_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is UploadItemsWindowViewModel vm)
            {
                vm.UploadWindowClose -= ViewModel_UploadWindowClose;
                // Resetting on Closing covers every way the window closes: a cancelled picker, a
                // view-model request or the user.
                vm.Reset();
            }
        }

        private UploadItemsWindowViewModel GetViewModel()
        {
            var serviceLocator = Ioc.ServiceLocator;

            var vm = new UploadItemsWindowViewModel(serviceLocator.GetInstance<Client.Services.IAppService>(),
                serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(),
                serviceLocator.GetInstance<Core.Services.IUIDispatcherService>(),
                serviceLocator.GetInstance<Client.Services.IIdentityService>());
            vm.UploadWindowClose += ViewModel_UploadWindowClose;
            return vm;
        }

        private void ViewModel_UploadWindowClose(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Does nothing when the data context is not an UploadItemsWindowViewModel.
        /// </summary>
        public void LoadInit(IAddMoreItemsActions addMoreItemsActions)
        {
            (DataContext as UploadItemsWindowViewModel)?.Load(addMoreItemsActions);
        }
        #endregion

        #region Protected methods
        protected override Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.ShareAddMoreItems;
        #endregion
    }
}
