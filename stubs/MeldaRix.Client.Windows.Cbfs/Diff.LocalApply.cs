// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Diff.LocalApply.
namespace MeldaRix.Client.Windows.Cbfs.Diff.LocalApply
{
    public interface IContentChangeDecider
    {
    }

    public class ContentChangeDecider : IContentChangeDecider
    {
    }
}
