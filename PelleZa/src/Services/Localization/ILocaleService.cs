using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;

namespace PelleZa.Services.Localization
{
    /// <summary>
    /// Service for managing locale-aware formatting and clock preferences
    /// </summary>
    public interface ILocaleService
    {
        /// <summary>
        /// Gets the current locale
        /// </summary>
        CultureInfo CurrentLocale { get; }

        /// <summary>
        /// Gets a value indicating whether to automatically detect locale from system
        /// </summary>
        bool AutoDetectLocale { get; }

        /// <summary>
        /// Gets or sets a value indicating whether to use 24-hour clock
        /// </summary>
        bool Use24HourClock { get; set; }

        /// <summary>
        /// Initializes the locale service
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Sets the locale with optional auto-detection
        /// </summary>
        Task SetLocaleAsync(string localeName, bool autoDetect);

        /// <summary>
        /// Sets the auto-detect preference
        /// </summary>
        Task SetAutoDetectLocaleAsync(bool autoDetect);

        /// <summary>
        /// Sets the use 24-hour clock preference
        /// </summary>
        Task SetUse24HourClockAsync(bool use24Hour);

        /// <summary>
        /// Formats a date according to the current locale
        /// </summary>
        string FormatDate(DateTime date);

        /// <summary>
        /// Formats a time according to the current locale and clock preference
        /// </summary>
        string FormatTime(DateTime time);

        /// <summary>
        /// Formats a date and time according to the current locale and clock preference
        /// </summary>
        string FormatDateTime(DateTime dateTime);

        /// <summary>
        /// Formats a number according to the current locale
        /// </summary>
        string FormatNumber(double number);

        /// <summary>
        /// Formats a number according to the current locale
        /// </summary>
        string FormatNumber(int number);

        /// <summary>
        /// Formats a currency amount according to the current locale
        /// </summary>
        string FormatCurrency(decimal amount);

        /// <summary>
        /// Formats a percentage according to the current locale
        /// </summary>
        string FormatPercentage(double value);

        /// <summary>
        /// Gets all available locales
        /// </summary>
        Task<IEnumerable<CultureInfo>> GetAvailableLocalesAsync();

        /// <summary>
        /// Event raised when locale changes
        /// </summary>
        event EventHandler<LocaleChangedEventArgs>? LocaleChanged;
    }
}
