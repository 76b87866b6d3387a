/*
 * Lists the reasons a download can fail, ending with Unknown.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum DownloadFailureReason
    {
        PathTooLong,
        RootFolderNotSelected,
        NoDestinationSelected,
        Unknown
    }
}
