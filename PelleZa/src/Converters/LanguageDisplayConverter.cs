/*
 * Passes the bound value, as a string or null for any other type, to
 * LanguageDisplayHelper.Normalize and returns its result as the label.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using PelleZa.Helpers;

namespace PelleZa.Converters;

/// <summary>
/// Converts raw language metadata values to a human-readable display label.
/// Delegates formatting to <see cref="LanguageDisplayHelper.Normalize"/>.
/// </summary>
public class LanguageDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return LanguageDisplayHelper.Normalize(value as string);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Conversion is one-way only; writing back through this converter throws.
        throw new NotSupportedException();
    }
}
