/*
 * Transition styles between elements: a crossfade or a push in four directions.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum FrameworkElementTransitionOption
    {
        Crossfade,
        PushFromLeftToRight,
        PushFromRightToLeft,
        PushFromTopToBottom,
        PushFromBottomToTop
    }
}
