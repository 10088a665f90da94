/*
 * Holds the live DownloadStatus for one workshop item and publishes a fresh copy to an optional
 * callback after every change. Each setter changes the shared status under a single lock, releases
 * it, then calls GetStatus, which takes the lock again to build an independent snapshot stamped
 * with the time elapsed since construction. The callback therefore runs outside the lock and never
 * receives the internal object, so a listener cannot alter session state. Once Completed is
 * recorded, UpdateFromWorkshopProgress ignores later progress, though SetState and SetError can
 * still change the state.
 */
using System;
using PelleZa.Data.DTOs;

namespace PelleZa.Services;

/// <summary>
/// Represents a download session with progress tracking
/// </summary>
internal class DownloadSession
{
    /// <summary>
    /// Guards _status, and every read and write of its fields goes through this lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Captured in UTC so elapsed time is not skewed by time-zone or daylight-saving shifts.
    /// </summary>
    private readonly DateTime _startTime;
    private readonly Action<DownloadStatus>? _report;
    private DownloadStatus _status;

    /// <summary>
    /// Gets the workshop ID being downloaded
    /// </summary>
    public ulong WorkshopId { get; }

    /// <summary>
    /// Gets the name of the item being downloaded
    /// </summary>
    public string ItemName { get; }

    /// <summary>
    /// Gets the installation path where the item will be downloaded
    /// </summary>
    public string InstallPath { get; }

    /// <summary>
    /// Gets the elapsed time since download started
    /// </summary>
    public TimeSpan ElapsedTime => DateTime.UtcNow - _startTime;

    /// <summary>
    /// Initializes a new instance of the DownloadSession class
    /// </summary>
    /// <param name="workshopId">The workshop item ID</param>
    /// <param name="itemName">The name of the item</param>
    /// <param name="installPath">The installation path</param>
    /// <param name="reporter">Optional progress reporter</param>
    public DownloadSession(ulong workshopId, string itemName, string installPath, Action<DownloadStatus>? reporter = null)
    {
        WorkshopId = workshopId;
        ItemName = itemName;
        InstallPath = installPath;
        _report = reporter;
        _startTime = DateTime.UtcNow;
        
        // Initialize status
        _status = new DownloadStatus
        {
            WorkshopId = workshopId,
            ItemName = itemName,
            State = DownloadState.NotStarted
        };

        // Reports once right away, so a listener sees NotStarted before any progress arrives.
        _report?.Invoke(GetStatus());
    }

    /// <summary>
    /// Sets the download state
    /// </summary>
    /// <param name="state">The new download state</param>
    public void SetState(DownloadState state)
    {
        lock (_lock)
        {
            _status.State = state;
        }
        // The report runs after the lock is released, so with concurrent setters each snapshot
        // shows whatever state is current when GetStatus takes the lock.
        _report?.Invoke(GetStatus());
    }

    /// <summary>
    /// Sets the current progress and status message
    /// </summary>
    /// <param name="percentage">Progress percentage (0-100)</param>
    /// <param name="message">Status message</param>
    public void SetProgress(int percentage, string message)
    {
        lock (_lock)
        {
            _status.ProgressPercentage = percentage;
            _status.StatusMessage = message;
        }
        _report?.Invoke(GetStatus());
    }

    /// <summary>
    /// Sets an error message and updates the state to failed
    /// </summary>
    /// <param name="errorMessage">The error message</param>
    public void SetError(string errorMessage)
    {
        lock (_lock)
        {
            _status.State = DownloadState.Failed;
            _status.ErrorMessage = errorMessage;
            // StatusMessage is overwritten as well, so a display that shows only StatusMessage
            // still shows the failure; for example "timeout" becomes "Error: timeout".
            _status.StatusMessage = $"Error: {errorMessage}";
        }
        _report?.Invoke(GetStatus());
    }

    /// <summary>
    /// Updates status with detailed workshop download progress
    /// </summary>
    /// <param name="workshopProgress">Detailed progress information from the download process</param>
    public void UpdateFromWorkshopProgress(WorkshopDownloadProgress workshopProgress)
    {
        lock (_lock)
        {
            // If we're already marked as completed in our status tracking, don't overwrite it
            // This prevents race conditions between the download monitoring thread and other status updates
            if (_status.State == DownloadState.Completed)
            {
                // Returning here also skips the report, so no callback fires for progress that
                // arrives after completion.
                return;
            }
            
            // Update progress information from the workshop download progress
            _status.ProgressPercentage = (int)workshopProgress.ProgressPercentage;
            _status.StatusMessage = workshopProgress.Status;
            // The byte counts are cast to long to match DownloadStatus; the int cast on the
            // percentage above truncates it, so 99.9 shows as 99.
            _status.DownloadedBytes = (long)workshopProgress.DownloadedBytes;
            _status.TotalBytes = (long)workshopProgress.TotalBytes;
            _status.BytesPerSecond = workshopProgress.BytesPerSecond;
            
            // Update state based on completion status
            if (workshopProgress.IsComplete)
            {
                // A finished but unsuccessful report becomes Failed, and its error text is copied
                // only when non-empty, so an earlier ErrorMessage from SetError survives a blank
                // one.
                _status.State = workshopProgress.IsSuccess ? DownloadState.Completed : DownloadState.Failed;
                
                if (!workshopProgress.IsSuccess && !string.IsNullOrEmpty(workshopProgress.ErrorMessage))
                {
                    _status.ErrorMessage = workshopProgress.ErrorMessage;
                }
            }
            else
            {
                // Any incomplete report moves the state to Downloading, even from Failed or
                // NotStarted.
                _status.State = DownloadState.Downloading;
            }
        }
        
        _report?.Invoke(GetStatus());
    }

    /// <summary>
    /// Gets a snapshot of the current download status
    /// </summary>
    /// <returns>A copy of the current download status</returns>
    public DownloadStatus GetStatus()
    {
        lock (_lock)
        {
            // Copies every field into a new object that callers can read or keep without locking;
            // ElapsedTime is computed at this moment rather than stored.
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
