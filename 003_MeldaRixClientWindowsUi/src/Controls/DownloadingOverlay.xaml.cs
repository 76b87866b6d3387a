/*
 * Declares a Control with no properties or state, and its constructor does nothing.
 */
using System.Windows;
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
