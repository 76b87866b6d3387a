/*
 * Flags set of explorer context menu actions; each named action owns one bit, so permissions
 * combine with | and are tested with & or HasFlag.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// Defines the available actions that a selected item in explorer can perform.
    /// </summary>
    [Flags]
    public enum ContextMenuAction
    {
        /// <summary>
        /// Zero is the empty set; HasFlag(Unspecified) is true for every value.
        /// </summary>
        Unspecified = 0,
        AddPeopleToFolder = 1,
        ManageFolderPermissions = 1 << 1,
        ShareEmail = 1 << 2,
        ShareGetLink = 1 << 3,
        InitiateWorkflow = 1 << 4,
        SendForSignature = 1 << 5,
        RequestEmail = 1 << 6,
        RequestCopyLink = 1 << 7,
        OpenInWebsite = 1 << 8,
        ViewDetails = 1 << 9,
        CheckOut = 1 << 10,
        CheckIn = 1 << 11,
        Favorite = 1 << 12,
        RemoveFavorite = 1 << 13,
        RefreshContent = 1 << 14,
        ShareEmailApp = 1 << 15,
        RequestEmailApp = 1 << 16,
        ConnectorSignIn = 1 << 17,
        Download = 1 << 18,
        Upload = 1 << 19,
        DiscardCheckOut = 1 << 20,
        Sync = 1 << 21,
        Unsync = 1 << 22,
        OpenOriginalLocation = 1 << 23,
        /// <summary>
        /// The top bit is 1 &lt;&lt; 24, so all members fit in an int; CheckOut | CheckIn is 1024 +
        /// 2048 = 3072.
        /// </summary>
        Resolve = 1 << 24
    }
}
