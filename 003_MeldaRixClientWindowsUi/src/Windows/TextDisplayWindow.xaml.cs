/*
 * Shows a block of text given to the constructor, with no analytics page; the help window uses it
 * for the third-party notices.
 */
using MeldaRix.Client.Core.Services.Analytics;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for TextDisplayWindow.xaml
    /// </summary>
    public partial class TextDisplayWindow : BaseWindow
    {
        public TextDisplayWindow(string textToDisplay)
        {
            this.InitializeComponent();

            // The text is set once after the layout loads and never updated afterwards.
            this.DisplayTextBlock.Text = textToDisplay;
        }

        protected override Grid BaseLayoutRoot
        {
            get { return this.LayoutRoot; }
        }

        protected override AnalyticsPage Page
        {
            get
            {
                return AnalyticsPage.None;
            }
        }
    }
}
