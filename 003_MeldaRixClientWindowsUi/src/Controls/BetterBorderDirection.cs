/*
 * Border direction choices; Auto is the zero default, followed by four sides and None.
 */
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public enum BetterBorderDirection
    {
        Auto = 0,
        Left,
        Top,
        Right,
        Bottom,
        None
    }
}
