/*
 * Classifies key presses for keyboard handlers. Apart from the Enter check, these methods read the
 * global Keyboard.Modifiers state rather than the key passed in.
 */
using System.Linq;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class KeyExtensions
    {
        public static bool IsEnter(this Key key)
        {
            return key == Key.Enter || key == Key.Return;
        }

        public static bool HasModifiers(this Key key)
        {
            return Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ||
                   Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
                   Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ||
                   Keyboard.Modifiers.HasFlag(ModifierKeys.Windows);
        }

        public static bool HasAnyModifiers(this Key key, params ModifierKeys[] modifiers)
        {
            return modifiers.Any(i => Keyboard.Modifiers.HasFlag(i));
        }

        public static bool IsRefresh(this Key key)
        {
            // Because && binds tighter than ||, this is true for F5 or BrowserRefresh while
            // neither Ctrl nor Windows is held, or for Ctrl+R with no other modifier; Shift+F5
            // counts, Ctrl+F5 does not.
            return (key == Key.BrowserRefresh || key == Key.F5) &&
                   !HasAnyModifiers(key, ModifierKeys.Control, ModifierKeys.Windows) ||
                   Keyboard.Modifiers == ModifierKeys.Control &&
                   key == Key.R;
        }
    }
}
