namespace PelleZa.Services;

/// <summary>
/// Result of a bulk mod refresh operation
/// </summary>
public class BulkRefreshResult
{
    /// <summary>
    /// Whether the refresh was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Number of mods scanned
    /// </summary>
    public int ScannedMods { get; set; }

    /// <summary>
    /// Number of mods refreshed
    /// </summary>
    public int RefreshedMods { get; set; }

    /// <summary>
    /// Number of mods that failed to refresh
    /// </summary>
    public int FailedMods { get; set; }

    /// <summary>
    /// Error message if the refresh failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
