/*
 * Locale handling: the active CultureInfo, auto-detection, and a 12/24-hour clock choice, plus
 * culture-aware formatting of dates, times, numbers, currency and percentages. Changes are
 * announced through LocaleChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace PelleZa.Services.Localization
{
    public interface ILocaleService
    {
        CultureInfo CurrentLocale { get; }

        bool AutoDetectLocale { get; }

        /// <summary>
        /// Unlike the other settings, Use24HourClock has a public setter alongside
        /// SetUse24HourClockAsync.
        /// </summary>
        bool Use24HourClock { get; set; }

        event EventHandler<LocaleChangedEventArgs> LocaleChanged;

        Task InitializeAsync();

        Task SetLocaleAsync(string localeName, bool autoDetect);

        Task SetAutoDetectLocaleAsync(bool autoDetect);

        Task SetUse24HourClockAsync(bool use24Hour);

        string FormatDate(DateTime date);

        string FormatTime(DateTime time);

        string FormatDateTime(DateTime dateTime);

        string FormatNumber(double number);

        /// <summary>
        /// For int arguments C# picks this overload over the double one above.
        /// </summary>
        string FormatNumber(int number);

        string FormatCurrency(decimal amount);

        string FormatPercentage(double value);

        Task<IEnumerable<CultureInfo>> GetAvailableLocalesAsync();
    }
}
