namespace MeldaRix.Client.Windows.Ui.DragDrop
{
    /// <summary>
    /// On Windows, to accept a virtual file the Shell first sets a CFSTR_FILEDESCRIPTORA clipboard format.
    /// This data says what it should have in its FILEGROUPDESCRIPTORA structure (dwFileAttributes etc),
    /// but DOESN'T yet contain a list of file names!
    /// </summary>
    public struct FILEGROUPDESCRIPTOR
    {
        /// <summary>
        /// Only the count is declared here; in the native buffer the FILEDESCRIPTOR entries follow
        /// it.
        /// </summary>
        public uint cItems;
    }
}
