/*
 * Pipe addressing for the add-in, where "." as the server name means the local machine.
 */
namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Constants
{
    public static class IpcConstants
    {
        public const string ServerName = ".";

        public const string CfwinPipeName = "CFWIN";
    }
}
