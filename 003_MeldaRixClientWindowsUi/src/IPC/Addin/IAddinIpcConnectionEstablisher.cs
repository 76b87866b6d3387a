namespace MeldaRix.Client.Windows.Ui.IPC.Addin
{
    /// <summary>
    /// Same Start/Stop contract as IContextMenuService, but for the Office add-in pipe.
    /// </summary>
    public interface IAddinIpcConnectionEstablisher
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
