using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Windows.Ui.Controls.Automation;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// One entry of a ButtonWithOptions menu: a label and the command it runs.
    /// </summary>
    public class MenuButton : MenuItem
    {
        public MenuButton(string name, string label, ICommand command)
        {
            Name = name;
            Label = label;
            Header = label;
            Command = command;
        }

        public string Label { get; }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new MenuButtonAutomationPeer(this);
        }
    }
}
