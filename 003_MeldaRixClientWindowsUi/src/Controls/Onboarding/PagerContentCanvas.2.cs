/*
 * Adds one double dependency property, PagerContentOffset, defaulting to 0.0, to a Canvas. It can
 * be bound or animated like any dependency property, though the canvas's own code never reads it.
 */
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{

    /// <summary>
    /// A Canvas that exposes the PagerContentOffset property.
    /// </summary>
    public class PagerContentCanvas : Canvas
    {
        public double PagerContentOffset
        {
            get { return (double)GetValue(PagerContentOffsetProperty); }
            set { SetValue(PagerContentOffsetProperty, value); }
        }

        public static readonly DependencyProperty PagerContentOffsetProperty =
            DependencyProperty.Register("PagerContentOffset", typeof(double), typeof(PagerContentCanvas),
                new PropertyMetadata(0.0));

    }
}
