using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRixUI;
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
            // The view model is assigned before InitializeComponent so bindings see it on load.
            DataContext = GetViewModel();
            InitializeComponent();
            base.Closing += UploadItemsWindow_Closing;
            // This needs the named overlay, which exists only after InitializeComponent.
            NetworkUnavailableOverlay.MessageText = string.Format(AppResources.Message_ConnectionUnavailableNoAction, string.Format(AppResources.Action_ShareEmail, Globals.AppTitle));
        }

        /// <summary>
        /// Runs on Closing, before the window closes, so the view model's close request is detached
        /// and its state reset.
        /// </summary>
        private void UploadItemsWindow_Closing(object sender, CancelEventArgs e)
        {
            if (DataContext is UploadItemsWindowViewModel vm)
            {
                vm.UploadWindowClose -= ViewModel_UploadWindowClose;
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
            // The view model asks to close through this event and holds no reference to the
            // window.
            vm.UploadWindowClose += ViewModel_UploadWindowClose;
            return vm;
        }

        private void ViewModel_UploadWindowClose(object sender, System.EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Does nothing if DataContext is not an UploadItemsWindowViewModel.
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
