namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// Defines the specific overlay icon state.
    /// Must maintain parity with the C++ MeldaRix.Client.Ext.ContextMenu.MeldarixOverlay project.
    /// </summary>
    public enum ItemState
    {
        /// <summary>
        /// Values are positional; reordering breaks parity with the C++ overlay.
        /// </summary>
        Default,
        Uploading,
        Renaming,
        Cut,
        Downloading,
        Animating
    }
}
