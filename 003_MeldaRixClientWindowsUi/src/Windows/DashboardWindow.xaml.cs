/*
 * Code-behind for a BaseWindow subclass that loads its XAML and supplies the base class with its
 * layout Grid and an AnalyticsPage value of None.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class DashboardWindow : BaseWindow
    {
        #region Constructor

        public DashboardWindow()
        {
            Name = nameof(DashboardWindow);
            this.InitializeComponent();
        }

        #endregion

        /// <summary>
        /// LayoutRoot is the Grid named in the XAML and is set by InitializeComponent.
        /// </summary>
        protected override Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;
    }
}
