/*
 * JSON property names and fixed handshake tokens used in add-in IPC messages.
 */
namespace MeldaRix.Client.Windows.Ui.IPC.Addin.Constants
{
    public static class JsonConstants
    {
        public const string CommandHeader = "command";
        public const string MessageHeader = "message";
        public const string PathHeader = "path";
        public const string ConflictReasonHeader = "conflictReason";

        /// <summary>
        /// The handshake tokens are fixed GUID-formatted strings, one each for the handshake
        /// itself, for success and for failure.
        /// </summary>
        public const string HandshakeMessage = "6B861DBC-F9A8-4D56-9CFA-A858A77DD4F1";
        public const string HandshakeMessageSuccess = "E40975CC-8F8D-4475-AF7F-0C0206A357F0";
        public const string HandshakeMessageFailure = "5A272709-D889-444E-802B-9D270120569F";
    }
}
