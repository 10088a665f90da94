using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

namespace PelleZa.Services.Localization;

/// <summary>
/// Service for managing locale settings and formatting.
/// </summary>
public class LocaleService : ILocaleService
{
    private readonly ILogger<LocaleService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Every Format method reads this, so any change here alters the output of all of them.
    /// </summary>
    private CultureInfo _currentLocale;
    private bool _autoDetectLocale;
    private bool _use24HourClock;

    /// <summary>
    /// Initializes a new instance of the LocaleService class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="configuration">The configuration instance.</param>
    public LocaleService(ILogger<LocaleService> logger, IConfiguration configuration)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _currentLocale = CultureInfo.CurrentCulture;
        _autoDetectLocale = true;
    }

    /// <summary>
    /// Gets the current locale.
    /// </summary>
    public CultureInfo CurrentLocale => _currentLocale;

    /// <summary>
    /// Gets a value indicating whether locale is auto-detected.
    /// </summary>
    public bool AutoDetectLocale => _autoDetectLocale;
    
    /// <summary>
    /// Gets or sets a value indicating whether to use 24-hour clock format.
    /// </summary>
    public bool Use24HourClock
    {
        get { return _use24HourClock; }
        set { _use24HourClock = value; }
    }

    /// <summary>
    /// Event fired when locale changes.
    /// </summary>
    public event EventHandler<LocaleChangedEventArgs>? LocaleChanged;

    /// <summary>
    /// Initializes the locale service asynchronously.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var defaultLocale = _configuration["Localization:DefaultLocale"];
            // Auto-detect defaults to true when the key is missing; a fixed locale is used only
            // when auto-detect is off and a default locale is given.
            var autoDetect = _configuration.GetValue<bool>("Localization:AutoDetectLocale", true);

            if (!autoDetect && !string.IsNullOrEmpty(defaultLocale))
            {
                await SetLocaleAsync(defaultLocale, false);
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
            _logger.LogError(ex, "Failed to initialize locale service");
            // On failure the service drops back to the thread's current culture with auto-detect
            // on, and no exception reaches the caller.
            _currentLocale = CultureInfo.CurrentCulture;
            _autoDetectLocale = true;
        }
    }

    /// <summary>
    /// Sets the current locale.
    /// </summary>
    /// <param name="localeName">The locale name in RFC 4646 format.</param>
    /// <param name="autoDetect">Whether to auto-detect future changes.</param>
    public async Task SetLocaleAsync(string localeName, bool autoDetect)
    {
        try
        {
            // An unknown or malformed name throws CultureNotFoundException before any state
            // changes; the exception is logged and rethrown.
            var newLocale = new CultureInfo(localeName);
            
            _currentLocale = newLocale;
            _autoDetectLocale = autoDetect;

            // With auto-detect on, the requested locale is only validated and then replaced by the
            // installed UI culture.
            if (autoDetect)
            {
                _currentLocale = CultureInfo.InstalledUICulture;
            }

            // Subscribers run synchronously on the caller's thread.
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
    /// Sets auto-detect locale setting.
    /// </summary>
    /// <param name="autoDetect">Whether to auto-detect locale.</param>
    public async Task SetAutoDetectLocaleAsync(bool autoDetect)
    {
        _autoDetectLocale = autoDetect;

        // Turning auto-detect off keeps the current locale rather than restoring an earlier one.
        if (autoDetect)
        {
            _currentLocale = CultureInfo.InstalledUICulture;
        }

        LocaleChanged?.Invoke(this, new LocaleChangedEventArgs(_currentLocale, _autoDetectLocale));

        _logger.LogInformation("Auto-detect locale set to: {AutoDetect}, locale: {Locale}", autoDetect, _currentLocale.Name);
    }

    /// <summary>
    /// Formats a date according to the current locale.
    /// </summary>
    /// <param name="date">The date to format.</param>
    /// <returns>The formatted date string.</returns>
    public string FormatDate(DateTime date)
    {
        return date.ToString("d", _currentLocale);
    }

    /// <summary>
    /// Formats a time according to the current locale.
    /// </summary>
    /// <param name="time">The time to format.</param>
    /// <returns>The formatted time string.</returns>
    public string FormatTime(DateTime time)
    {
        // The fixed pattern ignores the locale's own time layout; only the separators and digits
        // come from the locale.
        return _use24HourClock
            ? time.ToString("HH:mm:ss", _currentLocale)
            : time.ToString("h:mm:ss tt", _currentLocale);
    }

    /// <summary>
    /// Formats a date and time according to the current locale.
    /// </summary>
    /// <param name="dateTime">The date and time to format.</param>
    /// <returns>The formatted date and time string.</returns>
    public string FormatDateTime(DateTime dateTime)
    {
        return dateTime.ToString("g", _currentLocale);
    }

    /// <summary>
    /// Formats a number according to the current locale.
    /// </summary>
    /// <param name="number">The number to format.</param>
    /// <returns>The formatted number string.</returns>
    public string FormatNumber(double number)
    {
        // Always two decimals with group separators, for example 1234.5 becomes "1,234.50" in
        // en-US.
        return number.ToString("N2", _currentLocale);
    }

    /// <summary>
    /// Formats an integer according to the current locale.
    /// </summary>
    /// <param name="number">The number to format.</param>
    /// <returns>The formatted number string.</returns>
    public string FormatNumber(int number)
    {
        return number.ToString("N0", _currentLocale);
    }

    /// <summary>
    /// Formats a currency amount according to the current locale.
    /// </summary>
    /// <param name="amount">The amount to format.</param>
    /// <returns>The formatted currency string.</returns>
    public string FormatCurrency(decimal amount)
    {
        return amount.ToString("C", _currentLocale);
    }

    /// <summary>
    /// Formats a percentage according to the current locale.
    /// </summary>
    /// <param name="value">The value to format as percentage.</param>
    /// <returns>The formatted percentage string.</returns>
    public string FormatPercentage(double value)
    {
        // "P" multiplies by 100, so pass 0.25 to get 25 percent, not 25.
        return value.ToString("P", _currentLocale);
    }

    /// <summary>
    /// Sets the 24-hour clock preference asynchronously.
    /// </summary>
    /// <param name="use24Hour">True to use 24-hour format; false for 12-hour format.</param>
    public async Task SetUse24HourClockAsync(bool use24Hour)
    {
        // LocaleChanged is raised on a thread-pool thread here, so UI subscribers must marshal
        // back to the dispatcher.
        await Task.Run(() => {
            _use24HourClock = use24Hour;
            LocaleChanged?.Invoke(this, new LocaleChangedEventArgs(_currentLocale, _autoDetectLocale));
            _logger.LogInformation("24-hour clock set to: {Use24Hour}", use24Hour);
        });
    }

    /// <summary>
    /// Gets available locales asynchronously.
    /// </summary>
    /// <returns>A collection of available cultures.</returns>
    public async Task<System.Collections.Generic.IEnumerable<CultureInfo>> GetAvailableLocalesAsync()
    {
        return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Where(c => !c.DisplayName.Contains("Computer", StringComparison.OrdinalIgnoreCase))
            .GroupBy(c => c.Name)
            .Select(g => g.First())
            .OrderBy(c => c.DisplayName)
            .ToList();
    }
}
