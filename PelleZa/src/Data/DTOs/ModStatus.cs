/*
 * The state of a mod row (ModSyncStatus), of its request in the uninstall queue
 * (ModUninstallStatus), and the actions of the mod context menu (ModAction).
 */
namespace PelleZa.Data.DTOs;

public enum ModSyncStatus
{
    Unknown,
    Scanning,
    Validating,
    UpToDate,
    Outdated,
    Missing,
    Unused,
    Queued,
    Downloading,
    Installing,
    Unsubscribing,
    CleaningUp,
    BatchUninstallQueued,
    Error,
}

public enum ModUninstallStatus
{
    Queued,
    Processing,
    Deleting,
    Completed,
    Failed,
    Cancelled,
}

/// <summary>
/// What the mod context menu asks the mods panel to do.
/// </summary>
public enum ModAction
{
    OpenInSteamWorkshop,
    OpenFolder,
    Uninstall,
    Update,
    RefreshStatus,
    BulkUninstall,
    BatchUninstall,
    BulkValidate,
    BulkReinstall,
    ShowServerUsage,
}
