/*
 * Multi-binding converter that builds a Thickness from bound numbers. Four values become left,
 * top, right and bottom, and a single value is used for all four sides. A null array or any other
 * count gives a zero Thickness.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ThicknessConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null)
            {
                if (values.Length == 4)
                {
                    // Values are parsed with Globals.EN_US_Culture and taken in left, top, right,
                    // bottom order, so 1, 2, 3, 4 gives Thickness(1, 2, 3, 4).
                    double left = System.Convert.ToDouble(values[0], Globals.EN_US_Culture);
                    double top = System.Convert.ToDouble(values[1], Globals.EN_US_Culture);
                    double right = System.Convert.ToDouble(values[2], Globals.EN_US_Culture);
                    double bottom = System.Convert.ToDouble(values[3], Globals.EN_US_Culture);
                    return new Thickness(left, top, right, bottom);
                }
                else if (values.Length == 1)
                {
                    double size = System.Convert.ToDouble(values[0], Globals.EN_US_Culture);
                    return new Thickness(size);
                }
            }

            return new Thickness();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
