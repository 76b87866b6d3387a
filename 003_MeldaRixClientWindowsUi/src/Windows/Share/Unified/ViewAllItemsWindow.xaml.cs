/*
 * Displays share items through a view model supplied by its caller, with a back button relabelled
 * as Close.
 */
using System.Windows;
using System.Windows.Controls;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    public partial class ViewAllItemsWindow
    {
        #region Constructor

        public ViewAllItemsWindow(ViewAllItemsWindowViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
            BackButton.Content = AppResources.Action_Close;
        }

        #endregion

        #region Protected methods

        protected override AnalyticsPage Page => AnalyticsPage.ShareViewItems;
        protected override Grid BaseLayoutRoot => LayoutRoot;

        #endregion

        #region Control event handlers

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting DialogResult closes a window shown with ShowDialog; for a window opened
                // with Show WPF throws instead, and the catch closes the window directly.
                this.DialogResult = false;
            }
            catch
            {
                this.Close();
            }
        }

        #endregion
    }
}
