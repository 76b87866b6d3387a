using System.Windows.Controls.Primitives;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The app's popup; it closes when the user clicks outside it.
    /// </summary>
    public class BetterPopup : Popup
    {
        public BetterPopup()
        {
            StaysOpen = false;
        }
    }
}
