#region

using System.Windows.Controls;

#endregion

namespace MeldaRix.Client.Windows.Ui.Controls.SyncMigration
{
    /// <summary>
    ///     Demonstrates critical information view with one of two possible actions, typically primary and secondary colored buttons.
    /// </summary>
    public partial class ResultView : UserControl
    {
        public ResultView()
        {
            // Builds the visual tree from the markup; no further setup is done in code.
            InitializeComponent();
        }
    }
}
