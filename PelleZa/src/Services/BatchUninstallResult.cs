/*
 * Plain data holder for a batch add-on removal outcome: total, completed and failed counts,
 * completion and success flags, and an optional error.
 */
namespace PelleZa.Services;

/// <summary>
/// Structured result from batch uninstall IPC response.
/// </summary>
public class BatchUninstallResult
{
    public string BatchId { get; set; } = string.Empty;
    public int TotalMods { get; set; }
    public int CompletedMods { get; set; }
    public int FailedMods { get; set; }
    public bool IsComplete { get; set; }
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}
