/*
 * Turns a bound string into a SolidColorBrush for WPF bindings by looking the name up in a fixed
 * table of nine colors, and falls back to gray for anything else.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PelleZa.Converters
{
    public class StringToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Lookups use the default case-sensitive comparer, so "red" misses and gets gray; every
        /// match returns the same shared brush instance.
        /// </summary>
        private static readonly Dictionary<string, SolidColorBrush> ColorMap = new()
        {
            { "Red", new SolidColorBrush(Colors.Red) },
            { "Green", new SolidColorBrush(Colors.Green) },
            { "Blue", new SolidColorBrush(Colors.Blue) },
            { "Yellow", new SolidColorBrush(Colors.Yellow) },
            { "Orange", new SolidColorBrush(Colors.Orange) },
            { "Purple", new SolidColorBrush(Colors.Purple) },
            { "Gray", new SolidColorBrush(Colors.Gray) },
            { "White", new SolidColorBrush(Colors.White) },
            { "Black", new SolidColorBrush(Colors.Black) },
        };

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) {
            // Null, non-string values and unknown names all reach the gray fallback.
            if (value is string colorName && ColorMap.TryGetValue(colorName, out var brush)) {
                return brush;
            }
            // Built anew on each call, unlike the table's shared brushes.
            return new SolidColorBrush(Colors.Gray);
        }

        /// <summary>
        /// Conversion runs one way only; a binding that writes back reaches this throw.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) {
            throw new System.NotImplementedException();
        }
    }
}
