using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The app's tab control; it behaves as a plain TabControl.
    /// </summary>
    public class BetterTabControl : TabControl
    {
    }
}
