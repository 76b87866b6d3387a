namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// The frame a window is drawn with: the standard one, or one of the custom window styles.
    /// </summary>
    public enum WindowChromeStyle
    {
        None,
        Normal,
        Tool
    }
}
