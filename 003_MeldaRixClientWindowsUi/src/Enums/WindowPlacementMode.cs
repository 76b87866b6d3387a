/*
 * Modes for positioning a window on screen or over its parent.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum WindowPlacementMode
    {
        Right,
        Center,
        RightOverlap,
        RightNoCascade,
        CenterOfParent
    }
}
