/*
 * Picks one frame from a multi-frame image, such as an icon file, whose width matches the size
 * given as the converter parameter. The source may be a Uri or a BitmapImage's UriSource; any
 * other value is returned unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class IconResourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Uri uri;
            if (value is Uri)
            {
                uri = (Uri)value;
            }
            else if (value is BitmapImage)
            {
                uri = ((BitmapImage)value).UriSource;
            }
            else
            {
                return value;
            }

            // The parameter is parsed with Globals.EN_US_Culture, so a string such as "16.0" reads
            // the same whatever the UI culture.
            double size = System.Convert.ToDouble(parameter,
                                                  Globals.EN_US_Culture);

            var decoder = BitmapDecoder.Create(uri,
                                               BitmapCreateOptions.DelayCreation,
                                               BitmapCacheOption.Default);

            // If several frames share the requested width, the first of them is used.
            var frame = decoder.Frames.FirstOrDefault(
                (f) => f.Width == size);

            // With no exact width match the narrowest frame is returned: frames of 16, 32 and 48
            // with a requested 24 yield the 16 frame.
            if (frame == null)
            {
                frame = decoder.Frames.OrderBy((f) => f.Width).First();
            }

            return frame;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
