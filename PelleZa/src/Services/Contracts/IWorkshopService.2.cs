using PelleZa.Data.DTOs;

namespace PelleZa.Services.Contracts;

/// <summary>
/// Service interface for Steam Workshop operations
/// Provides methods to download and install mods from Steam Workshop
/// </summary>
public interface IWorkshopService
{
    /// <summary>
    /// Download and install a workshop item directly into the mods folder
    /// </summary>
    /// <param name="workshopId">The Steam Workshop ID of the item</param>
    /// <param name="itemName">The name of the item (for folder naming)</param>
    /// <param name="progress">Optional progress reporting callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Download result containing success status and details</returns>
    Task<WorkshopDownloadResult> DownloadWorkshopItemAsync(
        ulong workshopId,
        string itemName,
        IProgress<WorkshopDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Download and install multiple workshop items
    /// </summary>
    /// <param name="workshopIds">Array of Steam Workshop IDs</param>
    /// <param name="itemNames">Array of item names (for folder naming)</param>
    /// <param name="progress">Optional progress reporting callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Batch progress summarizing the downloads</returns>
    Task<BatchDownloadProgress> DownloadMultipleWorkshopItemsAsync(
        ulong[] workshopIds,
        string[] itemNames,
        IProgress<BatchDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get information about a workshop item without downloading it
    /// </summary>
    /// <param name="workshopId">The Steam Workshop ID</param>
    /// <returns>Information about the workshop item</returns>
    Task<SteamModInfo?> GetWorkshopItemInfoAsync(ulong workshopId);

    /// <summary>
    /// Check if a specific workshop item is already installed
    /// </summary>
    /// <param name="workshopId">The Steam Workshop ID</param>
    /// <returns>True if the item is installed</returns>
    Task<bool> IsWorkshopItemInstalledAsync(ulong workshopId);

    /// <summary>
    /// Subscribe to a workshop item (adds it to the user's Steam subscriptions)
    /// </summary>
    /// <param name="workshopId">The Steam Workshop ID</param>
    /// <returns>True if subscription was successful</returns>
    Task<bool> SubscribeToWorkshopItemAsync(ulong workshopId);

    /// <summary>
    /// Unsubscribe from a workshop item (removes it from the user's Steam subscriptions)
    /// </summary>
    /// <param name="workshopId">The Steam Workshop ID</param>
    /// <returns>True if unsubscription was successful</returns>
    Task<bool> UnsubscribeFromWorkshopItemAsync(ulong workshopId);

    /// <summary>
    /// Unsubscribe from a workshop item and report the detailed result
    /// </summary>
    /// <param name="workshopId">The Steam Workshop ID</param>
    /// <returns>Result of the unsubscription</returns>
    Task<UnsubscriptionResult> UnsubscribeFromWorkshopItemWithCallbackAsync(ulong workshopId);

    /// <summary>
    /// Check if a workshop item is subscribed
    /// </summary>
    /// <param name="workshopId">The Steam Workshop ID</param>
    /// <returns>True if subscribed</returns>
    Task<bool> IsWorkshopItemSubscribedAsync(ulong workshopId);

    /// <summary>
    /// Check if the workshop service is properly initialized
    /// </summary>
    bool IsInitialized { get; }
}
