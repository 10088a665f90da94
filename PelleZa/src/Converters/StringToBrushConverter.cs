/*
 * Maps a fixed set of colour names to shared brushes for bindings, with gray for anything
 * unmatched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PelleZa.Converters
{
    /// <summary>
    /// Converts a color name string (e.g., "Red", "Green") to a SolidColorBrush.
    /// </summary>
    public class StringToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Built once and shared by every converter instance, so a given name always returns the
        /// same brush object. The default comparer makes matching case-sensitive, so "red" is not
        /// found.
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
            { "Black", new SolidColorBrush(Colors.Black) }
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string colorName && ColorMap.TryGetValue(colorName, out var brush))
            {
                return brush;
            }

            // Unknown names, non-strings and null all end here, and each call creates a new brush
            // rather than reusing the "Gray" entry.
            return new SolidColorBrush(Colors.Gray); // fallback
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Not supported; brushes do not convert back to strings
            throw new NotSupportedException();
        }
    }
}
