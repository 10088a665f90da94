/*
 * Progress and result snapshots of workshop downloads and mod updates, reported through
 * IProgress<T>: one item's download (WorkshopDownloadProgress, WorkshopDownloadResult), one mod's
 * update (ModUpdateProgress), a run of updates (BatchUpdateProgress) and a mod fix over many
 * mods (ModFixProgress), with the validation result a fix starts from and Steam's name and size
 * of an item (SteamModInfo).
 */
using System;
using System.Collections.Generic;

namespace PelleZa.Data.DTOs;

public class WorkshopDownloadProgress
{
    public ulong WorkshopId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string Phase { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public double ProgressPercentage { get; set; }
    public ulong DownloadedBytes { get; set; }
    public ulong TotalBytes { get; set; }
    public long BytesPerSecond { get; set; }
    public bool IsComplete { get; set; }
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

public class WorkshopDownloadResult
{
    public ulong WorkshopId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string DownloadPath { get; set; } = string.Empty;
    public string InstalledPath { get; set; } = string.Empty;
    public long ContentSize { get; set; }
    public TimeSpan DownloadTime { get; set; }
    public string? Details { get; set; }
}

public class ModUpdateProgress
{
    public long WorkshopId { get; set; }
    public string Phase { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int Percentage { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public long BytesPerSecond { get; set; }
    public bool IsComplete { get; set; }
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// "12.5 MB / 100 MB (2 MB/s)"; without a total, the bytes so far; empty before any byte.
    /// </summary>
    public string FormattedProgress
    {
        get
        {
            if (BytesDownloaded <= 0 && TotalBytes <= 0) return string.Empty;
            var text = TotalBytes > 0 ? $"{FormatBytes(BytesDownloaded)} / {FormatBytes(TotalBytes)}" : FormatBytes(BytesDownloaded);
            return BytesPerSecond > 0 ? $"{text} ({FormatBytes(BytesPerSecond)}/s)" : text;
        }
    }

    private static string FormatBytes(long bytes)
    {
        const long GB = 1024L * 1024L * 1024L;
        const long MB = 1024L * 1024L;
        const long KB = 1024L;

        if (bytes >= GB) return $"{(bytes / (double)GB):0.##} GB";
        if (bytes >= MB) return $"{(bytes / (double)MB):0.##} MB";
        if (bytes >= KB) return $"{(bytes / (double)KB):0.##} KB";
        return $"{bytes} B";
    }
}

public class BatchUpdateProgress
{
    public int Total { get; set; }
    public int Completed { get; set; }
    public string CurrentMod { get; set; } = string.Empty;
    public ModUpdateProgress? CurrentProgress { get; set; }
    public bool IsComplete { get; set; }
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ModFixProgress
{
    public int TotalMods { get; set; }
    public int CompletedMods { get; set; }
    public string CurrentMod { get; set; } = string.Empty;
    public long? CurrentModWorkshopId { get; set; }
    public string CurrentPhase { get; set; } = string.Empty;
    public ModUpdateProgress? CurrentModProgress { get; set; }
    public long BytesPerSecond { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public bool IsComplete { get; set; }
    public bool IsError { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Share of the whole fix done, 0 to 100: finished mods plus the current mod's part.
    /// Set by <see cref="UpdateProgress"/>.
    /// </summary>
    public double OverallPercentage { get; private set; }

    /// <summary>
    /// Works out OverallPercentage from the counts and the current mod's progress. Example: 1 of
    /// 4 mods done and the second at 50% gives 37.5.
    /// </summary>
    public void UpdateProgress()
    {
        double current = IsComplete ? 0 : (CurrentModProgress?.Percentage ?? 0) / 100.0;
        OverallPercentage = TotalMods > 0 ? Math.Min(100.0, (CompletedMods + current) * 100.0 / TotalMods) : 0;
    }
}

public class ModValidationStatus
{
    public long WorkshopId { get; set; }
    public string ModName { get; set; } = string.Empty;
}

public class ModValidationResult
{
    public List<ModValidationStatus> MissingMods { get; set; } = new();
    public List<ModValidationStatus> UpdateRequiredMods { get; set; } = new();
}

public class SteamModInfo
{
    public string Name { get; set; } = string.Empty;
    public ulong FileSize { get; set; }
}
