using PelleZa.Data.Entities;

namespace PelleZa.Services.Launcher;

public interface ILauncherService
{
    /// <summary>
    /// The defaults turn BattlEye on and run the mod check, so callers that pass only a server get
    /// both.
    /// </summary>
    Task LaunchDayZAsync(Server server, bool useBattlEye = true, bool skipModCheck = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same parameters as LaunchDayZAsync. When mods are missing or mismatched for this Load flow,
    /// ShowModFixDialogForLoadAsync is the matching dialog.
    /// </summary>
    Task LoadDayZAsync(Server server, bool useBattlEye = true, bool skipModCheck = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Launches DayZ in single-player/local mode with an optional ordered list of Workshop mods.
    /// </summary>
    Task LaunchLocalAsync(
        DayZVersionType dayZVersionType,
        IReadOnlyList<long> orderedWorkshopIds,
        string? extraArgs = null,
        string? profilePathOverride = null,
        bool useBattlEye = true,
        int? serverId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the DayZ installation path
    /// </summary>
    /// <returns>The DayZ installation path, or null if not found</returns>
    string? GetDayZPath();

    /// <summary>
    /// Manually cleanup all mod junctions (for user-requested cleanup)
    /// </summary>
    /// <param name="server">Server with mods to cleanup</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task CleanupJunctionsAsync(Server server, CancellationToken cancellationToken = default);

    /// <summary>
    /// Shows the mod fix dialog for Load operations when mods are missing or mismatched
    /// </summary>
    /// <param name="server">Server with missing or mismatched mods</param>
    /// <param name="modAvailability">Result of mod availability check with details</param>
    /// <param name="autoStartFix">True to automatically start the fix process</param>
    /// <param name="autoLaunchAfterFix">True to automatically launch after successful fix</param>
    /// <returns>True if user chose to proceed with fix, false if cancelled</returns>
    Task<bool> ShowModFixDialogForLoadAsync(Server server, ModAvailabilityResult modAvailability, bool autoStartFix = false, bool autoLaunchAfterFix = false);
}
