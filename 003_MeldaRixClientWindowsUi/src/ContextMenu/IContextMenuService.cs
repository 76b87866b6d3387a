namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Controls the lifetime of the named pipe server that answers context menu commands.
    /// </summary>
    public interface IContextMenuService
    {
        /// <summary>
        /// Will start a new connection with a pipe server, preparing to respond to commands.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the currently running named pipe server if one exists. 
        /// </summary>
        void Stop();
    }
}
