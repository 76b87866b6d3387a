using System;
using System.Globalization;
using System.Windows.Data;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    /// <summary>
    /// Shows a DateTime as text in the given culture: the parameter "date" gives the short date,
    /// "time" the short time, "datetime" both; anything else the full default form.
    /// </summary>
    public class DateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTime dateTime))
            {
                return value;
            }

            switch (parameter as string)
            {
                case "date":
                    return dateTime.ToString("d", culture);
                case "time":
                    return dateTime.ToString("t", culture);
                case "datetime":
                    return dateTime.ToString("g", culture);
                default:
                    return dateTime.ToString(culture);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
