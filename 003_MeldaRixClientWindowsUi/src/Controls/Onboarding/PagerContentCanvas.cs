/*
 * A Canvas that carries one extra double, PagerContentOffset, as a dependency property so it can
 * be bound, styled or animated. The canvas itself never reads the value.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.Onboarding
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    public class PagerContentCanvas : Canvas
    {
        public double PagerContentOffset
        {
            get { return (double)GetValue(PagerContentOffsetProperty); }
            set { this.SetValue(PagerContentOffsetProperty, value); }
        }

        /// <summary>
        /// Defaults to 0.0.
        /// </summary>
        public static readonly DependencyProperty PagerContentOffsetProperty =
            DependencyProperty.Register(
                "PagerContentOffset",
                typeof(double),
                typeof(PagerContentCanvas),
                new PropertyMetadata(default(double)));
    }
}
