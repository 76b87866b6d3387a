namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    /// <summary>
    /// Opens and closes resolution windows as conflicts come and go.
    /// </summary>
    public interface IConflictResolutionListener
    {
        void Start();

        void Stop();
    }
}
