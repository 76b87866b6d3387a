using System;

namespace MeldaRix.Client.Windows.Ui.IPC.Addin
{
    /// <summary>
    /// Carries one file path and the command to perform on it. Both stay settable after
    /// construction.
    /// </summary>
    public class JsonEventArgs : EventArgs
    {
        public string FilePath { get; set; }

        public string Command { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="filePath">File path to perform specified command on.</param>
        /// <param name="command">Command to perform</param>
        public JsonEventArgs(string filePath, string command)
        {
            this.FilePath = filePath;
            this.Command = command;
        }
    }
}
