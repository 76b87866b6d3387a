using System;
using System.Linq;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Opens the app's windows, keeping one window of a kind unless asked otherwise, and finds the
    /// ones already open.
    /// </summary>
    public static class WindowManager
    {
        /// <summary>
        /// The window shown last through the manager; cleared when that window closes.
        /// </summary>
        public static Window CurrentWindow { get; set; }

        /// <summary>
        /// With singleInstance an open window of the same type is brought forward instead of
        /// creating another one.
        /// </summary>
        public static T Show<T>(Func<T> createWindow, bool singleInstance = true, Window owner = null) where T : Window
        {
            var window = singleInstance ? GetExisting<T>() : null;
            if (window == null)
            {
                window = createWindow();
                if (owner != null)
                {
                    window.Owner = owner;
                }
            }

            ShowWindow(window);
            return window;
        }

        /// <summary>
        /// getWindow receives the open window of this type, or null, and returns the window to
        /// show. Without getWindow the open window is shown, or a new one.
        /// </summary>
        public static T Show<T>(Func<T, T> getWindow = null) where T : Window
        {
            var existing = GetExisting<T>();
            var window = getWindow != null ? getWindow(existing) : existing ?? Activator.CreateInstance<T>();

            ShowWindow(window);
            return window;
        }

        /// <summary>
        /// With singleInstance an open window of the same type is brought forward instead of showing
        /// another dialog, and null is returned.
        /// </summary>
        public static bool? ShowDialog<T>(Func<T> createWindow, bool singleInstance = true, Window owner = null) where T : Window
        {
            var existing = singleInstance ? GetExisting<T>() : null;
            if (existing != null)
            {
                existing.Activate();
                return null;
            }

            var window = createWindow();
            if (owner != null)
            {
                window.Owner = owner;
            }

            return window.ShowDialog();
        }

        /// <summary>
        /// The open window of this type, or a new one that is not shown yet.
        /// </summary>
        public static T Get<T>() where T : Window
        {
            return GetExisting<T>() ?? Activator.CreateInstance<T>();
        }

        public static T GetExisting<T>() where T : Window
        {
            return Application.Current.Windows.OfType<T>().FirstOrDefault();
        }

        public static void Remove(Window window)
        {
            if (CurrentWindow == window)
            {
                CurrentWindow = null;
            }
        }

        private static void ShowWindow(Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            // BaseWindow's Show also brings the window to the front.
            if (window is BaseWindow baseWindow)
            {
                baseWindow.Show();
            }
            else
            {
                window.Show();
                window.Activate();
            }

            CurrentWindow = window;
        }
    }
}
