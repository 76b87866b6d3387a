// Stand-in for Hardcodet.NotifyIcon.Wpf: Hardcodet.Wpf.TaskbarNotification.TaskbarIcon, handing on to H.NotifyIcon.Wpf.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The tray icon of H.NotifyIcon.Wpf. Like Hardcodet's, it appears in the tray as soon as it is
    /// created, also when it is declared in resources.
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        public TaskbarIcon()
        {
            ForceCreate(enablesEfficiencyMode: false);
        }
    }
}
