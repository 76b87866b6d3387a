/*
 * Formats a DateTime for display by handing it, a component selector and the current thread's
 * culture to a new DateTimeConverter instance.
 */
using System;
using System.Threading;
using MeldaRix.Client.Windows.Ui.Converters;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class DateTimeExtensions
    {
        public static object GetConvertedDateTime(this DateTime source, string component)
        {
            var converter = new DateTimeConverter();
            return converter.Convert(source, typeof(string), component, Thread.CurrentThread.CurrentCulture);
        }
    }
}
