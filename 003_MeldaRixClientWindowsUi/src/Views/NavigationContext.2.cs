namespace MeldaRix.Client.Windows.Ui.Views
{
    /// <summary>
    /// The identifier and parameter a page was navigated to with.
    /// </summary>
    public class NavigationContext
    {
        public object NavigationId { get; set; }

        public object NavigationParameter { get; set; }

        /// <summary>
        /// Either value may be null. The BasePage readers then fall back to their defaults.
        /// </summary>
        public NavigationContext(object id, object parameter)
        {
            NavigationId = id;
            NavigationParameter = parameter;
        }
    }
}
