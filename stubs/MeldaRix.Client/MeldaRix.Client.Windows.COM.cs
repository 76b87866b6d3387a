// Stand-in for the product's COM server of the drive: MeldaRix.Client.Windows.COM.
namespace MeldaRix.Client.Windows.COM
{
    public interface ICOMServer
    {
        void Stop();
    }
}
