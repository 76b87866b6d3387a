/*
 * Bare window shell that only loads its XAML and reports no analytics page.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class DialogHost
    {
        public DialogHost()
        {
            InitializeComponent();
        }

        protected override Grid BaseLayoutRoot { get; }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }
    }
}
