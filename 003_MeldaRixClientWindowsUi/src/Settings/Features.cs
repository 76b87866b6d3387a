/*
 * Feature switches stored as single bits of a 64-bit value, so several can be combined with
 * bitwise OR and tested with a mask.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    [Flags]
    public enum Features : UInt64
    {
        /// <summary>
        /// No bits set, meaning every feature is off.
        /// </summary>
        Default = 0,
        ProjFS = 1 << 0,
        Eviction = 1 << 1,
        DbVacuum = 1 << 2,
        DashboardContextMenu = 1 << 3,
        FileConflictDetection = 1 << 4,
        FolderConflictDetection = 1 << 5,
        NoAuthCookie = 1 << 6,
        OfficeAddin = 1 << 7,
        CnsService = 1 << 8,
        XenAppCacheDownloader = 1 << 9,
        UnhandledCrashReport = 1 << 10,
        LogCollectionOnCrash = 1 << 11,
        DirectUploadToGraph = 1 << 12,
        SentryReporting = 1 << 13,
        NewEns = 1 << 14,
    }
}
