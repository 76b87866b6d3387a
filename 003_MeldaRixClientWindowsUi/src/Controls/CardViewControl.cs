using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A card: one section of content, kept apart from the next by a margin.
    /// </summary>
    public class CardViewControl : ContentControl
    {
        public CardViewControl()
        {
            Margin = new Thickness(0, 0, 0, 12);
        }
    }
}
