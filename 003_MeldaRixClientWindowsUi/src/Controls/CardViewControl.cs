using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A card: one section of content.
    /// </summary>
    public class CardViewControl : ContentControl
    {
    }
}
