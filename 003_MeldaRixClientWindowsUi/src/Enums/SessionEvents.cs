namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// Defines events that can be raised when a session is ending.
    /// </summary>
    public enum SessionEvents
    {
        /// <summary>
        /// The explicit zero makes AppTerminate the default value.
        /// </summary>
        AppTerminate = 0,
        Logoff,
        Shutdown
    }
}
