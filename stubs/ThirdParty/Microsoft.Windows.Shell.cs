// Stand-in for the WPF Shell Integration Library: Microsoft.Windows.Shell, handing on to WPF's own SystemCommands and SystemParameters.
using System.Windows;

namespace Microsoft.Windows.Shell
{
    public static class SystemCommands
    {
        public static void CloseWindow(Window window)
        {
            System.Windows.SystemCommands.CloseWindow(window);
        }

        public static void MaximizeWindow(Window window)
        {
            System.Windows.SystemCommands.MaximizeWindow(window);
        }

        public static void MinimizeWindow(Window window)
        {
            System.Windows.SystemCommands.MinimizeWindow(window);
        }

        public static void RestoreWindow(Window window)
        {
            System.Windows.SystemCommands.RestoreWindow(window);
        }
    }

    public class SystemParameters2
    {
        public static SystemParameters2 Current { get; } = new SystemParameters2();

        public bool IsGlassEnabled => SystemParameters.IsGlassEnabled;
    }
}
