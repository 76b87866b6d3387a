using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// The on/off part of the toggle switches. It has only two states, so IsChecked is a plain
    /// bool.
    /// </summary>
    public class ToggleSlider : CheckBox
    {
        public new bool IsChecked
        {
            get { return base.IsChecked == true; }
            set { base.IsChecked = value; }
        }
    }
}
