/*
 * Maps a string to a bool for bindings. Non-string values, as well as null, empty and
 * whitespace-only strings, give false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PelleZa.Converters
{
    /// <summary>
    /// Returns true when the string is not null, empty, or whitespace.
    /// </summary>
    public class StringNotEmptyToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrWhiteSpace(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Used one-way only; converting back throws.
            throw new NotSupportedException();
        }
    }
}
