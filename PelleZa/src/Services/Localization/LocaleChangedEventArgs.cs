using System;
using System.Globalization;

namespace PelleZa.Services.Localization;

/// <summary>
/// Event arguments for locale changed event.
/// </summary>
public class LocaleChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the new locale.
    /// </summary>
    public CultureInfo Locale { get; }

    /// <summary>
    /// Gets whether the locale is auto-detected.
    /// </summary>
    public bool AutoDetect { get; }

    /// <summary>
    /// Initializes a new instance of the LocaleChangedEventArgs class.
    /// </summary>
    /// <param name="locale">The new locale.</param>
    /// <param name="autoDetect">Whether auto-detect is enabled.</param>
    public LocaleChangedEventArgs(CultureInfo locale, bool autoDetect)
    {
        // Holds the locale and flag as they were when the event was raised; the service may have
        // changed since.
        Locale = locale;
        AutoDetect = autoDetect;
    }
}
