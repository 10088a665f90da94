namespace PelleZa.Dialogs;

/// <summary>
/// User choice when a game update is pending.
/// </summary>
public enum DayZUpdateDialogResult
{
    /// <summary>
    /// Cancel aborts the launch; LaunchAnyway skips the pending update.
    /// </summary>
    Cancel,
    LaunchAnyway,
    StartUpdate
}
