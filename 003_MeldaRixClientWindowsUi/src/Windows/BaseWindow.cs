/*
 * Supplies the shared base for the app's top-level windows. It builds the close, minimize and
 * maximize commands, picks the window frame from WindowChromeStyle and the glass state, reports an
 * analytics view on load, and can store the window position on closing. ShowAsync works with
 * OnClosing through a manual-reset event, so callers can await the window's close. Once the native
 * handle exists, a static message hook raises resizes to the DPI-scaled minimum size and fits
 * maximizing to the working area of the window's monitor. Modal dialogs are shown by spreading
 * them over every cell of the subclass's layout grid.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows;
using Microsoft.Windows.Shell;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Helpers;
using static MeldaRix.Client.Windows.Ui.Windows.BaseWindow;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using SizeChangedEventHandler = System.Windows.SizeChangedEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using ICommand = System.Windows.Input.ICommand;
using SystemCommands = Microsoft.Windows.Shell.SystemCommands;
using MeldaRix.Client.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Controls;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Windows;

public abstract class BaseWindow : Window, IPrimaryWindow
{
    /// <summary>
    /// Defaults to true; it is kept for bindings or templates to read, and no code in this class
    /// reads it.
    /// </summary>
    public static readonly DependencyProperty ShowIconProperty =
        DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(BaseWindow),
            new PropertyMetadata(true));

    /// <summary>
    /// The change callback reapplies the frame, but the default value None never raises it, so the
    /// constructor applies the frame once itself.
    /// </summary>
    public static readonly DependencyProperty WindowChromeStyleProperty = DependencyProperty.Register(
        nameof(WindowChromeStyle), typeof(WindowChromeStyle), typeof(BaseWindow),
        new PropertyMetadata(WindowChromeStyle.None, WindowChromeStyle_Changed));

    public static readonly DependencyProperty BorderBackgroundProperty = DependencyProperty.Register(
        nameof(BorderBackground), typeof(Brush), typeof(BaseWindow),
        new PropertyMetadata(Brushes.White));

    public static readonly DependencyProperty ContentBorderProperty = DependencyProperty.Register(
        nameof(ContentBorder), typeof(Border), typeof(BaseWindow));

    public static readonly DependencyProperty PlacementModeProperty = DependencyProperty.Register(nameof(PlacementMode),
        typeof(WindowPlacementMode), typeof(BaseWindow),
        new PropertyMetadata(WindowPlacementMode.RightOverlap));

    /// <summary>
    /// When true, closing passes the window and its last non-minimized state to
    /// WindowPositioner.StorePosition.
    /// </summary>
    public static readonly DependencyProperty RememberWindowPositionProperty = DependencyProperty.Register(
        nameof(RememberWindowPosition), typeof(bool), typeof(BaseWindow),
        new PropertyMetadata(false));

    /// <summary>
    /// Starts unsignaled; ShowAsync resets it and waits on it, and OnClosing sets it once a close
    /// goes ahead.
    /// </summary>
    private readonly EventWaitHandle windowWaiter = new ManualResetEvent(false);
    /// <summary>
    /// Holds the state seen on the latest non-minimized size change, so a window closed while
    /// minimized still stores the state it had before, for example Maximized.
    /// </summary>
    private WindowState lastNonMinimizedState;

    /// <summary>
    /// The chrome is applied here because registering the property with its default None runs no
    /// change callback; RegisterMessages is a hook that subclasses override.
    /// </summary>
    protected BaseWindow()
    {
        SizeChanged += BaseWindow_SizeChanged;
        Closing += BaseWindow_Closing;

        CloseCommand = new RelayCommand(ExecuteCloseCommand, CanExecuteCloseCommand);
        MinimizeCommand = new RelayCommand(ExecuteMinimizeCommand, CanExecuteMinimizeCommand);
        MaximizeCommand = new RelayCommand(ExecuteMaximizeCommand, CanExecuteMaximizeCommand);

        Icon = new BitmapImage(ImageResources.WindowIcon);

        Loaded += OnLoaded;
        SourceInitialized += BaseWindow_SourceInitialized;

        OnWindowChromeStyleChanged();

        Title = Globals.AppTitle;

        RegisterMessages();
    }

    /// <summary>
    /// Cached by TryInitHandleSource and stays null until a source has been found for the native
    /// window.
    /// </summary>
    protected HwndSource handleSource = null;

    /// <summary>
    /// Grid that ShowDialog and RemoveDialog place dialogs in; a null value makes both skip the
    /// child changes.
    /// </summary>
    protected abstract Grid BaseLayoutRoot { get; }

    protected abstract AnalyticsPage Page { get; }

    /// <summary>
    /// Runs from the Closing event: it drops every messenger registration and, if
    /// RememberWindowPosition is set, stores the position with the last non-minimized state.
    /// </summary>
    protected virtual void BaseWindow_Closing(object sender, CancelEventArgs e)
    {
        UnregisterMessages();

        if (RememberWindowPosition)
        {
            WindowPositioner.StorePosition(this, lastNonMinimizedState);
        }
    }

    protected virtual void RegisterMessages()
    {
    }

    protected virtual void UnregisterMessages()
    {
        Ioc.Messenger.Unregister(this);
    }

    /// <summary>
    /// Hides Window.Show so that calls typed as BaseWindow also activate and focus the window;
    /// setting Topmost to true and then false lifts it above other windows without keeping it
    /// pinned on top.
    /// </summary>
    public virtual void Show()
    {
        base.Show();
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Removes the window from WindowManager only after a close has completed; a cancelled
        // close does not reach here.
        WindowManager.Remove(this);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // A cancelled close leaves the waiter unsignaled, so an awaiting ShowAsync keeps waiting;
        // the handle checks keep Set away from a closed or invalid handle.
        if (!e.Cancel && IsWindowWaiterValid())
        {
            windowWaiter.Set();
        }
    }


    /// <summary>
    /// Completes when the window closes, not when it is shown; the blocking WaitOne runs on a pool
    /// thread so the UI thread stays free.
    /// </summary>
    public virtual async Task ShowAsync()
    {
        Show();

        if (windowWaiter != null)
        {
            // Resetting after Show clears a signal left by an earlier close, so a reused window
            // waits for its next close.
            this.windowWaiter.Reset();
            await Task.Run(() =>
            {
                return this.windowWaiter.WaitOne();
            });
        }
    }

    private bool IsWindowWaiterValid()
    {
        return windowWaiter != null && !windowWaiter.SafeWaitHandle.IsClosed && !windowWaiter.SafeWaitHandle.IsInvalid;
    }

    private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
    {
        // Windows whose Page is None send nothing; any other page sends one view on each Loaded
        // event.
        if (Page != AnalyticsPage.None)
        {
            ServiceLocator.Current.GetInstance<IReportingService>().SendView(Page);
        }
    }

    private void BaseWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only non-minimized states are recorded, so the stored value is always one the window can
        // be restored to.
        if (WindowState != WindowState.Minimized)
        {
            lastNonMinimizedState = WindowState;
        }
    }

    private void OnWindowChromeStyleChanged()
    {
        // Reading the glass state can throw; any failure is treated as no glass, which selects the
        // chrome-style branch.
        var glassEnabled = true;
        try
        {
            glassEnabled = SystemParameters2.Current.IsGlassEnabled;
        }
        catch
        {
            glassEnabled = false;
        }

        // On Windows 7 with glass on, the standard system frame is used whatever WindowChromeStyle
        // is set to.
        if (glassEnabled && MeldaRix.Client.Windows.Ui.Helpers.EnvironmentHelpers.IsWin7())
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            AllowsTransparency = false;
            Style = null;
        }
        else
        {
            switch (this.WindowChromeStyle)
            {
                case WindowChromeStyle.None:
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    AllowsTransparency = false;
                    Style = null;
                    break;
                case WindowChromeStyle.Normal:
                    // Normal and Tool drop the system frame and take their look from a style
                    // resource; a resource found under the key that is not a Style yields null.
                    WindowStyle = WindowStyle.None;
                    Style = FindResource("NormalWindowStyle") as Style;
                    break;
                case WindowChromeStyle.Tool:
                    WindowStyle = WindowStyle.None;
                    Style = FindResource("ToolWindowStyle") as Style;
                    break;
                // Any other value leaves the current frame unchanged.
                default:
                    return;
            }
        }
    }

    public virtual void RemoveDialog(ModalDialog dialog)
    {
        // Clears the spans that ShowDialog set, so a reused dialog does not keep them.
        dialog.ClearValue(Grid.RowSpanProperty);
        dialog.ClearValue(Grid.ColumnSpanProperty);
        BaseLayoutRoot?.Children.Remove(dialog);
    }

    public virtual void ShowDialog(ModalDialog dialog)
    {
        // A span of 100 rows and 100 columns stretches the dialog over every cell of a grid with
        // up to 100 of each.
        Grid.SetRowSpan(dialog, 100);
        Grid.SetColumnSpan(dialog, 100);
        // Removing first keeps the dialog from being added twice and moves it to the end of
        // Children, so it draws above its earlier siblings.
        BaseLayoutRoot?.Children.Remove(dialog);
        BaseLayoutRoot?.Children.Add(dialog);
    }

    #region Commands

    public ICommand CloseCommand { get; private set; }

    private void ExecuteCloseCommand()
    {
        SystemCommands.CloseWindow(this);
    }

    private bool CanExecuteCloseCommand()
    {
        return true;
    }

    public ICommand MinimizeCommand { get; private set; }

    /// <summary>
    /// Works as a toggle: a minimized window is restored, and a window in any other state is
    /// minimized.
    /// </summary>
    private void ExecuteMinimizeCommand()
    {
        if (WindowState == WindowState.Minimized)
        {
            SystemCommands.RestoreWindow(this);
        }
        else
        {
            SystemCommands.MinimizeWindow(this);
        }
    }

    private bool CanExecuteMinimizeCommand()
    {
        return true;
    }

    public ICommand MaximizeCommand { get; private set; }

    private void ExecuteMaximizeCommand()
    {
        // Only a Normal window is maximized; a Maximized or Minimized window is restored.
        if (WindowState == WindowState.Normal)
        {
            SystemCommands.MaximizeWindow(this);
        }
        else
        {
            SystemCommands.RestoreWindow(this);
        }
    }

    private bool CanExecuteMaximizeCommand()
    {
        return true;
    }

    #endregion

    #region Properties

    public bool ShowIcon
    {
        get { return (bool)GetValue(ShowIconProperty); }
        set { SetValue(ShowIconProperty, value); }
    }

    protected bool IsInDesignMode => DesignerProperties.GetIsInDesignMode(this);

    public WindowChromeStyle WindowChromeStyle
    {
        get { return (WindowChromeStyle)GetValue(WindowChromeStyleProperty); }
        set { SetValue(WindowChromeStyleProperty, value); }
    }

    private static void WindowChromeStyle_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((BaseWindow)d).OnWindowChromeStyleChanged();
    }

    public Brush BorderBackground
    {
        get { return (Brush)GetValue(BorderBackgroundProperty); }
        set { SetValue(BorderBackgroundProperty, value); }
    }

    public Border ContentBorder
    {
        get { return (Border)GetValue(ContentBorderProperty); }
        set { SetValue(ContentBorderProperty, value); }
    }

    public WindowPlacementMode PlacementMode
    {
        get { return (WindowPlacementMode)GetValue(PlacementModeProperty); }
        set { SetValue(PlacementModeProperty, value); }
    }

    public bool RememberWindowPosition
    {
        get { return (bool)GetValue(RememberWindowPositionProperty); }
        set { SetValue(RememberWindowPositionProperty, value); }
    }

    #endregion

    #region MINMAXINFO

    /// <summary>
    /// Two 32-bit integers in the layout of the Win32 POINT, used when marshaling MINMAXINFO.
    /// </summary>
    public struct Point
    {
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X;
        public int Y;
    }

    /// <summary>
    /// The fields follow the MINMAXINFO order; the private members hold their slots so that MaxSize
    /// and MaxPosition sit at their native offsets.
    /// </summary>
    private struct MinMaxInfo
    {
        private Point Reserved;
        public Point MaxSize;
        public Point MaxPosition;
        private Point MinTrackSize;
        private Point MaxTrackSize;
    }

    #endregion

    #region WindowPos

    /// <summary>
    /// Fields follow the WINDOWPOS order, so the struct can be read from the message's lParam and
    /// written back to it.
    /// </summary>
    internal struct WindowPos
    {
        public IntPtr Hwnd;
        public IntPtr HwndInsertAfter;
        public int X;
        public int Y;
        public int Cx;
        public int Cy;
        public int Flags;
    }

    #endregion

    #region SWP

    /// <summary>
    /// Flag and message numbers compared in WindowProc and WmMinMaxResize.
    /// </summary>
    internal static class SWP
    {
        public const int NOMOVE = 0x2;
        public const int WM_GETMINMAXINFO = 0x0024;
        public const int WM_RESIZE = 0x0046;
    }

    #endregion

    #region WindowProc

    /// <summary>
    /// Returns true only when it enlarged the proposed size and wrote it back into lParam;
    /// WindowProc passes that result on as handled.
    /// </summary>
    private static bool WmMinMaxResize(IntPtr hwnd, IntPtr lParam)
    {
        var wPos = (WindowPos)Marshal.PtrToStructure(lParam, typeof(WindowPos));

        // Ignore repositioning
        if ((wPos.Flags & SWP.NOMOVE) != 0)
        {
            return false;
        }

        var window = (Window)HwndSource.FromHwnd(hwnd).RootVisual;

        // Window is too early to get data from, ignore it...
        if (window == null)
        {
            return false;
        }

        var changed = false;

        // Minimum size
        var minSize = new System.Windows.Point(window.MinWidth * WindowPositioner.DpiScaleFactor.X,
            window.MinHeight * WindowPositioner.DpiScaleFactor.Y);
        // MinWidth and MinHeight are in device-independent units, so they are scaled to pixels
        // first; for example, MinWidth 400 at factor 1.5 gives 600, so a proposed Cx of 500
        // becomes 600 and changed is set.
        if (wPos.Cx < minSize.X)
        {
            // The cast truncates fractional pixels, so 600.6 becomes 600.
            wPos.Cx = (int)minSize.X;
            changed = true;
        }

        if (wPos.Cy < minSize.Y)
        {
            wPos.Cy = (int)minSize.Y;
            changed = true;
        }

        if (!changed)
        {
            return false;
        }

        Marshal.StructureToPtr(wPos, lParam, true);
        return true;
    }

    /// <summary>
    /// Overwrites only the maximized position and size; the track sizes pass through unchanged.
    /// </summary>
    private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
    {
        var mmi = (MinMaxInfo)Marshal.PtrToStructure(lParam, typeof(MinMaxInfo));

        // Adjust the maximized size and position to fit the work area of the correct monitor
        var currentScreen = System.Windows.Forms.Screen.FromHandle(hwnd);

        var workingArea = currentScreen.WorkingArea;
        var monitorArea = currentScreen.Bounds;

        // MaxPosition is measured from the monitor's corner, so it is the working area's offset
        // inside the monitor bounds; with a 60-pixel taskbar on the left of a 1920x1080 monitor it
        // is (60, 0) and MaxSize is (1860, 1080).
        mmi.MaxPosition.X = Math.Abs(workingArea.Left - monitorArea.Left);
        mmi.MaxPosition.Y = Math.Abs(workingArea.Top - monitorArea.Top);

        mmi.MaxSize.X = Math.Abs(workingArea.Right - workingArea.Left);
        mmi.MaxSize.Y = Math.Abs(workingArea.Bottom - workingArea.Top);

        Marshal.StructureToPtr(mmi, lParam, true);
    }

    /// <summary>
    /// Returns true at once when a source is already cached; otherwise it looks one up for the
    /// current handle, caches it, and reports whether one was found.
    /// </summary>
    protected bool TryInitHandleSource()
    {
        if (handleSource != null)
        {
            return true;
        }

        var handle = new WindowInteropHelper(this).Handle;
        handleSource = HwndSource.FromHwnd(handle);

        return handleSource != null;
    }

    /// <summary>
    /// The method is static, so it reaches the window through hwnd rather than this; it always
    /// returns zero, and handled decides whether later hooks and default processing still see the
    /// message.
    /// </summary>
    private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case SWP.WM_GETMINMAXINFO:
                WmGetMinMaxInfo(hwnd, lParam);
                // Always marked handled, so later hooks and default handling do not see this
                // message.
                handled = true;
                break;
            case SWP.WM_RESIZE:
                handled = WmMinMaxResize(hwnd, lParam);
                break;
        }

        return IntPtr.Zero;
    }

    private void BaseWindow_SourceInitialized(object sender, EventArgs e)
    {
        // The hook is added only when a source was found for the window.
        if (TryInitHandleSource())
        {
            handleSource.AddHook(WindowProc);
        }
    }

    #endregion
}
