/*
 * Declares a Control subclass that adds no members or behaviour.
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class DownloadingOverlay : Control
    {
        public DownloadingOverlay()
        {
        }
    }
}
