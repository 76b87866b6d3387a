using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// 12/2021 - Note, this class is deprecated.
    /// The Helper function IsFileInUse is no longer used and is slow to run on local networks.
    /// Related slow helper function still used - NativeWindowMethods.GetShortPathName
    /// </summary>
    public class FileUtilities
    {
        // Part of the helper function "IsFileInUse"
        // which is deprecated.
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(
            int reserved,
            out IRunningObjectTable prot
        );

        // Part of the helper function "IsFileInUse"
        // which is deprecated.
        [DllImport("ole32.dll")]
        private static extern void CreateBindCtx(
            int reserved,
            out IBindCtx ppbc
        );

        /// <summary>
        /// Deprecated, use SFSDK instead
        /// </summary>
        public static bool IsFileInUse(string path)
        {
            //Check if the file is in the Open Object Table first
            if (IsFileInRunningObjectTable(path))
            {
                // A match in the running object table counts as in use without touching the file.
                return true;
            }

            //Second check if the file can be opened for reading
            var fileInfo = new FileInfo(path);

            if (!fileInfo.Exists)
            {
                // A file that does not exist is reported as not in use.
                return false;
            }

            try
            {
                // Opening for read succeeds when no other handle blocks reading; any IOException,
                // including a sharing violation, is reported as in use.
                using (fileInfo.OpenRead()) { return false; }
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Deprecated, use SFSDK instead
        /// </summary>
        public static bool IsFileInRunningObjectTable(string path)
        {
            // If this call returns 0 - determine the IRunningObjectTable
            // slow process since we going through all running apps & files
            if (GetRunningObjectTable(0, out IRunningObjectTable prot) == 0)
            {
                // Enumerates every moniker registered in the running object table, so the cost
                // grows with the number of open documents.
                prot.EnumRunning(out IEnumMoniker emon); // Create the IEnumMoniker table of objects

                nint celtFetched = 0;
                IMoniker[] rgelt = new IMoniker[1];

                // Next returns 0 (S_OK) only while a moniker was fetched, so the loop ends at the
                // end of the table.
                while (emon.Next(1, rgelt, celtFetched) == 0) // Loop through them all
                {
                    CreateBindCtx(0, out IBindCtx ctx);

                    rgelt[0].GetDisplayName(ctx, null, out string ppszName);

                    // Exact, case-sensitive comparison with the display name; a path differing
                    // only in case or form does not match.
                    if (path.Equals(ppszName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
