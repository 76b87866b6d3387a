using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A button that opens a menu of its SubCommands below itself.
    /// </summary>
    public class ButtonWithOptions : Button
    {
        public ObservableCollection<object> SubCommands { get; } = new ObservableCollection<object>();

        protected override void OnClick()
        {
            base.OnClick();

            // An empty menu is not opened.
            if (SubCommands.Count == 0)
            {
                return;
            }

            var menu = new System.Windows.Controls.ContextMenu
            {
                ItemsSource = SubCommands,
                PlacementTarget = this,
                Placement = PlacementMode.Bottom
            };
            // Each opening builds a new menu, so the entries are let go by the last one first.
            menu.Closed += (sender, e) => menu.ItemsSource = null;
            menu.IsOpen = true;
        }
    }
}
