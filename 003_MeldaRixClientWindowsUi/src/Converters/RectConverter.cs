/*
 * Multi-binding converter that builds a Rect from bound numbers. Four values are taken directly as
 * x, y, width and height. Eight values are combined in consecutive pairs, either multiplied or
 * added according to the string parameter. Any other count, a null array or an unrecognised
 * parameter gives an empty Rect at the origin.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class RectConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // These defaults give a zero-size Rect at 0,0 when no branch assigns the values.
            double rectX = 0;
            double rectY = 0;
            double rectWidth = 0;
            double rectHeight = 0;

            if (values != null)
            {
                if (values.Length == 4)
                {
                    // Values are converted with Globals.EN_US_Culture, so a string input such as
                    // "1.5" parses the same in every UI culture.
                    rectX = System.Convert.ToDouble(values[0], Globals.EN_US_Culture);
                    rectY = System.Convert.ToDouble(values[1], Globals.EN_US_Culture);
                    rectWidth = System.Convert.ToDouble(values[2], Globals.EN_US_Culture);
                    rectHeight = System.Convert.ToDouble(values[3], Globals.EN_US_Culture);
                }
                else if (values.Length == 8)
                {
                    // Pairs are consecutive: values 0 and 1 give x, values 2 and 3 give y, values
                    // 4 and 5 give width, and values 6 and 7 give height.
                    string mathType;
                    if ((mathType = parameter as string) != null)
                    {
                        // The parameter is matched case-insensitively. For example, values 10, 2,
                        // 5, 3, 100, 0.5, 40, 0.25 with "multiplication" yield Rect(20, 15, 50,
                        // 10).
                        if (mathType.Equals("multiplication", StringComparison.InvariantCultureIgnoreCase))
                        {
                            rectX = System.Convert.ToDouble(values[0], Globals.EN_US_Culture) * System.Convert.ToDouble(values[1], Globals.EN_US_Culture);
                            rectY = System.Convert.ToDouble(values[2], Globals.EN_US_Culture) * System.Convert.ToDouble(values[3], Globals.EN_US_Culture);
                            rectWidth = System.Convert.ToDouble(values[4], Globals.EN_US_Culture) * System.Convert.ToDouble(values[5], Globals.EN_US_Culture);
                            rectHeight = System.Convert.ToDouble(values[6], Globals.EN_US_Culture) * System.Convert.ToDouble(values[7], Globals.EN_US_Culture);
                        }
                        else if (mathType.Equals("addition", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // With "addition" the same eight values give Rect(12, 8, 100.5,
                            // 40.25).
                            rectX = System.Convert.ToDouble(values[0], Globals.EN_US_Culture) + System.Convert.ToDouble(values[1], Globals.EN_US_Culture);
                            rectY = System.Convert.ToDouble(values[2], Globals.EN_US_Culture) + System.Convert.ToDouble(values[3], Globals.EN_US_Culture);
                            rectWidth = System.Convert.ToDouble(values[4], Globals.EN_US_Culture) + System.Convert.ToDouble(values[5], Globals.EN_US_Culture);
                            rectHeight = System.Convert.ToDouble(values[6], Globals.EN_US_Culture) + System.Convert.ToDouble(values[7], Globals.EN_US_Culture);
                        }
                    }
                }
            }

            // The Rect constructor throws ArgumentException when width or height is negative, so
            // the inputs must produce non-negative sizes.
            return new Rect(rectX, rectY, rectWidth, rectHeight);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
