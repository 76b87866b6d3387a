/*
 * Unsigned status codes: zero is success, and errors count up from 0xA0000001 in groups for
 * common, connecting, context menu and settings failures. The uint base type holds values above
 * int.MaxValue without casts.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum SfResult : uint
    {
        SfSuccess = 0,

        // Common
        SfError_NoMemory = 0xA0000001,
        SfError_NullPointer = 0xA0000002,
        SfError_BadArgument = 0xA0000003,
        SfError_IpcCancelled = 0xA0000004,

        // Connecting
        SfError_IpcNotFound = 0xA0000005,
        SfError_IpcNameTooLong = 0xA0000006,

        // Context Menu
        SfError_IpcEnded = 0xA0000007,
        SfError_InvalidProtocol = 0xA0000008,
        SfError_UnknownCommand = 0xA0000009,
        SfError_MissingPath = 0xA000000A,
        SfError_BadUri = 0xA000000B,
        SfError_UnableToResolvePath = 0xA000000C,

        // SetCurrent SimulateOfflineMode
        SfError_UnableToSimulateOfflineMode = 0xA000000D,

        // SetCurrent setAutoConflictResolutionType
        SfError_UnableToSetAutoConflictResolutionType = 0xA000000E,

        //Windows api error
        SFError_WindowsBase = 0xA100_0000,
        /// <summary>
        /// Equals SFError_WindowsBase plus 0x6D, which is 109.
        /// </summary>
        SFError_WindowsPipeEnded = 0xA100_006D
    }
}
