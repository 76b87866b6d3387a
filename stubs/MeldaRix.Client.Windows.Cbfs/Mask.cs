// Stand-in for the product's file name masks: MeldaRix.Client.Windows.Cbfs.Mask.
namespace MeldaRix.Client.Windows.Cbfs.Mask
{
    public interface IFileNameMaskFactory
    {
    }

    public class MaskFactory : IFileNameMaskFactory
    {
    }
}
