namespace MeldaRix.Client.Windows.Ui.Views
{
    /// <summary>
    /// Builds the sign-in page the login window shows; which browser control the page uses is
    /// decided by the factory registered for it.
    /// </summary>
    public interface ILoginViewFactory
    {
        BasePage Get();
    }
}
