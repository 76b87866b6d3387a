/*
 * Adapts a Hardcodet TaskbarIcon to ITaskbarIconHelper, passing each property, event subscription
 * and call straight through to the wrapped icon with no state of its own.
 */
using System.Drawing;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using MeldaRix.Client.Windows.Ui.Helpers;

namespace VelvaNo.Ui.Helpers
{
    /// <summary>
    /// The tray icon behind ITaskbarIconHelper.
    /// </summary>
    public class TaskbarIconHelper : ITaskbarIconHelper
    {
        private readonly TaskbarIcon taskbarIcon;

        public TaskbarIconHelper(TaskbarIcon taskbarIcon)
        {
            // The icon is supplied by the caller, and this class never disposes it.
            this.taskbarIcon = taskbarIcon;
        }

        public string ToolTipText
        {
            get => taskbarIcon.ToolTipText;
            set => taskbarIcon.ToolTipText = value;
        }

        public Icon Icon
        {
            get => taskbarIcon.Icon;
            set => taskbarIcon.Icon = value;
        }

        public event RoutedEventHandler TrayBalloonTipClicked
        {
            // Handlers are attached to the wrapped icon itself, so removing one needs the same
            // delegate instance.
            add => taskbarIcon.TrayBalloonTipClicked += value;
            remove => taskbarIcon.TrayBalloonTipClicked -= value;
        }

        public void ShowBalloonTip(string title, string message)
        {
            taskbarIcon.ShowNotification(title, message);
        }

        public void ClosePopup()
        {
            taskbarIcon.CloseTrayPopup();
        }
    }
}
