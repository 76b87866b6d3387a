namespace MeldaRix.Client.Windows.Ui.Messages
{
    /// <summary>
    /// The kinds of notification the aggregator gathers.
    /// </summary>
    public enum AggregateMessageType
    {
        /// <summary>
        /// The default, given to a transfer of an unknown type; it shows no notification.
        /// </summary>
        None,
        UploadComplete,
        ExternalUploadComplete,
        DownloadComplete,
        UploadFailed,
        UploadFileConflictFailed,
        ExternalUploadFailed,
        DownloadFailed,
        MoveFailed,
        RenameFailed,
        DeleteFailed
    }
}
