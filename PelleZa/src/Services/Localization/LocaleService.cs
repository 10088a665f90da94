/*
 * Holds the current culture and clock preference and turns dates, times, numbers, money and
 * percentages into display text with that culture. InitializeAsync should run first. It reads the
 * Localization section of configuration and either applies a fixed locale through SetLocaleAsync
 * or switches to the system UI culture through SetAutoDetectLocaleAsync. Every setter raises
 * LocaleChanged with the culture and auto-detect flag as they stand after the change, so
 * subscribers can rebuild their text. The formatting methods read the shared culture and clock
 * fields on each call and convert timestamps to local time first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PelleZa.Services.Localization
{
    /// <summary>
    /// Service for managing application locale settings and date/time formatting
    /// </summary>
    public class LocaleService : ILocaleService
    {
        private readonly ILogger<LocaleService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Starts as the calling thread's culture and is replaced by every locale setter; all
        /// Format methods read it.
        /// </summary>
        private CultureInfo _currentLocale;
        /// <summary>
        /// Only SetLocaleAsync with auto-detect off, or SetAutoDetectLocaleAsync with false, turns
        /// this off.
        /// </summary>
        private bool _autoDetectLocale;
        /// <summary>
        /// False by default, so times use the culture's short pattern until the 24-hour setting is
        /// turned on.
        /// </summary>
        private bool _use24HourClock;

        /// <summary>
        /// Event triggered when locale changes
        /// </summary>
        public event EventHandler<LocaleChangedEventArgs>? LocaleChanged;

        /// <summary>
        /// Constructor for LocaleService
        /// </summary>
        public LocaleService(ILogger<LocaleService> logger, IConfiguration configuration)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _currentLocale = CultureInfo.CurrentCulture; // Default from system
            _autoDetectLocale = true; // Default to auto-detect
        }

        /// <summary>
        /// Get the current locale setting
        /// </summary>
        public CultureInfo CurrentLocale => _currentLocale;

        /// <summary>
        /// Gets whether to automatically detect locale from system
        /// </summary>
        public bool AutoDetectLocale => _autoDetectLocale;

        /// <summary>
        /// Gets or sets whether to use 24-hour clock format
        /// </summary>
        public bool Use24HourClock
        {
            get => _use24HourClock;
            // Setting the property directly raises no LocaleChanged; only SetUse24HourClockAsync
            // does.
            set => _use24HourClock = value;
        }

        /// <summary>
        /// Initialize the locale service and load settings
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                // Try to load from configuration first
                var localeName = _configuration["Localization:DefaultLocale"];
                // A missing key reads as true, so a fixed locale is used only when configuration
                // sets this to false and also names a locale.
                var autoDetect = _configuration.GetValue<bool>("Localization:AutoDetectLocale", true);

                if (!autoDetect && !string.IsNullOrEmpty(localeName))
                {
                    await SetLocaleAsync(localeName, false);
                }
                else
                {
                    await SetAutoDetectLocaleAsync(true);
                }

                _logger.LogInformation("Locale service initialized with locale: {Locale}, AutoDetect: {AutoDetect}",
                    _currentLocale.Name, _autoDetectLocale);
            }
            catch (Exception ex)
            {
                // An unknown locale name makes SetLocaleAsync rethrow and lands here, and the
                // service then falls back to the current thread culture rather than the installed
                // UI culture that auto-detect uses.
                _logger.LogError(ex, "Failed to initialize locale service");
                // Fall back to current system culture
                _currentLocale = CultureInfo.CurrentCulture;
                _autoDetectLocale = true;
            }
        }

        /// <summary>
        /// Set the application locale
        /// </summary>
        public async Task SetLocaleAsync(string localeName, bool autoDetect)
        {
            try
            {
                // Throws for a name .NET cannot resolve before any field changes, so the previous
                // locale stays in place.
                var culture = new CultureInfo(localeName);
                _currentLocale = culture;
                _autoDetectLocale = autoDetect;

                // If auto-detect is enabled, update from system
                if (autoDetect)
                {
                    // With auto-detect on, the parsed name is only validated and then replaced,
                    // e.g. passing fr-FR on a system installed as en-US leaves en-US current.
                    _currentLocale = CultureInfo.InstalledUICulture;
                }

                // Handlers run synchronously on the caller's thread, before the log line is
                // written.
                LocaleChanged?.Invoke(this, new LocaleChangedEventArgs(_currentLocale, _autoDetectLocale));

                _logger.LogInformation("Locale changed to: {Locale}, AutoDetect: {AutoDetect}",
                    _currentLocale.Name, autoDetect);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set locale: {LocaleName}", localeName);
                throw;
            }
        }

        /// <summary>
        /// Set auto-detect locale mode
        /// </summary>
        public async Task SetAutoDetectLocaleAsync(bool autoDetect)
        {
            _autoDetectLocale = autoDetect;
            
            if (autoDetect)
            {
                _currentLocale = CultureInfo.InstalledUICulture;
            }

            LocaleChanged?.Invoke(this, new LocaleChangedEventArgs(_currentLocale, _autoDetectLocale));
            _logger.LogInformation("Auto-detect locale set to: {AutoDetect}, locale: {Locale}",
                autoDetect, _currentLocale.Name);
        }

        /// <summary>
        /// Format date according to current locale
        /// </summary>
        public string FormatDate(DateTime date)
            => ToDisplayLocal(date).ToString("d", _currentLocale);

        /// <summary>
        /// Format time according to current locale and 24-hour setting
        /// </summary>
        public string FormatTime(DateTime time)
        {
            // ToDisplayLocal treats Kind Unspecified as UTC, so a stored 12:00 shown on a machine
            // at UTC+2 becomes 14:00, while Local values pass through unchanged.
            var localTime = ToDisplayLocal(time);
            
            if (_use24HourClock)
            {
                // HH:mm ignores the culture's pattern, e.g. 14:05 stays 14:05, while h:mm tt gives
                // 2:05 PM for en-US.
                return localTime.ToString("HH:mm", _currentLocale);
            }
            
            return localTime.ToString("h:mm tt", _currentLocale);
        }

        /// <summary>
        /// Format date and time according to current locale
        /// </summary>
        public string FormatDateTime(DateTime dateTime)
        {
            var localDateTime = ToDisplayLocal(dateTime);
            var datePart = localDateTime.ToString("d", _currentLocale);
            // Uses the same choice as FormatTime and is joined to the short date by one space, so
            // en-US with the 24-hour clock off gives the short date, a space, then 2:05 PM.
            var timePart = _use24HourClock
                ? localDateTime.ToString("HH:mm", _currentLocale)
                : localDateTime.ToString("h:mm tt", _currentLocale);
            return $"{datePart} {timePart}";
        }

        /// <summary>
        /// Map a stored timestamp to the local wall clock shown in the UI.
        /// Naive values are treated as UTC.
        /// </summary>
        private static DateTime ToDisplayLocal(DateTime dateTime) => dateTime.Kind switch
        {
            DateTimeKind.Utc => dateTime.ToLocalTime(),
            DateTimeKind.Local => dateTime,
            DateTimeKind.Unspecified => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc).ToLocalTime(),
            _ => dateTime,
        };

        /// <summary>
        /// Format number with current locale
        /// </summary>
        public string FormatNumber(double number)
        {
            // N2 always shows two decimals with the culture's group separator, e.g. 1234.5 becomes
            // 1,234.50 in en-US and 1.234,50 in de-DE.
            return number.ToString("N2", _currentLocale);
        }

        /// <summary>
        /// Format number with current locale
        /// </summary>
        public string FormatNumber(int number)
        {
            // N0 groups digits without decimals, e.g. 1234567 becomes 1,234,567 in en-US.
            return number.ToString("N0", _currentLocale);
        }

        /// <summary>
        /// Format currency according to current locale
        /// </summary>
        public string FormatCurrency(decimal amount)
        {
            // Only the culture's symbol and layout change; the amount is not converted between
            // currencies.
            return amount.ToString("C", _currentLocale);
        }

        /// <summary>
        /// Format percentage according to current locale
        /// </summary>
        public string FormatPercentage(double value)
        {
            // P multiplies by 100 and shows two decimals by default, so 0.256 shows as 25.60 with
            // the culture's percent sign.
            return value.ToString("P", _currentLocale);
        }

        /// <summary>
        /// Set whether to use 24-hour clock format
        /// </summary>
        public async Task SetUse24HourClockAsync(bool use24Hour)
        {
            // The field write, event and log run on a thread-pool thread, so LocaleChanged
            // handlers raised here are not on the caller's thread and must go through the WPF
            // dispatcher before touching controls.
            await Task.Run(() =>
            {
                _use24HourClock = use24Hour;
                LocaleChanged?.Invoke(this, new LocaleChangedEventArgs(_currentLocale, _autoDetectLocale));
                _logger.LogInformation("24-hour clock set to: {Use24Hour}", use24Hour);
            });
        }

        /// <summary>
        /// Get available locales (languages) supported by the application
        /// </summary>
        public async Task<IEnumerable<CultureInfo>> GetAvailableLocalesAsync()
        {
            // Codes are tried in their listed order. When two codes resolve to the same culture
            // Name, the first one is kept, and the result is ordered by DisplayName.
            var codes = LanguageSupport.CoreLanguageCodes;
            var validLocales = new List<CultureInfo>();

            foreach (var code in codes)
            {
                try
                {
                    // The CultureInfo constructor throws for names it cannot resolve; those codes
                    // are skipped so one bad entry does not fail the whole list.
                    validLocales.Add(new CultureInfo(code));
                }
                catch
                {
                    // Ignore invalid culture names
                }
            }

            // Remove duplicates and sort by display name
            return validLocales.GroupBy(c => c.Name)
                               .Select(g => g.First())
                               .OrderBy(c => c.DisplayName)
                               .ToList();
        }
    }

    /// <summary>
    /// Carries the culture and auto-detect flag as they stood when the event was raised; Locale is
    /// the same CultureInfo instance the service holds.
    /// </summary>
    public class LocaleChangedEventArgs : EventArgs
    {
        public CultureInfo Locale { get; }
        public bool AutoDetect { get; }

        public LocaleChangedEventArgs(CultureInfo locale, bool autoDetect)
        {
            Locale = locale;
            AutoDetect = autoDetect;
        }
    }
}
