using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// A line between the entries of a ButtonWithOptions menu.
    /// </summary>
    public class CommandSeparator : Separator
    {
    }
}
