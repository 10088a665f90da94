using System;

namespace PelleZa.Configuration;

/// <summary>
/// Configuration for the UI sink: how many servers and mods it keeps and how often it refreshes
/// when the refresh settings can't be read.
/// </summary>
public class UISinkConfiguration
{
    /// <summary>
    /// Servers kept in the list; the oldest is dropped to make room (default: 500)
    /// </summary>
    public int MaxServers { get; set; } = 500;

    /// <summary>
    /// Mods kept in the list (default: 5000)
    /// </summary>
    public int MaxMods { get; set; } = 5000;

    /// <summary>
    /// Refresh interval used when the settings can't be read (default: 30 seconds)
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromSeconds(30);
}
