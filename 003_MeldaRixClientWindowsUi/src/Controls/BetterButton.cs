using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The app's button; it behaves as a plain Button.
    /// </summary>
    public class BetterButton : Button
    {
    }
}
