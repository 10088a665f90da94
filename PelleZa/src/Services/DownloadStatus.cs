/*
 * A plain mutable record of one workshop download's progress, byte counts, speed, elapsed time and
 * outcome, with flags derived from the state for finished and successful.
 */
using System;
using PelleZa.Data.DTOs;

namespace PelleZa.Services;

public class DownloadStatus
{
    public ulong WorkshopId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public DownloadState State { get; set; }
    public int ProgressPercentage { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
    public long BytesPerSecond { get; set; }
    public TimeSpan ElapsedTime { get; set; }
    public string? ErrorMessage { get; set; }
    
    // Helper properties
    public bool IsComplete => State == DownloadState.Completed || State == DownloadState.Failed;
    /// <summary>
    /// Only Completed counts as success, while IsComplete treats both Completed and Failed as
    /// finished.
    /// </summary>
    public bool IsSuccess => State == DownloadState.Completed;
}
