/*
 * Converts a bound value into a star-sized GridLength. The value is read as a double, reset to 0
 * if invalid, clamped to 0–1, and optionally replaced by its remainder, so two columns bound to
 * one value split the space between them.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PelleZa.Converters;

// Converts a 0.0–1.0 fraction value to a star-sized GridLength.
// ConverterParameter="rest" returns the remainder (1 - value) instead,
// so two such columns always add up to 100% of the available grid width.
public class FractionToStarConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        double fraction = 0;
        if (value is double d)
        {
            fraction = d;
        }
        else if (value is not null)
        {
            // If parsing fails, TryParse leaves fraction at 0; e.g. the string "1.5" parses and is
            // later clamped to 1.
            _ = double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out fraction);
        }

        // NaN is reset before clamping because Math.Clamp would pass NaN through unchanged.
        if (double.IsNaN(fraction) || double.IsInfinity(fraction))
        {
            fraction = 0;
        }

        fraction = Math.Clamp(fraction, 0, 1);

        bool useRest = string.Equals(parameter as string, "rest", StringComparison.OrdinalIgnoreCase);
        // For 0.3 this gives 0.3* normally and 0.7* with "rest".
        double star = useRest ? 1 - fraction : fraction;

        return new GridLength(star, GridUnitType.Star);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
