namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// Defines button hover states.
    /// </summary>
    public enum ButtonSate
    {
        /// <summary>
        /// Normal is zero, the default value of an uninitialised state.
        /// </summary>
        Normal,
        HoverOver,
        HoverOff,
        Pressed
    }
}
