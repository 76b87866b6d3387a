// Stand-in for the product's shared send types, which the shared message-options view model exposes: MeldaRix.Client.Windows.Ui.SendType.
namespace MeldaRix.Client.Windows.Ui
{
    /// <summary>
    /// What a share window sends: files, a mix of files and folders, an encrypted message, or a
    /// request for files. Sending files is the default.
    /// </summary>
    public enum SendType
    {
        SendFile,
        Send,
        SendMixed,
        SendEncrypted,
        EncryptedEmail,
        RequestItems
    }
}
