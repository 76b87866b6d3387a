
namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Defines the message box icon type.
    /// </summary>
    public enum FeedbackType
    {
        /// <summary>
        /// Member order sets the values; LoginSuccess is zero and therefore the default.
        /// </summary>
        LoginSuccess,
        Success,
        Warning,
        /// <summary>
        /// Used for regular messages that require no alert. e.g. removed from favorites
        /// </summary>
        Neutral
    }
}
