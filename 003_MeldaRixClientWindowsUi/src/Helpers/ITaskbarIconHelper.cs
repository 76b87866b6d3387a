/*
 * Wraps the tray icon: its tooltip text and icon, balloon tips with a click event, and closing its
 * popup.
 */
using System.Drawing;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface ITaskbarIconHelper
    {
        string ToolTipText { get; set; }

        Icon Icon { get; set; }

        event RoutedEventHandler TrayBalloonTipClicked;

        void ShowBalloonTip(string title, string message);

        void ClosePopup();
    }
}
