namespace PelleZa.Services;

/// <summary>
/// States a workshop mod download passes through.
/// </summary>
public enum DownloadState
{
    NotStarted,
    /// <summary>
    /// A backup is made before the subscription check and download start.
    /// </summary>
    CreatingBackup,
    CheckingSubscription,
    StartingDownload,
    Downloading,
    Completed,
    Failed
}
