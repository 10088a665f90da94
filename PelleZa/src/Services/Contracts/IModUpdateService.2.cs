using PelleZa.Data.DTOs;

namespace PelleZa.Services.Contracts;

/// <summary>
/// Service interface for updating mods from Steam Workshop
/// </summary>
public interface IModUpdateService
{
    /// <summary>
    /// Update a specific mod from Steam Workshop
    /// </summary>
    /// <param name="workshopId">Steam Workshop ID</param>
    /// <param name="steamName">Steam mod name</param>
    /// <param name="installationPath">Mod installation path</param>
    /// <param name="progress">Progress reporting</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if update was successful</returns>
    Task<bool> UpdateModAsync(long workshopId, string steamName, string installationPath, IProgress<ModUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update multiple mods from Steam Workshop
    /// </summary>
    /// <param name="requests">List of update requests</param>
    /// <param name="progress">Progress reporting</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if all updates were successful</returns>
    Task<bool> UpdateMultipleModsAsync(List<ModUpdateRequest> requests, IProgress<BatchUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Install a mod from Steam Workshop
    /// </summary>
    /// <param name="workshopId">Steam Workshop ID</param>
    /// <param name="steamName">Steam mod name</param>
    /// <param name="installationPath">Mod installation path</param>
    /// <param name="progress">Progress reporting</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if installation was successful</returns>
    Task<bool> InstallModAsync(long workshopId, string steamName, string installationPath, IProgress<ModUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process mixed mod operations (install and update operations together)
    /// </summary>
    /// <param name="operations">List of mod operations to process</param>
    /// <param name="progress">Progress reporting</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if all operations were successful</returns>
    Task<bool> ProcessMixedOperationsAsync(List<ModOperation> operations, IProgress<BatchUpdateProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if Steam API is available
    /// </summary>
    /// <returns>True if Steam API is available</returns>
    Task<bool> IsSteamApiAvailableAsync();

    /// <summary>
    /// Get mod information from Steam Workshop without downloading
    /// </summary>
    /// <param name="workshopId">Steam Workshop ID</param>
    /// <returns>Steam mod information or null if not found</returns>
    Task<SteamModInfo?> GetModInfoAsync(long workshopId);
}
