namespace MeldaRix.Client.Windows.Ui.Users
{
    /// <summary>
    /// The database that holds every user cached on the machine.
    /// </summary>
    public interface IGlobalDatabase
    {
    }
}
