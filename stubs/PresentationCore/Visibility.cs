// Stand-in for WPF's PresentationCore under Mono: the Visibility enum that the flag registry returns.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
