namespace MeldaRix.Client.Windows.Ui.Views
{
    /// <summary>
    /// A page as the window hosting it sees it.
    /// </summary>
    public interface IPage
    {
        /// <summary>
        /// Called by the hosting window when it closes.
        /// </summary>
        void WindowClosing();
    }
}
