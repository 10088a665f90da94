using System;
using System.Globalization;
using System.Threading.Tasks;

namespace PelleZa.Services.Localization;

/// <summary>
/// Service for locale-specific formatting and settings.
/// </summary>
public interface ILocaleService
{
    /// <summary>
    /// Gets the current locale.
    /// </summary>
    CultureInfo CurrentLocale { get; }

    /// <summary>
    /// Gets a value indicating whether locale is auto-detected.
    /// </summary>
    bool AutoDetectLocale { get; }

    /// <summary>
    /// Gets or sets a value indicating whether to use 24-hour clock format.
    /// </summary>
    bool Use24HourClock { get; set; }

    /// <summary>
    /// Event fired when locale changes.
    /// </summary>
    event EventHandler<LocaleChangedEventArgs> LocaleChanged;

    /// <summary>
    /// Initializes the locale service asynchronously.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Sets the current locale.
    /// </summary>
    /// <param name="localeName">The locale name.</param>
    /// <param name="autoDetect">Whether to auto-detect future changes.</param>
    Task SetLocaleAsync(string localeName, bool autoDetect);

    /// <summary>
    /// Sets the auto-detect locale setting.
    /// </summary>
    /// <param name="autoDetect">Whether to auto-detect locale.</param>
    Task SetAutoDetectLocaleAsync(bool autoDetect);

    /// <summary>
    /// Formats a date according to the current locale.
    /// </summary>
    /// <param name="date">The date to format.</param>
    /// <returns>The formatted date string.</returns>
    string FormatDate(DateTime date);

    /// <summary>
    /// Formats a time according to the current locale.
    /// </summary>
    /// <param name="time">The time to format.</param>
    /// <returns>The formatted time string.</returns>
    string FormatTime(DateTime time);

    /// <summary>
    /// Formats a date and time according to the current locale.
    /// </summary>
    /// <param name="dateTime">The date and time to format.</param>
    /// <returns>The formatted date and time string.</returns>
    string FormatDateTime(DateTime dateTime);

    /// <summary>
    /// Formats a number according to the current locale.
    /// </summary>
    /// <param name="number">The number to format.</param>
    /// <returns>The formatted number string.</returns>
    string FormatNumber(double number);

    /// <summary>
    /// Formats an integer according to the current locale.
    /// </summary>
    /// <param name="number">The number to format.</param>
    /// <returns>The formatted number string.</returns>
    string FormatNumber(int number);

    /// <summary>
    /// Formats a currency amount according to the current locale.
    /// </summary>
    /// <param name="amount">The amount to format.</param>
    /// <returns>The formatted currency string.</returns>
    string FormatCurrency(decimal amount);

    /// <summary>
    /// Formats a percentage according to the current locale.
    /// </summary>
    /// <param name="value">The value to format as percentage.</param>
    /// <returns>The formatted percentage string.</returns>
    string FormatPercentage(double value);

    /// <summary>
    /// Sets the 24-hour clock preference asynchronously.
    /// </summary>
    /// <param name="use24Hour">True to use 24-hour format; false for 12-hour format.</param>
    Task SetUse24HourClockAsync(bool use24Hour);

    /// <summary>
    /// Gets available locales asynchronously.
    /// </summary>
    /// <returns>A collection of available cultures.</returns>
    Task<System.Collections.Generic.IEnumerable<CultureInfo>> GetAvailableLocalesAsync();
}
