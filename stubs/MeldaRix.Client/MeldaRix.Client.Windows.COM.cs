// Stand-in for the product's COM server of the drive: MeldaRix.Client.Windows.COM.
namespace MeldaRix.Client.Windows.COM
{
    public interface ICOMServer
    {
        void Stop();
    }

    /// <summary>
    /// The drive's COM server; the app only stops it on exit, and nothing here was started.
    /// </summary>
    public class COMServer : ICOMServer
    {
        public void Stop()
        {
        }
    }
}
