using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The dashboard's transfers tab.
    /// </summary>
    public class TransferQueueControl : UserControl
    {
    }
}
