using PelleZa.Data.Models;

namespace PelleZa.Services;

/// <summary>
/// Container for version information from a channel (Steam, Epic, or External).
/// Provides a consistent interface for version data regardless of source channel type.
/// </summary>
public sealed class ChannelVersionInfo
{
    /// <summary>
    /// The version response containing version details (versionName, versionNumber, releaseNotes, etc.)
    /// </summary>
    public required VersionResponse VersionResponse { get; init; }
    
    /// <summary>
    /// Whether this version is newer than the current installation
    /// </summary>
    public required bool IsNewerThanCurrent { get; init; }
    
    /// <summary>
    /// Display name for the channel/track (e.g., "stable", "beta", "steam-stable", "epic/stable")
    /// </summary>
    public string TrackDisplay { get; init; } = string.Empty;
    
    /// <summary>
    /// User-friendly version string formatted for display (e.g., "Beta 125" or "v0.4")
    /// Properly combines prefix and numeric version parts
    /// </summary>
    public string Version { get; init; } = string.Empty;
}
