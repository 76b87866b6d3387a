/*
 * Add-in IPC command texts; the values are plain phrases rather than identifiers, so they must be
 * compared exactly.
 */
namespace MeldaRix.Client.Windows.Ui.IPC.Addin
{
    public static class AddinIpcCommands
    {
        public const string Reload = "Load new version";
        public const string Continue = "Continue";
        public const string ApplyChanges = "Apply new changes";
        public const string None = "None";
    }
}
