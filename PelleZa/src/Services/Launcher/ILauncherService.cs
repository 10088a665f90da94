using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelleZa.Data.Entities;

namespace PelleZa.Services.Launcher
{
    /// <summary>
    /// Service for launching DayZ with server connection and mod management
    /// </summary>
    public interface ILauncherService
    {
        /// <summary>
        /// Launch DayZ with server connection parameters
        /// </summary>
        /// <param name="server">The server to connect to</param>
        /// <param name="useBattlEye">Whether to use BattlEye anti-cheat</param>
        /// <param name="skipModCheck">Skip mod validation (use with caution)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if launch successful, false otherwise</returns>
        Task<bool> LaunchDayZAsync(Server server, bool useBattlEye = true, bool skipModCheck = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Load DayZ without connecting to a server (for running single-player mods)
        /// </summary>
        /// <param name="server">The server to load mods from</param>
        /// <param name="useBattlEye">Whether to use BattlEye anti-cheat</param>
        /// <param name="skipModCheck">Skip mod validation (use with caution)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task LoadDayZAsync(Server server, bool useBattlEye = true, bool skipModCheck = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Launch DayZ in local singleplayer mode without a server
        /// </summary>
        Task LaunchLocalAsync(
            DayZVersionType dayZVersionType,
            IReadOnlyList<LaunchModEntry> orderedMods,
            string? extraArgs = null,
            string? profilePathOverride = null,
            bool useBattlEye = true,
            int? serverId = null,
            // The mod profile in use, if any.
            int? localLaunchProfileId = null,
            // The mod profile's name, if any.
            string? localLaunchProfileName = null,
            // Whether to launch with diagnostics enabled.
            bool diagnostics = false,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Get the DayZ installation path
        /// </summary>
        string GetDayZPath();

        /// <summary>
        /// Prepare server mods in parallel with launch process
        /// </summary>
        Task<bool> PrepareServerModsAsync(Server server, CancellationToken cancellationToken = default);

        /// <summary>
        /// Cleanup junction directories created for server mods
        /// Restores original mod folder structure
        /// </summary>
        /// <param name="server">Server to cleanup mods for</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task CleanupJunctionsAsync(Server server, CancellationToken cancellationToken = default);

        /// <summary>
        /// Show mod fix modal and wait for completion before returning control.
        /// Used by Load button to ensure mods are fixed before opening DayZ.
        /// </summary>
        /// <param name="server">Server with missing mods</param>
        /// <param name="modAvailability">Mod availability result</param>
        /// <param name="autoStartFix">If true, automatically starts the fix without requiring user click</param>
        /// <param name="autoLaunchAfterFix">If true, automatically launches game after successful fix</param>
        /// <returns>True if fix completed successfully, false if cancelled/failed/not needed</returns>
        Task<bool> ShowModFixDialogForLoadAsync(Server server, ModAvailabilityResult modAvailability, bool autoStartFix = false, bool autoLaunchAfterFix = false);
    }
}
