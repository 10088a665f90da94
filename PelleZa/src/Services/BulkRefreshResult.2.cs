namespace PelleZa.Services;

/// <summary>
/// Result of bulk mod refresh operation
/// </summary>
public class BulkRefreshResult
{
    /// <summary>
    /// Whether the bulk refresh was successful
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Number of mods that were scanned (written to disk)
    /// </summary>
    public int ScannedMods { get; set; }
    
    /// <summary>
    /// Number of mods that were refreshed in database
    /// </summary>
    public int RefreshedMods { get; set; }
    
    /// <summary>
    /// Number of mods that failed to refresh
    /// </summary>
    public int FailedMods { get; set; }
    
    /// <summary>
    /// Error message if the operation failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}
