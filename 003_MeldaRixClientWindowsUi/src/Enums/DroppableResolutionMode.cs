namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// Defines how the drag and drop adorner should resolve the file resolution.
    /// </summary>
    public enum DroppableResolutionMode
    {
        /// <summary>
        /// Do not check the file.
        /// </summary>
        None,
        /// <summary>
        /// Determine validity based on the list of allowed files or any file.
        /// </summary>
        Simple,
        /// <summary>
        /// Determine validity based on the list of allowed files, and the file size.
        /// </summary>
        Full
    }
}
