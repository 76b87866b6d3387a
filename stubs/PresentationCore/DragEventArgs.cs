// Stand-in for WPF's PresentationCore under Mono: DragEventArgs, which the share and workflow windows' view model names in its drop check.
namespace System.Windows
{
    public class DragEventArgs : EventArgs
    {
    }
}
