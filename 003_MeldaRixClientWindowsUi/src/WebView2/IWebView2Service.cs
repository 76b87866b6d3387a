namespace MeldaRix.Client.Windows.Ui.WebView2
{
    /// <summary>
    /// The WebView2 runtime: whether it is installed and where it keeps its data.
    /// </summary>
    public interface IWebView2Service
    {
        string DataPath { get; }

        bool IsInstalled();

        void ClearData();
    }
}
