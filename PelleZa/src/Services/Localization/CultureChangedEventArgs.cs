using System;
using System.Globalization;

namespace PelleZa.Services.Localization;

/// <summary>
/// Event arguments for the localization service's culture changed event.
/// </summary>
public class CultureChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the culture now in effect for UI strings.
    /// </summary>
    public CultureInfo Culture { get; }

    public CultureChangedEventArgs(CultureInfo culture)
    {
        Culture = culture;
    }
}
