/*
 * Tracks one download's progress and lets callers read it as snapshots. DownloadSession keeps a
 * single mutable DownloadStatus that is changed only inside its lock. Each setter changes it,
 * releases the lock, and then passes a fresh copy from GetStatus to the optional reporter.
 * DownloadStatus is that copied snapshot type.
 */
using PelleZa.Data.DTOs;

namespace PelleZa.Services;

public enum DownloadState
{
    NotStarted,
    Initializing,
    Downloading,
    Installing,
    Validating,
    Completed,
    Failed
}

public class DownloadStatus
{
    public ulong WorkshopId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public DownloadState State { get; set; } = DownloadState.NotStarted;
    public int ProgressPercentage { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
    public long BytesPerSecond { get; set; }
    public TimeSpan ElapsedTime { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Both Completed and Failed count as finished, while IsSuccess is true only for Completed.
    /// </summary>
    public bool IsComplete => State == DownloadState.Completed || State == DownloadState.Failed;
    public bool IsSuccess => State == DownloadState.Completed;
}

internal class DownloadSession
{
    private readonly Action<DownloadStatus>? _report;
    /// <summary>
    /// Callers never receive this instance; GetStatus hands out field-by-field copies so outside
    /// code cannot change session state.
    /// </summary>
    private DownloadStatus _status;
    private readonly object _lock = new();
    private readonly DateTime _startTime;

    public ulong WorkshopId { get; }
    public string ItemName { get; }
    public string InstallPath { get; }
    /// <summary>
    /// Recomputed on every read from the UTC start time, so each snapshot carries the time elapsed
    /// at the moment it was copied.
    /// </summary>
    public TimeSpan ElapsedTime => DateTime.UtcNow - _startTime;

    public DownloadSession(ulong workshopId, string itemName, string installPath, Action<DownloadStatus>? reporter = null)
    {
        WorkshopId = workshopId;
        ItemName = itemName;
        InstallPath = installPath;
        _report = reporter;
        _startTime = DateTime.UtcNow;
        _status = new DownloadStatus
        {
            WorkshopId = workshopId,
            ItemName = itemName,
            State = DownloadState.NotStarted
        };
        // The reporter gets an initial NotStarted snapshot while the constructor is still running.
        _report?.Invoke(GetStatus());
    }

    public void SetState(DownloadState state)
    {
        lock (_lock)
        {
            _status.State = state;
        }
        // The reporter runs after the lock is released, so a slow callback does not block other
        // updates. Because GetStatus takes the lock again, the snapshot may already include a
        // change made by another thread in between.
        _report?.Invoke(GetStatus());
    }

    public void SetProgress(int percentage, string message)
    {
        lock (_lock)
        {
            _status.ProgressPercentage = percentage;
            _status.StatusMessage = message;
        }
        _report?.Invoke(GetStatus());
    }

    public void SetError(string errorMessage)
    {
        lock (_lock)
        {
            // This forces Failed whatever the previous state was, including Completed.
            _status.State = DownloadState.Failed;
            _status.ErrorMessage = errorMessage;
            _status.StatusMessage = $"Error: {errorMessage}";
        }
        _report?.Invoke(GetStatus());
    }

    public void UpdateFromWorkshopProgress(WorkshopDownloadProgress workshopProgress)
    {
        lock (_lock)
        {
            // Don't update if we're already complete
            if (_status.State == DownloadState.Completed) return;

            // If the source value is fractional, the cast truncates, so 99.9 is reported as 99.
            _status.ProgressPercentage = (int)workshopProgress.ProgressPercentage;
            _status.StatusMessage = workshopProgress.Status;
            _status.DownloadedBytes = (long)workshopProgress.DownloadedBytes;
            _status.TotalBytes = (long)workshopProgress.TotalBytes;
            _status.BytesPerSecond = workshopProgress.BytesPerSecond;

            // A finished report maps to Completed or Failed. Any unfinished report sets
            // Downloading, whatever state was set before.
            if (workshopProgress.IsComplete)
            {
                _status.State = workshopProgress.IsSuccess ? DownloadState.Completed : DownloadState.Failed;
                // A failure with an empty message leaves any earlier ErrorMessage unchanged.
                if (!workshopProgress.IsSuccess && !string.IsNullOrEmpty(workshopProgress.ErrorMessage))
                {
                    _status.ErrorMessage = workshopProgress.ErrorMessage;
                }
            }
            else
            {
                _status.State = DownloadState.Downloading;
            }
        }

        _report?.Invoke(GetStatus());
    }

    public DownloadStatus GetStatus()
    {
        lock (_lock)
        {
            return new DownloadStatus
            {
                WorkshopId = _status.WorkshopId,
                ItemName = _status.ItemName,
                State = _status.State,
                ProgressPercentage = _status.ProgressPercentage,
                StatusMessage = _status.StatusMessage,
                DownloadedBytes = _status.DownloadedBytes,
                TotalBytes = _status.TotalBytes,
                BytesPerSecond = _status.BytesPerSecond,
                ElapsedTime = ElapsedTime,
                ErrorMessage = _status.ErrorMessage
            };
        }
    }
}
