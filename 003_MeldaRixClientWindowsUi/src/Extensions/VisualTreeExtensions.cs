using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    /// <summary>
    /// Walks the visual tree around an element: down to its descendants of a type, or up to its
    /// nearest ancestor of a type.
    /// </summary>
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// The first descendant of the type, searched depth first; null when there is none.
        /// </summary>
        public static T FindVisualChild<T>(this DependencyObject element) where T : DependencyObject
        {
            foreach (var child in element.GetVisualChildren<T>())
            {
                return child;
            }

            return null;
        }

        /// <summary>
        /// Every descendant of the type, depth first.
        /// </summary>
        public static IEnumerable<T> GetVisualChildren<T>(this DependencyObject element) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in child.GetVisualChildren<T>())
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// The nearest ancestor of the type; null when there is none.
        /// </summary>
        public static T GetVisualParent<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as T;
        }
    }
}
